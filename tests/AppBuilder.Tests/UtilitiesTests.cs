/*
 * Exercises the static helper classes: file and folder copying, INI writing and reading, registry
 * scans for installed programs and SQL instances, running an executable against an expected exit
 * code, text and INI parsing, feature filtering, and XML attribute reads with defaults. Each
 * instance works in its own temp folder that Dispose deletes recursively. The registry test writes
 * under HKEY_LOCAL_MACHINE and removes its entries in a finally block, so it needs rights to write
 * there.
 */
namespace AppBuilder
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Win32;
    using Xunit;

    public class UtilitiesTests : IDisposable
    {
        /// <summary>
        /// Created in the field initializer so WriteFile can write into it directly.
        /// </summary>
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AppBuilderTests" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string WriteFile(string name, string text)
        {
            string file = Path.Combine(root, name);
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void FileFolderFunctions_DeletesFileAndCopiesOverReadOnlyFiles()
        {
            string file = WriteFile("gone.txt", "x");
            FileFolderFunctions.DeleteFileIfExists(file);
            // A second delete of a file that is already gone must not throw.
            FileFolderFunctions.DeleteFileIfExists(file);
            Assert.False(File.Exists(file));

            string source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
            string dest = Path.Combine(root, "dest");
            File.WriteAllText(Path.Combine(source, "a.txt"), "new");
            FileFolderFunctions.CopyDirectory(source, dest);
            File.WriteAllText(Path.Combine(source, "a.txt"), "newer");
            // A read-only destination file must still be overwritten by the second copy.
            File.SetAttributes(Path.Combine(dest, "a.txt"), FileAttributes.ReadOnly);
            FileFolderFunctions.CopyDirectory(source, dest);
            Assert.Equal("newer", File.ReadAllText(Path.Combine(dest, "a.txt")));
        }

        [Fact]
        public void INIFileReadWrite_WritesAndReadsValues()
        {
            INIFileReadWrite ini = new INIFileReadWrite(Path.Combine(root, "settings.ini"));

            ini.IniWriteValue("Database", "Server", "db1");
            ini.IniWriteValue("Paths", "Root", "/opt/app");
            // Section and key names match ignoring case, so this replaces db1 instead of adding an
            // entry. The file then has four lines: two section headers and two keys.
            ini.IniWriteValue("DATABASE", "server", "db2");

            Assert.Equal("db2", ini.IniReadValue("Database", "Server"));
            Assert.Equal("/opt/app", ini.IniReadValue("paths", "ROOT"));
            // A missing key reads as an empty string.
            Assert.Equal(string.Empty, ini.IniReadValue("Paths", "Missing"));
            Assert.Equal(4, File.ReadAllLines(ini.Path).Length);
        }

        [Fact]
        public void RegistryFunctions_FindInstalledPrograms()
        {
            string guid = "{" + Guid.NewGuid() + "}";
            string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // A unique value name keeps the test from touching instance entries already present
            // under that key.
            string sqlInstance = "AB" + Guid.NewGuid().ToString("N");
            // An empty file in the install location, used by ScanReg, which is searched by file
            // name below.
            File.WriteAllText(Path.Combine(root, "stellar.exe"), "");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(uninstall + @"\" + guid))
            {
                key.SetValue("DisplayName", "Stellar");
                key.SetValue("DisplayVersion", "6.8.0");
                key.SetValue("InstallLocation", root);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
            {
                key.SetValue(sqlInstance, "MSSQL15." + sqlInstance);
            }
            try
            {
                string foundGuid = string.Empty;
                // The ref overload also returns the name of the matching uninstall subkey.
                Assert.Equal(root, RegistryFunctions.ScanRegistry_InstallLocationWhenMatchingRegKey("DisplayName", "Stellar", ref foundGuid));
                Assert.Equal(guid, foundGuid);
                Assert.Equal(root, RegistryFunctions.ScanRegistry_InstallLocationWhenMatchingRegKey("DisplayName", "Stellar"));
                Assert.Equal(string.Empty, RegistryFunctions.ScanRegistry_InstallLocationWhenMatchingRegKey("DisplayName", "Unknown " + guid));
                // The instance scan joins the matching subkey name and its DisplayVersion with
                // "|".
                Assert.Equal(guid + "|6.8.0", new RegistryFunctions().ScanRegistry_StellarInstance());
                Assert.Contains(RegistryFunctions.ScanReg(RegistryView.Registry64, "stellar.exe"), key => key.Name.EndsWith(guid));
                Assert.DoesNotContain(RegistryFunctions.ScanReg(RegistryView.Registry64, "missing.exe"), key => key.Name.EndsWith(guid));
                // Instances are listed as machine name, backslash, value name.
                Assert.Contains(Environment.MachineName + @"\" + sqlInstance, RegistryFunctions.GetLocalSQlServerInstances());
            }
            finally
            {
                // Cleanup runs even when an assertion fails. Only the added value is removed from
                // the SQL key, since that key may hold other entries.
                Registry.LocalMachine.DeleteSubKeyTree(uninstall + @"\" + guid);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", true))
                {
                    key.DeleteValue(sqlInstance);
                }
            }
        }

        [Fact]
        public void RunBat_ChecksTheExitCode()
        {
            // The script exits with its first argument; chmod makes it executable so it can be
            // started directly.
            string script = WriteFile("exit.sh", "#!/bin/sh\nexit $1\n");
            Process.Start("chmod", "+x " + script).WaitForExit();

            // A matching exit code returns "True" as a string. A mismatch returns the message
            // text, with its double space, instead of throwing.
            Assert.Equal(bool.TrueString, RunBat.RunExecutableFileWithArguments(script, "3", 3));
            Assert.Equal($"Problems running  '{script}'. Returned 2 exit code", RunBat.RunExecutableFileWithArguments(script, "2", 3));
            // A missing executable throws a plain Exception.
            Assert.Throws<Exception>(() => RunBat.RunExecutableFileWithArguments(Path.Combine(root, "missing.sh"), "", 0));
        }

        [Fact]
        public void StringFunctions_ReadFiles()
        {
            // The text covers spaces around "=", a key containing a space, a duplicate key, a
            // section header and a value containing "=".
            string text = WriteFile("settings.ini", "Server = db1\nInstall Dir=C:\\App\nServer=db2\n[Section]\nBad=a=b\n");

            Assert.Equal("Server = db1", StringFunctions.GetAllLinesFromFile(text)[0]);
            Assert.StartsWith("Server = db1\nInstall", StringFunctions.GetAllTextFromFile(text));
            // A missing file returns text naming the file instead of throwing.
            Assert.Contains("missing.txt", StringFunctions.GetAllTextFromFile(Path.Combine(root, "missing.txt")));
            // The first Server wins, the space is removed from "Install Dir", and the section
            // header and the "Bad=a=b" line are left out.
            Assert.Equal(new Dictionary<string, string> { { "Server", "db1" }, { "InstallDir", "C:\\App" } }, StringFunctions.ReadIniFileIntoDic(text));

            string page = WriteFile("content.txt", "!define OtherVar {other}\n!define DbName {Stellar}\n!define Bare (value)\n");
            // Only values in braces are read; the parenthesised one reads as empty, like an absent
            // name.
            Assert.Equal("Stellar", StringFunctions.ReadFitNesseVariable(page, "DbName"));
            Assert.Equal(string.Empty, StringFunctions.ReadFitNesseVariable(page, "Missing"));
            Assert.Equal(string.Empty, StringFunctions.ReadFitNesseVariable(page, "Bare"));
        }

        [Fact]
        public void StringFunctions_SearchCleanAndSkipForFeature()
        {
            // "a;b;;c" holds three ";". In "aaa", "aa" is counted without overlap, giving 1. An
            // empty needle gives 0.
            Assert.Equal(3, StringFunctions.NumberOfInstances("a;b;;c", ";"));
            Assert.Equal(1, StringFunctions.NumberOfInstances("aaa", "aa"));
            Assert.Equal(0, StringFunctions.NumberOfInstances("abc", string.Empty));

            List<string> list = new List<string> { "Alpha", "Beta" };
            // Matches substrings ignoring case, so "ALP" finds "Alpha"; an empty search string
            // matches nothing.
            Assert.True(StringFunctions.ListContainsStringIgnoringCase(list, "ALP"));
            Assert.False(StringFunctions.ListContainsStringIgnoringCase(list, "Gamma"));
            Assert.False(StringFunctions.ListContainsStringIgnoringCase(list, string.Empty));

            // Text is cut at the first NUL, so "abc\0\0x" becomes "abc"; null becomes empty.
            Assert.Equal("abc", StringFunctions.CleanNameAndRemoveTrailingNullChars("abc\0\0x"));
            Assert.Equal(string.Empty, StringFunctions.CleanNameAndRemoveTrailingNullChars(null));

            // Not skipped when a word of the first argument matches a delimited feature ignoring
            // case and spaces, as "Reports" matches " REPORTS". No match, or an empty feature
            // list, means skip.
            Assert.False(StringFunctions.SkipForFeatureCheck("Core Reports", "extra; REPORTS", ";"));
            Assert.True(StringFunctions.SkipForFeatureCheck("Core", "extra;reports", ";"));
            Assert.True(StringFunctions.SkipForFeatureCheck("Core", string.Empty, ";"));
        }

        [Fact]
        public void XmlHelpers_ReadAttributesWithDefaults()
        {
            // "True" is capitalised and "maybe" is not a bool; a missing attribute reads as empty
            // text or false.
            XElement element = XElement.Parse("<PRECOMPILE topFolder=\"Core\" copyAllFolders=\"True\" skipWholeProcessWhenInstalling=\"maybe\" />");

            Assert.Equal("Core", XmlHelpers.GetStringValueFromXmlFile(element, "topFolder"));
            Assert.Equal(string.Empty, XmlHelpers.GetStringValueFromXmlFile(element, "subFolder"));
            Assert.True(XmlHelpers.GetBoolValueFromXmlFile(element, "copyAllFolders"));
            Assert.False(XmlHelpers.GetBoolValueFromXmlFile(element, "feature"));
            Assert.False(XmlHelpers.GetBoolValueFromXmlFile(element, "skipWholeProcessWhenInstalling"));
        }
    }
}
