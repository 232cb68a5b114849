/*
 * Tests PreCompilesMgr with local folder sources. Each test writes a settings XML with source
 * roots, three final destination subfolders and a "Main" precompile on a unique top folder, and
 * MakeSource lays out a matching source tree. The tests then load the settings, populate local
 * precompile folders and check three things: the flat source/destination pairs returned, what
 * lands in the final destination, and the message text. Several inputs carry trailing NUL
 * characters (settings paths, features, delimiters, top folder names), and the tests expect what
 * follows them to be ignored. Dispose removes the local folder for top through the manager, then
 * every folder recorded in foldersToDelete.
 */
namespace AppBuilder
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Xunit;

    public class PreCompilesMgrTests : IDisposable
    {
        /// <summary>
        /// Not created here; the constructor creates it and records it for deletion.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "AppBuilderTests" + Guid.NewGuid().ToString("N"));
        private readonly string top = "Top" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Besides root, tests add sources placed outside the temp folder, on the desktop or the
        /// filesystem root, so Dispose removes those too.
        /// </summary>
        private readonly List<string> foldersToDelete = new List<string>();
        private readonly PreCompilesMgr mgr = new PreCompilesMgr();

        public PreCompilesMgrTests()
        {
            foldersToDelete.Add(Directory.CreateDirectory(root).FullName);
        }

        public void Dispose()
        {
            // Runs after every test, pass or fail, removing the local precompile folder that lives
            // outside root.
            mgr.DeletePreCompLocalFolder(new PreCompile { TopFolder = top });
            foldersToDelete.ForEach(folder => Directory.Delete(folder, true));
        }

        private static void WriteFile(string folder, string name, string text = "content")
        {
            // Creating the folder first lets callers write into nested platform subfolders that do
            // not exist yet.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), text);
        }

        // A precompile folder as a source holds it: files, the http marker and platform subfolders.
        private string MakeSource(string sourceRoot)
        {
            // Layout: sourceRoot/top/1.0 matches the settings' topFolder and subFolder. The marker
            // file and the two platform subfolders let tests check what is left out of the copy.
            string folder = Path.Combine(sourceRoot, top, "1.0");
            WriteFile(folder, "app.dll");
            WriteFile(folder, "awslastMod.txt");
            WriteFile(Path.Combine(folder, "64bit"), "native64.dll");
            WriteFile(Path.Combine(folder, "32bit"), "native32.dll");
            return sourceRoot;
        }

        private string WriteSettings(string sourceRoots, string preCompileAttributes = "", string morePreCompiles = "")
        {
            string file = Path.Combine(root, "settings.xml");
            // sourceRoots is raw XML placed first. The three FINALDESTINATIONDIR entries are
            // indexed from 0, and Main's finalDestDirIndexZeroBased="0" selects bin.
            // preCompileAttributes go inside Main's element; morePreCompiles adds sibling
            // elements.
            File.WriteAllText(file, "<APPBUILDER>" + sourceRoots
                + "<FINALDESTINATIONROOT finalDestinationRootFolder=\"" + Path.Combine(root, "final") + "\" />"
                + "<FINALDESTINATIONDIR finalDestinationSubFolder=\"bin\" />"
                + "<FINALDESTINATIONDIR finalDestinationSubFolder=\"PROGRAMFILES\\Modus\" />"
                + "<FINALDESTINATIONDIR finalDestinationSubFolder=\"COMMONAPPLICATIONDATA\\Modus\" />"
                + "<PRECOMPILE description=\"Main\" topFolder=\"" + top + "\" subFolder=\"1.0\" finalDestDirIndexZeroBased=\"0\" feature=\"core\" "
                + preCompileAttributes + " />" + morePreCompiles + "</APPBUILDER>");
            return file;
        }

        private string WriteFolderSettings(string preCompileAttributes = "", string morePreCompiles = "")
        {
            return WriteSettings("<SOURCEROOTDIR type=\"Folder\" source=\"" + MakeSource(Path.Combine(root, "source")) + "\" />",
                preCompileAttributes, morePreCompiles);
        }

        private string[] PopulateAll(string features, bool overWriteLocal, ref string messages)
        {
            // Features and delimiter both carry a trailing NUL. The messages checked later end in
            // a plain ";", so the NUL is expected to be dropped.
            string delimiter = ";\0";
            return mgr.PopulateLocalSourceFolderAndReturnSourceDestPairs_AllComponents(features + "\0", overWriteLocal, false, ref messages, ref delimiter);
        }

        private string Local(string name)
        {
            return Path.Combine(mgr.GetLocalPreCompileFolderFullName(top), name);
        }

        [Fact]
        public void LoadXmlLists_ReadsSourceRootsDestinationsAndPreCompiles()
        {
            // A missing root placed before a real one checks that the missing one is reported and
            // dropped while the second is kept.
            string missing = Path.Combine(root, "missing");
            // skipOnComputer holds the machine name upper-cased and padded with spaces, so the
            // skip is expected to match ignoring case and surrounding blanks.
            string settings = WriteSettings("<SOURCEROOTDIR type=\"Folder\" source=\"" + missing + "\" />"
                    + "<SOURCEROOTDIR type=\"Folder\" source=\"" + MakeSource(Path.Combine(root, "source")) + "\" />",
                morePreCompiles: "<PRECOMPILE description=\"Skipped\" topFolder=\"Other\" finalDestDirIndexZeroBased=\"1\" skipOnComputer=\" "
                    + Environment.MachineName.ToUpper() + " \" />");

            // Two trailing NULs on the settings path must not stop the file from loading.
            string report = mgr.LoadXmlLists(settings + "\0\0", "", true);

            Assert.Contains("Folder '" + missing + "' does not exist and will not be used.", report);
            Assert.Equal(Path.Combine(root, "source"), mgr.SourceRoots.Single().ActualRoot);
            // bin is placed under the final root. The PROGRAMFILES and COMMONAPPLICATIONDATA
            // prefixes are replaced by those special folders and ignore the final root.
            Assert.Equal(new[] { Path.Combine(root, "final", "bin"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Modus"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Modus") },
                mgr.FinalDestPaths.Select(path => path.ActualPath));
            Assert.Equal("Main", mgr.PreCompileObjs.Single().Description);
            Assert.Equal(Path.Combine(root, "final", "bin"), mgr.PreCompileObjs.Single().ActualFinalDestination);
            Assert.Contains("Skipped was skipped on " + Environment.MachineName, report);
            Assert.Contains("PreCompileObjs count is 1", report);

            // A non-empty second argument replaces the final root from the settings, so index 0
            // becomes forced/bin; the trailing NUL is ignored.
            mgr.LoadXmlLists(settings, Path.Combine(root, "forced") + "\0", false);
            Assert.Equal(Path.Combine(root, "forced", "bin"), mgr.PreCompileObjs.Single().ActualFinalDestination);
        }

        [Fact]
        public void LoadXmlLists_ThrowsForEmptyOrMissingFile()
        {
            // "\0" counts as an empty path. Assert.Throws needs the exact type, so the manager
            // must throw a plain Exception in both cases.
            Assert.Throws<Exception>(() => mgr.LoadXmlLists("\0", "", false));
            Exception missing = Assert.Throws<Exception>(() => mgr.LoadXmlLists(Path.Combine(root, "none.xml"), "", false));
            Assert.Contains("file is missing", missing.Message);
        }

        [Fact]
        public void LoadXmlListsADO_TakesDestinationPathsAsWritten()
        {
            string settings = WriteFolderSettings();
            // The ADO loader keeps a relative destination as written, while LoadXmlLists resolves
            // the same path against the current directory.
            mgr.LoadXmlListsADO(settings, "relative", false);
            Assert.Equal(Path.Combine("relative", "bin"), mgr.FinalDestPaths[0].ActualPath);

            mgr.LoadXmlLists(settings, "relative", false);
            Assert.Equal(Path.GetFullPath(Path.Combine("relative", "bin")), mgr.FinalDestPaths[0].ActualPath);
        }

        [Fact]
        public void PopulateAllComponents_FromFolder_FillsLocalFolderAndReturnsPairs()
        {
            // The extra precompiles check two skip rules. OtherFeature's feature "reports" is not
            // in "core;extra", and NotInstalled is flagged skipWholeProcessWhenInstalling.
            mgr.LoadXmlLists(WriteFolderSettings("deleteFileInFinalDestPerMaskCSV=\"*.log\"",
                "<PRECOMPILE description=\"OtherFeature\" topFolder=\"Other\" finalDestDirIndexZeroBased=\"0\" feature=\"reports\" />"
                + "<PRECOMPILE description=\"NotInstalled\" topFolder=\"Other\" finalDestDirIndexZeroBased=\"0\" feature=\"core\" skipWholeProcessWhenInstalling=\"true\" />"), "", false);
            // Messages are appended to what is passed in, so the starting value here is a lone
            // NUL.
            string messages = "\0";

            string[] pairs = PopulateAll("core;extra", false, ref messages);

            string final = Path.Combine(root, "final", "bin");
            // Pairs alternate local path and final path. native64.dll comes from the 64bit
            // subfolder but goes straight into bin. The 32bit subfolder and the marker file
            // produce no pairs.
            Assert.Equal(new[] { Local("app.dll"), Path.Combine(final, "app.dll"),
                    Path.Combine(Local("64bit"), "native64.dll"), Path.Combine(final, "native64.dll") },
                pairs);
            Assert.True(File.Exists(Path.Combine(Local("64bit"), "native64.dll")));
            Assert.False(Directory.Exists(Local("32bit")));
            Assert.False(File.Exists(Local("awslastMod.txt")));
            // The final folder holds no files after this call: only the local folder is filled,
            // and the pairs describe the copy.
            Assert.Empty(Directory.GetFiles(final));
            Assert.Contains("skipped 'OtherFeature' for feature check;", messages);
            Assert.Contains("skipped 'NotInstalled' for SkipWholeProcessWhenInstalling check;", messages);
            Assert.Contains("files copied to '" + final + "';", messages);
        }

        [Theory]
        [InlineData("Desktop")]
        [InlineData("USB")]
        public void PopulateAllComponents_FromDesktopOrUsb(string type)
        {
            // A USB source name is resolved against the filesystem root and a Desktop one against
            // the user's desktop; the settings give only the folder name.
            string baseFolder = type == "USB" ? "/" : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string sourceName = "AppBuilderSource" + Guid.NewGuid().ToString("N");
            foldersToDelete.Add(MakeSource(Path.Combine(baseFolder, sourceName)));
            mgr.LoadXmlLists(WriteSettings("<SOURCEROOTDIR type=\"" + type + "\" source=\"" + sourceName + "\" />"), "", false);
            string messages = string.Empty;

            string[] pairs = PopulateAll("core", false, ref messages);

            Assert.Equal(Path.Combine(baseFolder, sourceName), mgr.SourceRoots.Single().ActualRoot);
            // Four entries are two pairs, for app.dll and native64.dll.
            Assert.Equal(4, pairs.Length);
            Assert.True(File.Exists(Local("app.dll")));
        }

        [Fact]
        public void PopulateOneComponent_ByTopFolder()
        {
            mgr.LoadXmlLists(WriteFolderSettings(), "", false);
            string messages = string.Empty;

            // An unknown top folder yields an empty array rather than an error.
            Assert.Empty(mgr.PopulateLocalSourceFolderAndReturnSourceDestPairs_OneComponent("Unknown", "core", false, false, ref messages, ";"));
            // The top folder is matched ignoring case and a trailing NUL.
            string[] pairs = mgr.PopulateLocalSourceFolderAndReturnSourceDestPairs_OneComponent(top.ToUpper() + "\0", "core", false, false, ref messages, ";");

            Assert.Equal(4, pairs.Length);
            // The message joins the top folder and subFolder with a backslash.
            Assert.Contains("Precompile " + top + "\\1.0;", messages);
        }

        [Fact]
        public void PopulateLocalAndFinalDestFolder_CopiesIntoFinalDestination()
        {
            string final = Path.Combine(root, "final", "bin");
            // This old file in the final folder must be removed by the "*.log; *.tmp" mask, which
            // has a space after its separator.
            WriteFile(final, "old.log");
            mgr.LoadXmlLists(WriteFolderSettings("copyAllFolders=\"true\" deleteFileInFinalDestPerMaskCSV=\"*.log; *.tmp\""), "", false);
            List<string> pairs = new List<string>();
            List<string> info = new List<string>();

            // With copyAllFolders, files go straight into the final folder keeping their
            // subfolders, both platforms included, and no pairs are returned.
            mgr.PopulateLocalAndFinalDestFolder(mgr.PreCompileObjs[0], "core", false, false, false, ref pairs, ref info, ";");

            Assert.Empty(pairs);
            Assert.False(File.Exists(Path.Combine(final, "old.log")));
            Assert.Contains(info, line => line.Contains("deleting '" + Path.Combine(final, "old.log") + "'"));
            Assert.True(File.Exists(Path.Combine(final, "app.dll")));
            Assert.True(File.Exists(Path.Combine(final, "64bit", "native64.dll")));
            Assert.True(File.Exists(Path.Combine(final, "32bit", "native32.dll")));
            Assert.False(File.Exists(Path.Combine(final, "awslastMod.txt")));

            // the local copy is kept unless overwriting it is asked for; the final one is always overwritten
            WriteFile(Path.Combine(root, "source", top, "1.0"), "app.dll", "new");
            // Without overwriteLocal the local copy from the first call is reused, so the final
            // file still reads "content" despite the newer source.
            mgr.PopulateLocalAndFinalDestFolder(mgr.PreCompileObjs[0], "core", false, false, false, ref pairs, ref info, ";");
            Assert.Equal("content", File.ReadAllText(Path.Combine(final, "app.dll")));
            // overwriteLocal=true refreshes the local copy from the source first, so "new" reaches
            // the final folder.
            mgr.PopulateLocalAndFinalDestFolder(mgr.PreCompileObjs[0], "core", true, false, false, ref pairs, ref info, ";");
            Assert.Equal("new", File.ReadAllText(Path.Combine(final, "app.dll")));

            // a copy that fails is reported
            using (new FileStream(Path.Combine(final, "app.dll"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                mgr.PopulateLocalAndFinalDestFolder(mgr.PreCompileObjs[0], "core", false, false, false, ref pairs, ref info, ";");
            }
            Assert.Contains(info, line => line.Contains("Error with file"));
        }

        [Fact]
        public void LocalPreCompileFolder_IsNamedAndDeleted()
        {
            mgr.LoadXmlLists(WriteFolderSettings(), "", false);
            string messages = string.Empty;
            PopulateAll("core", false, ref messages);

            // A lower-cased name with a trailing NUL still finds the folder.
            string local = mgr.GetLocalPreCompileFolderFullName(top.ToLower() + "\0");

            // The local folder sits under the common application data folder, followed by a fixed
            // subpath, the top folder and subFolder.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Modus\\PreCompiles", top, "1.0"), local);
            Assert.True(Directory.Exists(local));
            // An unknown top folder gives an empty string rather than an exception.
            Assert.Equal(string.Empty, mgr.GetLocalPreCompileFolderFullName("Unknown"));
            mgr.DeletePreCompLocalFolder(mgr.PreCompileObjs[0]);
            Assert.False(Directory.Exists(local));
        }

        [Fact]
        public void MatchesCurrentPlatform_OnThisSixtyFourBitMachine()
        {
            // The assertions below assume a 64-bit OS; on another machine this first check fails
            // instead of giving misleading results.
            Assert.True(Environment.Is64BitOperatingSystem);
            Assert.True(PreCompilesMgr.MatchesCurrentPlatform("lib64bit"));
            // A name with no platform tag matches, "32bit" does not, and "x86" is rejected as
            // well.
            Assert.True(PreCompilesMgr.MatchesCurrentPlatform("lib"));
            Assert.False(PreCompilesMgr.MatchesCurrentPlatform("lib32bit"));
            Assert.False(PreCompilesMgr.MatchesCurrentPlatform("x86"));
        }
    }
}
