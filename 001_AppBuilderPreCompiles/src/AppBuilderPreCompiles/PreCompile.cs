/*
 * Reads an XML settings file into three lists (source roots, final destination paths and
 * precompile entries). It then stages each precompile's files from the first reachable source root
 * into a local cache folder under the all-users application data folder, and from there copies
 * them to the final destination or lists them for copying. LoadXmlLists or LoadXmlListsADO must
 * run first, since every populate method walks the lists they fill. Those loaders read
 * destinations before precompiles because each precompile picks its destination by index. Sources
 * may be a folder, a relative folder searched on each drive, the desktop, or an HTTP bucket whose
 * zip packages are listed, downloaded when a date marker file shows them outdated, and extracted.
 * Progress comes back as message lines joined with a caller-supplied delimiter, and final copies
 * can be returned as source/destination path pairs instead of being done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace AppBuilder
{
    /// <summary>
    /// Holds one PRECOMPILE entry from the settings file plus its resolved final destination;
    /// LoadPreCompilesInfo fills it and the populate methods read it.
    /// </summary>
    public class PreCompile
    {
        /// <summary>
        /// When true every subfolder is mirrored as is; when false only subfolders whose names pass
        /// MatchesCurrentPlatform are followed (see CopyDirectoryRecursively).
        /// </summary>
        public bool CopyAllFolders;
        /// <summary>
        /// Checked only by the all-components populate method, which then skips the entry and logs
        /// one line instead.
        /// </summary>
        public bool SkipWholeProcessWhenInstalling;
        public bool ApplicableAccordingToFeature;
        public string Description = String.Empty;
        public string Origin = String.Empty;
        /// <summary>
        /// TopFolder and SubFolder together name the folder under both the source root and the
        /// local cache, e.g. TopFolder "Tool" and SubFolder "1.0" give "Tool\1.0".
        /// </summary>
        public string SubFolder = String.Empty;
        public string TopFolder = String.Empty;
        public string SkipOnComputer = String.Empty;
        /// <summary>
        /// Copied from FinalDestPaths at the entry's zero-based index, so it is fixed when the
        /// settings are loaded.
        /// </summary>
        public string ActualFinalDestination = String.Empty;
        /// <summary>
        /// Passed with the caller's feature list and delimiter to
        /// StringFunctions.SkipForFeatureCheck; when that returns true nothing is staged or copied
        /// for this entry.
        /// </summary>
        public string Feature = String.Empty;
        public string Result = String.Empty;
        public string Duration = String.Empty;
        /// <summary>
        /// Semicolon-separated file masks matched in the final destination folder, e.g. "*.log;
        /// old*.dll" yields the trimmed masks "*.log" and "old*.dll"; matching files are deleted
        /// before the final copy.
        /// </summary>
        public string DeleteFileInFinalDestPerMaskCSV = String.Empty;
    }

    /// <summary>
    /// Owns the loaded lists and drives loading and staging; every load replaces the lists rather
    /// than clearing them.
    /// </summary>
    public class PreCompilesMgr
    {
        public List<PreCompile> PreCompileObjs = new List<PreCompile>();
        public List<SourceRoot> SourceRoots = new List<SourceRoot>();
        public List<FinalDestPath> FinalDestPaths = new List<FinalDestPath>();
        private XDocument xDoc;
        /// <summary>
        /// Marker file kept in a local precompile folder, holding the bucket's last-modified time
        /// of the package last downloaded there; folder copies skip it.
        /// </summary>
        private static readonly string dateTimeMarkerShortFileName = "awslastMod.txt";
        private static readonly string indent = "   ";
        /// <summary>
        /// One client shared by every instance and call; each request is run synchronously by
        /// blocking on the returned task.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Enables TLS 1.2 and TLS 1.3 for outgoing connections.
        /// </summary>
        public PreCompilesMgr()
        {
            // These are static process-wide settings, so constructing any instance changes them
            // for all outgoing connections in the process.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
        }


        /// <summary>
        /// Loads the settings file into the lists and returns a log ending with the three list
        /// counts; per-item lines are added only when collectDebugInfo is true.
        /// </summary>
        public string LoadXmlLists(string instanceSettingsFullFileName, string forcedDestinationRootFolder, bool collectDebugInfo)
        {
            // The lists are reset before validation, so a call that throws leaves them empty.
            ResetInternalLists();

            instanceSettingsFullFileName = StringFunctions.CleanNameAndRemoveTrailingNullChars(instanceSettingsFullFileName);
            forcedDestinationRootFolder = StringFunctions.CleanNameAndRemoveTrailingNullChars(forcedDestinationRootFolder);

            StringBuilder retMessage = new StringBuilder();
            retMessage.AppendLine("Reading " + instanceSettingsFullFileName);
            string destinationRoot = string.Empty;

            if (String.IsNullOrEmpty(instanceSettingsFullFileName))
            {
                // A null or empty name after cleaning fails here, before any path resolution.
                throw new Exception(String.Format("AppBuilder config file '{0}' is invalid", instanceSettingsFullFileName));
            }

            // A relative name resolves against the process's current working directory.
            instanceSettingsFullFileName = Path.GetFullPath(instanceSettingsFullFileName);
            if (!File.Exists(instanceSettingsFullFileName))
            {
                throw new Exception("'" + instanceSettingsFullFileName + "' file is missing while running LoadXmlLists with instanceSettingsFullFileName = '"
                    + instanceSettingsFullFileName + "', forcedDestinationRootFolder = '" + forcedDestinationRootFolder + "'");
            }

            // Kept in a field so the Load helpers below can query it.
            xDoc = XDocument.Load(instanceSettingsFullFileName);

            // Order matters: LoadPreCompilesInfo indexes into FinalDestPaths, so destinations must
            // be loaded before precompiles.
            LoadSourceLocation(collectDebugInfo, ref retMessage);
            destinationRoot = LoadDestinationRoots(forcedDestinationRootFolder);
            LoadFinalDestinationPaths(collectDebugInfo, destinationRoot, ref retMessage, false);
            LoadPreCompilesInfo(collectDebugInfo, ref retMessage);
            retMessage.AppendLine(String.Format("PreCompileObjs count is {0}", PreCompileObjs.Count));
            retMessage.AppendLine(String.Format("SourceRoots count is {0}", SourceRoots.Count));
            retMessage.AppendLine(String.Format("FinalDestPaths count is {0}", FinalDestPaths.Count));

            return retMessage.ToString();
        }

        /// <summary>
        /// Same loading sequence as LoadXmlLists, but without the existence check or the opening
        /// log line. It echoes progress to the console and passes isADO true, so a relative
        /// destination root is combined as written rather than made absolute.
        /// </summary>
        public string LoadXmlListsADO(string instanceSettingsFullFileName, string forcedDestinationRootFolder, bool collectDebugInfo)
        {
            Console.WriteLine("Entering LoadXmlLists");
            ResetInternalLists();

            instanceSettingsFullFileName = StringFunctions.CleanNameAndRemoveTrailingNullChars(instanceSettingsFullFileName);
            forcedDestinationRootFolder = StringFunctions.CleanNameAndRemoveTrailingNullChars(forcedDestinationRootFolder);

            StringBuilder retMessage = new StringBuilder();
            string destinationRoot = string.Empty;

            if (String.IsNullOrEmpty(instanceSettingsFullFileName))
            {
                throw new Exception(String.Format("AppBuilder config file '{0}' is invalid", instanceSettingsFullFileName));
            }

            Console.WriteLine("instanceSettingsFullFileName: " + instanceSettingsFullFileName);
            instanceSettingsFullFileName = Path.GetFullPath(instanceSettingsFullFileName);

            // A missing file surfaces as the exception thrown by XDocument.Load.
            xDoc = XDocument.Load(instanceSettingsFullFileName);

            LoadSourceLocation(collectDebugInfo, ref retMessage);
            destinationRoot = LoadDestinationRoots(forcedDestinationRootFolder);
            LoadFinalDestinationPaths(collectDebugInfo, destinationRoot, ref retMessage, true);
            LoadPreCompilesInfo(collectDebugInfo, ref retMessage);
            retMessage.AppendLine(String.Format("PreCompileObjs count is {0}", PreCompileObjs.Count));
            retMessage.AppendLine(String.Format("SourceRoots count is {0}", SourceRoots.Count));
            retMessage.AppendLine(String.Format("FinalDestPaths count is {0}", FinalDestPaths.Count));

            return retMessage.ToString();
        }

        /// <summary>
        /// Walks SOURCEROOTDIR elements in document order and keeps only the first whose location
        /// is reachable, so SourceRoots ends with zero or one entry; each unreachable root adds a
        /// message line and the search moves on.
        /// </summary>
        private void LoadSourceLocation(bool collectDebugInfo, ref StringBuilder retMessage)
        {
            bool foundAtLeastASourceRoot = false;
            foreach (var element in xDoc.Descendants("SOURCEROOTDIR"))
            {
                string pathToUse = string.Empty;
                SourceRoot currSourceRoot = new SourceRoot();

                currSourceRoot.SettingsRoot = XmlHelpers.GetStringValueFromXmlFile(element, "source");
                // The type comparison ignores case, and an unrecognised or empty type is handled
                // like FOLDER.
                switch (XmlHelpers.GetStringValueFromXmlFile(element, "type").ToUpper())
                {
                    case "HTTP":
                        currSourceRoot.Type = SourceLocationType.HTPP;
                        // HTTP roots keep the configured URL unchanged; reachability is tested
                        // with a HEAD request.
                        currSourceRoot.ActualRoot = currSourceRoot.SettingsRoot;

                        if (IsHttpSourceAvailable(currSourceRoot.SettingsRoot))
                            foundAtLeastASourceRoot = true;
                        else
                            retMessage.AppendLine("HTTP not accessible");

                        break;
                    case "USB":
                        currSourceRoot.Type = SourceLocationType.USB;
                        // An empty result, meaning no drive has the folder, fails the
                        // Directory.Exists check in the helper and is logged.
                        pathToUse = GetUSBActualPath(currSourceRoot.SettingsRoot);
                        foundAtLeastASourceRoot = SetSourceRootObjectAndFlagIfFound(ref retMessage, ref currSourceRoot, pathToUse);
                        break;
                    case "DESKTOP":
                        currSourceRoot.Type = SourceLocationType.Desktop;
                        // The configured value is taken relative to the current user's desktop.
                        pathToUse = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), currSourceRoot.SettingsRoot);
                        foundAtLeastASourceRoot = SetSourceRootObjectAndFlagIfFound(ref retMessage, ref currSourceRoot, pathToUse);
                        break;
                    case "FOLDER":
                        currSourceRoot.Type = SourceLocationType.Folder;
                        pathToUse = Path.GetFullPath(currSourceRoot.SettingsRoot);
                        foundAtLeastASourceRoot = SetSourceRootObjectAndFlagIfFound(ref retMessage, ref currSourceRoot, pathToUse);
                        break;
                    default:
                        currSourceRoot.Type = SourceLocationType.Folder;
                        pathToUse = Path.GetFullPath(currSourceRoot.SettingsRoot);
                        foundAtLeastASourceRoot = SetSourceRootObjectAndFlagIfFound(ref retMessage, ref currSourceRoot, pathToUse);
                        break;
                }
                if (foundAtLeastASourceRoot)
                {
                    if (collectDebugInfo == true)
                    {
                        retMessage.AppendLine(String.Format("Added Source Root: {0}", currSourceRoot.ActualRoot));
                    }
                    SourceRoots.Add(currSourceRoot);
                    // Leaving the loop here is what limits the list to the first reachable root.
                    break;
                } 
            }
        }

        /// <summary>
        /// Sets ActualRoot only when the folder exists, otherwise logs the path; the return value
        /// becomes the caller's found flag.
        /// </summary>
        private static bool SetSourceRootObjectAndFlagIfFound(ref StringBuilder retMessage, ref SourceRoot currSourceRoot, string actualPath)
        {
            bool retValue = false;
            if (Directory.Exists(actualPath))
            {
                currSourceRoot.ActualRoot = actualPath;
                retValue = true;
            }
            else
            {
                retMessage.AppendLine("Folder '" + actualPath + "' does not exist and will not be used.");
            }

            return retValue;
        }

        /// <summary>
        /// Tries the configured relative folder at the root of each drive in enumeration order and
        /// returns the first that exists, e.g. "X\Y" tested as "C:\X\Y" then "D:\X\Y"; returns an
        /// empty string when none does.
        /// </summary>
        private string GetUSBActualPath(string settingsRoot)
        {
            // Need to look for Modus\PreCompiles in root
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                Console.WriteLine("Drive {0}", d.Name);
                Console.WriteLine("  Drive type: {0}", d.DriveType);

                string testableDir = Path.Combine(d.Name, settingsRoot);
                if (Directory.Exists(testableDir))
                    return testableDir;
            }

            return string.Empty;
        }


        /// <summary>
        /// A non-empty forced folder overrides the settings file; otherwise only the first
        /// FINALDESTINATIONROOT element is read, and the result stays empty when there is none.
        /// </summary>
        private string LoadDestinationRoots(string forcedDestinationRootFolder)
        {
            string retString = string.Empty;

            if (string.IsNullOrEmpty(forcedDestinationRootFolder))
            {
                foreach (var element in xDoc.Descendants("FINALDESTINATIONROOT"))
                {
                    retString = XmlHelpers.GetStringValueFromXmlFile(element, "finalDestinationRootFolder");
                    break;
                }
            }
            else
            {
                retString = forcedDestinationRootFolder;
            }

            return retString;
        }

        /// <summary>
        /// Builds one FinalDestPath per FINALDESTINATIONDIR element in document order; that order
        /// defines the zero-based indexes the precompile entries refer to.
        /// </summary>
        private void LoadFinalDestinationPaths(bool collectDebugInfo, string destinationRoot, ref StringBuilder retMessage, bool isADO)
        {
            FinalDestPath currDestinationPathObj;
            foreach (var element in xDoc.Descendants("FINALDESTINATIONDIR"))
            {
                currDestinationPathObj = new FinalDestPath();
                currDestinationPathObj.SettingsRootPath = destinationRoot;
                currDestinationPathObj.SettingsPath = XmlHelpers.GetStringValueFromXmlFile(element, "finalDestinationSubFolder");
                SetActualPath(ref currDestinationPathObj, isADO);
                if (collectDebugInfo == true)
                {
                    retMessage.AppendLine(String.Format("Added Final Dest Path: {0}", currDestinationPathObj.ActualPath));
                }
                FinalDestPaths.Add(currDestinationPathObj);
            }
        }

        /// <summary>
        /// Builds a PreCompile for each PRECOMPILE element except those whose skipOnComputer equals
        /// this machine's name, ignoring case and surrounding spaces; an empty skipOnComputer never
        /// matches a machine name.
        /// </summary>
        private void LoadPreCompilesInfo(bool collectDebugInfo, ref StringBuilder retMessage)
        {
            PreCompile currPreCompileObj;
            foreach (var element in xDoc.Descendants("PRECOMPILE"))
            {
                string skipOnComputer = XmlHelpers.GetStringValueFromXmlFile(element, "skipOnComputer");
                skipOnComputer = skipOnComputer.Trim().ToLower();
                if (Environment.MachineName.ToLower() != skipOnComputer)
                {
                    currPreCompileObj = new PreCompile();
                    currPreCompileObj.Description = XmlHelpers.GetStringValueFromXmlFile(element, "description");
                    currPreCompileObj.Origin = XmlHelpers.GetStringValueFromXmlFile(element, "origin");
                    currPreCompileObj.SubFolder = XmlHelpers.GetStringValueFromXmlFile(element, "subFolder");
                    currPreCompileObj.TopFolder = XmlHelpers.GetStringValueFromXmlFile(element, "topFolder");
                    currPreCompileObj.CopyAllFolders = XmlHelpers.GetBoolValueFromXmlFile(element, "copyAllFolders");
                    // The index must fall within FinalDestPaths or the list indexer throws and the
                    // load stops; e.g. 0 takes the first FINALDESTINATIONDIR.
                    Int16 currDestIdx = Convert.ToInt16(XmlHelpers.GetStringValueFromXmlFile(element, "finalDestDirIndexZeroBased"));
                    currPreCompileObj.ActualFinalDestination = FinalDestPaths[currDestIdx].ActualPath;
                    currPreCompileObj.SkipWholeProcessWhenInstalling = XmlHelpers.GetBoolValueFromXmlFile(element, "skipWholeProcessWhenInstalling");
                    currPreCompileObj.DeleteFileInFinalDestPerMaskCSV = XmlHelpers.GetStringValueFromXmlFile(element, "deleteFileInFinalDestPerMaskCSV");
                    currPreCompileObj.Feature = XmlHelpers.GetStringValueFromXmlFile(element, "feature");
                    PreCompileObjs.Add(currPreCompileObj);
                    if (collectDebugInfo == true)
                    {
                        retMessage.AppendLine(String.Format("Added PreCompile {0}", currPreCompileObj.Description));
                    }
                }
                else
                {
                    retMessage.AppendLine(string.Format("{0} was skipped on {1} as requested by the config file", XmlHelpers.GetStringValueFromXmlFile(element, "description"), Environment.MachineName));
                }
            }
        }

        /// <summary>
        /// Expands a leading PROGRAMFILES or COMMONAPPLICATIONDATA token, matched case-sensitively,
        /// to the corresponding special folder; other paths are combined with the root. If
        /// SettingsPath is itself rooted, Path.Combine returns it and the root is ignored.
        /// </summary>
        private static void SetActualPath(ref FinalDestPath finalDestPath, bool isADO)
        {
            string currDestPath = finalDestPath.SettingsPath;
            if (finalDestPath.SettingsPath.StartsWith("PROGRAMFILES"))
            {
                string prgFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // Example: "PROGRAMFILES\Tool\bin" becomes the Program Files folder combined with
                // "Tool\bin"; Replace removes the token wherever it occurs, not only at the start.
                finalDestPath.ActualPath = Path.Combine(prgFilesPath, currDestPath.Replace("PROGRAMFILES\\", ""));
            }
            else if (finalDestPath.SettingsPath.StartsWith("COMMONAPPLICATIONDATA"))
            {
                finalDestPath.ActualPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), currDestPath.Replace("COMMONAPPLICATIONDATA\\", ""));
            }
            else if (isADO)
            {
                // Get path straight as it is in the project
                finalDestPath.ActualPath = Path.Combine(finalDestPath.SettingsRootPath, currDestPath);
            }
            else
            {
                // Path.GetFullPath makes a relative root absolute against the current working
                // directory.
                finalDestPath.ActualPath = Path.Combine(Path.GetFullPath(finalDestPath.SettingsRootPath), currDestPath);
            }
            Console.WriteLine("finalDestPath.ActualPath: " + finalDestPath.ActualPath);
        }


        /// <summary>
        /// Fresh list instances are assigned, so lists a caller obtained earlier keep their old
        /// contents.
        /// </summary>
        private void ResetInternalLists()
        {
            PreCompileObjs = new List<PreCompile>();
            SourceRoots = new List<SourceRoot>();
            FinalDestPaths = new List<FinalDestPath>();
        }

        /// <summary>
        /// Processes every loaded precompile, skipping those flagged
        /// SkipWholeProcessWhenInstalling, and always asks for final-destination pairs instead of
        /// final copies, while local staging still copies or downloads for real.
        /// </summary>
        public string[] PopulateLocalSourceFolderAndReturnSourceDestPairs_AllComponents(string featuresToInstall,
                            bool overWriteLocalPreComp, bool overWriteFinalDest, 
                            ref string retMessageLines, ref string valueDelimiter)
        {
            featuresToInstall = StringFunctions.CleanNameAndRemoveTrailingNullChars(featuresToInstall);
            retMessageLines = StringFunctions.CleanNameAndRemoveTrailingNullChars(retMessageLines);
            valueDelimiter = StringFunctions.CleanNameAndRemoveTrailingNullChars(valueDelimiter);
            List<string> sourceDestPairs = new List<string>();
         
            foreach (PreCompile currPreComp in PreCompileObjs)
            {
                List<string> retInfoOnePreCompile = new List<string>();
                if (currPreComp.SkipWholeProcessWhenInstalling)
                {
                    retInfoOnePreCompile.Add(string.Format("{0}skipped '{1}' for SkipWholeProcessWhenInstalling check", indent, currPreComp.Description));
                }
                else
                {
                    PopulateLocalAndFinalDestFolder(currPreComp, featuresToInstall,
                        overWriteLocalPreComp, overWriteFinalDest,
                        true, ref sourceDestPairs, ref retInfoOnePreCompile, valueDelimiter);
                }
                // Each line is followed by the delimiter, e.g. with delimiter "|" two lines append
                // "a|b|" to whatever retMessageLines already held.
                foreach (string retEntry in retInfoOnePreCompile)
                    retMessageLines += retEntry + valueDelimiter;
            }
            // The array is flat: each even index holds a source file and the next odd index its
            // destination.
            return sourceDestPairs.ToArray();
        }


        /// <summary>
        /// Handles only the first precompile whose TopFolder equals preCompTopFolder, ignoring
        /// case, and does not consult SkipWholeProcessWhenInstalling; returns an empty array when
        /// nothing matches.
        /// </summary>
        public string[] PopulateLocalSourceFolderAndReturnSourceDestPairs_OneComponent(string preCompTopFolder, 
            string featuresToInstall,
            bool overWriteLocalPreComp, bool overWriteFinalDest, 
            ref string retMessageLines, string valueDelimiter)
        {
            preCompTopFolder = StringFunctions.CleanNameAndRemoveTrailingNullChars(preCompTopFolder);
            featuresToInstall = StringFunctions.CleanNameAndRemoveTrailingNullChars(featuresToInstall);
            retMessageLines = StringFunctions.CleanNameAndRemoveTrailingNullChars(retMessageLines);
            valueDelimiter = StringFunctions.CleanNameAndRemoveTrailingNullChars(valueDelimiter);
            List<string> sourceDestPairs = new List<string>();
            List<string> retInfoOnePreCompile = new List<string>();

            foreach (PreCompile currPreComp in PreCompileObjs)
            {
                if (currPreComp.TopFolder.ToLower() == preCompTopFolder.ToLower())
                {
                    PopulateLocalAndFinalDestFolder(currPreComp, featuresToInstall, overWriteLocalPreComp, overWriteFinalDest,
                        true, ref sourceDestPairs, ref retInfoOnePreCompile, valueDelimiter);
                    break;
                }
            }
            foreach (string retEntry in retInfoOnePreCompile)
                retMessageLines += retEntry + valueDelimiter;

            return sourceDestPairs.ToArray();
        }

        /// <summary>
        /// Stages one precompile into the local cache folder "root\TopFolder\SubFolder" and deletes
        /// masked files in the final destination. It then copies the cache there, or only records
        /// pairs when getSourceDestPairsAndDoNotCopyToFinalDir is true; per-file copy errors are
        /// appended to the messages last.
        /// </summary>
        public void PopulateLocalAndFinalDestFolder(PreCompile preComp, string featuresToInstall, bool overWriteLocalPreComp, bool overWriteFinalDest,
            bool getSourceDestPairsAndDoNotCopyToFinalDir,
            ref List<String> sourceDestPairs, ref List<string> retInfoOnePreCompile, string valueDelimiter)
        {
            // Building source and final destination

            // Copy to local  first
            // Source Root is located on USB or folder or Http
            // First move is to current machine PreCompiles
            string currentSource = Path.Combine(GetLocalPreCompilesRootFolderAndCreateItIfNeeded(true), preComp.TopFolder, preComp.SubFolder);

            // Then move local PreCompile to Local final destination folder
            string currentFinalDest = preComp.ActualFinalDestination;

            List<String> copiedFilesLineItems = new List<String>();


            // The feature check runs before any source root is touched, so a skipped entry has no
            // side effects.
            if (StringFunctions.SkipForFeatureCheck(preComp.Feature, featuresToInstall, valueDelimiter))
            {
                retInfoOnePreCompile.Add(string.Format("{0}skipped '{1}' for feature check", indent, preComp.Description));
                return;
            }
            

            // With SourceRoots holding at most one entry this loop runs once; with none, nothing
            // is staged or copied.
            for (int i = 0; i < SourceRoots.Count; i++)
            {
                SourceRoot currSourceRoot = SourceRoots[i];
                retInfoOnePreCompile.Add(string.Format("Precompile {0}\\{1}", preComp.TopFolder, preComp.SubFolder));
                if ((currSourceRoot.Type == SourceLocationType.Desktop) || (currSourceRoot.Type == SourceLocationType.Folder)
                        || (currSourceRoot.Type == SourceLocationType.USB))
                {
                    // Local-type roots copy "root\TopFolder\SubFolder" into the cache, throwing
                    // DirectoryNotFoundException when that source folder is missing.
                    CopyDirectoryRecursively(Path.Combine(currSourceRoot.ActualRoot, preComp.TopFolder, preComp.SubFolder),
                                             currentSource, false, overWriteLocalPreComp, preComp.CopyAllFolders, getSourceDestPairsAndDoNotCopyToFinalDir,
                                             ref sourceDestPairs, ref copiedFilesLineItems);
                    retInfoOnePreCompile.Add(string.Format("{0}files copied to '{1}'", indent, currentSource));
                    // Raising i past the list size ends the loop once the rest of this iteration
                    // has run, so only this root is used.
                    i = 999;  // hack to go out of the loop
                }
                else if (currSourceRoot.Type == SourceLocationType.HTPP)
                {
                    List<String> copiedHttpLineItems = new List<String>();
                    // HTTP roots list the bucket by the prefix "TopFolder/SubFolder/", written
                    // with forward slashes.
                    DownloadHttpDirToLocalSourceDir(currSourceRoot.ActualRoot, preComp.TopFolder + "/" + preComp.SubFolder + "/", currentSource, overWriteLocalPreComp, ref copiedHttpLineItems);
                    retInfoOnePreCompile.AddRange(copiedHttpLineItems);
                }

                // See if one or more files need to be deleted in the final destination folder
                if (!string.IsNullOrEmpty(preComp.DeleteFileInFinalDestPerMaskCSV) && Directory.Exists(currentFinalDest))
                {
                    string[] listOfMasks = preComp.DeleteFileInFinalDestPerMaskCSV.Split(';');
                    foreach (var currIndividualMask in listOfMasks)
                    {
                        // Masks are applied to the top level of the final destination only;
                        // subfolders are not searched.
                        string[] filesToDelete = Directory.GetFiles(currentFinalDest, currIndividualMask.Trim());
                        foreach(string currFileToDelete in filesToDelete)
                        {
                            retInfoOnePreCompile.Add(string.Format("{0}deleting '{1}'", indent, currFileToDelete));
                            File.Delete(currFileToDelete);
                        }
                    }
                }

                // Copy local-precompile to local final dest
                CopyDirectoryRecursively(currentSource, currentFinalDest, true, 
                                          overWriteFinalDest, preComp.CopyAllFolders,
                                          getSourceDestPairsAndDoNotCopyToFinalDir,
                                          ref sourceDestPairs, ref copiedFilesLineItems);
                retInfoOnePreCompile.Add(string.Format("{0}files copied to '{1}'", indent, currentFinalDest));
                    
            }
            retInfoOnePreCompile.AddRange(copiedFilesLineItems);

        }

        /// <summary>
        /// Returns the cache folder of the first precompile matching preCompTopFolder, ignoring
        /// case, without creating anything; the result is empty when none matches.
        /// </summary>
        public string GetLocalPreCompileFolderFullName(string preCompTopFolder)
        {
            preCompTopFolder = StringFunctions.CleanNameAndRemoveTrailingNullChars(preCompTopFolder);
            string retLocalPreCompileFolderFullName = string.Empty;
            foreach (PreCompile currPreComp in PreCompileObjs)
            {
                // Copy to local  first
                if (currPreComp.TopFolder.ToLower() == preCompTopFolder.ToLower())
                {
                    retLocalPreCompileFolderFullName = Path.Combine(GetLocalPreCompilesRootFolderAndCreateItIfNeeded(false),
                        currPreComp.TopFolder, currPreComp.SubFolder);
                    break;
                }
            }

            return retLocalPreCompileFolderFullName;
        }

        #region Copying directory recursively

        /// <summary>
        /// Copies the files of sourceDirName into destDirName, creating it if needed, then recurses
        /// into subfolders. For the final destination with pair collection on, each file adds its
        /// source and destination paths to sourceDestPairs instead of being copied.
        /// </summary>
        private static void CopyDirectoryRecursively(string sourceDirName,
                                                           string destDirName,
                                                           bool destDirIsFinalDest, bool overWriteLocalPreComp, 
                                                           bool copyAllFolders,
                                                           bool getSourceDestPairsAndDoNotCopyToFinalDir,
                                                           ref List<String> sourceDestPairs, ref List<String> retInfoCopyDirRecurs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);


            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Error - Source directory does not exist or could not be found: " + sourceDirName);
            }
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Copying files
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                try
                {
                    string dest = Path.Combine(destDirName, file.Name);
                    if (File.Exists(dest))
                    {
                        // Clearing attributes lets an overwrite succeed when the existing file is
                        // read-only; this runs in pair mode too.
                        File.SetAttributes(dest, FileAttributes.Normal);
                    }
                    // Contains is used, so any file whose name includes the marker name is
                    // skipped.
                    if (file.Name.Contains(dateTimeMarkerShortFileName))
                    {
                        // do not copy this marker file which is only used for http-sourced files
                        continue;
                    }
                    if (getSourceDestPairsAndDoNotCopyToFinalDir & destDirIsFinalDest)
                    {
                        sourceDestPairs.Add(file.FullName);
                        sourceDestPairs.Add(dest);
                    }
                    else
                    {
                        // A new file is always copied; an existing file in the local cache is
                        // replaced only when the overwrite flag is true, while one in the final
                        // destination is replaced regardless of the flag.
                        if (!File.Exists(dest))
                        {
                            file.CopyTo(dest, true);
                            continue;
                        }

                        if (!destDirIsFinalDest)
                        {
                            if (overWriteLocalPreComp)
                            {
                                file.CopyTo(dest, true);
                                continue;
                            }
                        }

                        if (destDirIsFinalDest)
                        {
                            file.CopyTo(dest, true);
                        }
                    }
                }
                catch (Exception excep)
                {
                    // A failing file is logged with its message and the loop goes on with the next
                    // file.
                    retInfoCopyDirRecurs.Add(String.Format("{0}Error with file '{1}'", indent, file));
                    retInfoCopyDirRecurs.Add(indent + excep.Message);
                }
            }

            // Copying sub directories
            DirectoryInfo[] subDirs = dir.GetDirectories();
            // Without copyAllFolders, subfolders failing MatchesCurrentPlatform are skipped: on a
            // 64-bit system "64bit" and a marker-free name like "Docs" are followed, while "32bit"
            // and "x86" are not.
            foreach (DirectoryInfo subDir in subDirs)
            {
                // If all folders are requested, then all subfolders will be copied
                if (copyAllFolders == true)
                {
                    // The whole tree is mirrored, each subfolder keeping its name, for both the
                    // cache and the final destination.
                    CopyDirectoryRecursively(subDir.FullName, Path.Combine(destDirName, subDir.Name),
                                            destDirIsFinalDest, overWriteLocalPreComp, copyAllFolders,
                                            getSourceDestPairsAndDoNotCopyToFinalDir,
                                            ref sourceDestPairs, ref retInfoCopyDirRecurs);
                    continue;
                }

                // If its the final destination and has to go under the ProdcutVersion, copy as is
                if (MatchesCurrentPlatform(subDir.Name))
                {
                    if (destDirIsFinalDest == true)
                    {
                        // For the final destination a matching subfolder is flattened, its
                        // contents landing directly in destDirName, e.g. "src\64bit\a.dll" goes to
                        // "dest\a.dll".
                        CopyDirectoryRecursively(subDir.FullName, destDirName,
                                                destDirIsFinalDest, overWriteLocalPreComp, copyAllFolders,
                                                getSourceDestPairsAndDoNotCopyToFinalDir,
                                                ref sourceDestPairs, ref retInfoCopyDirRecurs);
                    }
                    else // Copy one more level to allow individual versions to have directories for individual servers
                    {
                        // In the cache the subfolder keeps its name, so the cache layout mirrors
                        // the source.
                        CopyDirectoryRecursively(subDir.FullName, Path.Combine(destDirName, subDir.Name),
                                                destDirIsFinalDest, overWriteLocalPreComp, copyAllFolders,
                                                getSourceDestPairsAndDoNotCopyToFinalDir,
                                                ref sourceDestPairs, ref retInfoCopyDirRecurs);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// The cache root sits at a fixed place under the all-users application data folder and is
        /// created only when asked.
        /// </summary>
        private string GetLocalPreCompilesRootFolderAndCreateItIfNeeded(bool createDirIfMissing)
        {
            string localPreCompilesRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                "Modus\\PreCompiles");
            if ((!Directory.Exists(localPreCompilesRoot)) & createDirIfMissing)
            {
                Directory.CreateDirectory(localPreCompilesRoot);
            }

            return localPreCompilesRoot;
        }

        #region http stuff

        /// <summary>
        /// Creating the cache folder first means the later final copy finds a source folder even
        /// when the listing fails or returns nothing.
        /// </summary>
        private static void DownloadHttpDirToLocalSourceDir(string httpSourceRoot, string preCompNameAndVersion,
            string destDir, bool overWrite, ref List<String> retInfoDownloadHTTP)
        {

            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }
            DownloadPreCompileFilesFromBucket(httpSourceRoot, preCompNameAndVersion, destDir, overWrite,
                ref retInfoDownloadHTTP);
        }

        /// <summary>
        /// Downloads and extracts the precompile packages found in the bucket under the given prefix.
        /// </summary>
        /// <param name="httpSourceRoot"></param>
        /// <param name="preCompNameAndVersion"></param>
        /// <param name="destDir"></param>
        /// <param name="overWrite"></param>
        /// <param name="retInfoDownloadHTTP"></param>
        private static void DownloadPreCompileFilesFromBucket(string httpSourceRoot, string preCompNameAndVersion, string destDir, 
            bool overWrite, ref List<String> retInfoDownloadHTTP)
        {
            string shortFileName = string.Empty;
            string objectKey;
            // Trailing slashes are trimmed so that each URL built below has exactly one slash
            // after the root.
            string rootSource = httpSourceRoot.TrimEnd('/');

            // Uses S3-style ListObjectsV2 listing with the prefix escaped whole, e.g. "Tool/1.0/"
            // is sent as "Tool%2F1.0%2F".
            var listUrl = $"{rootSource}/?list-type=2&prefix={Uri.EscapeDataString(preCompNameAndVersion)}";
            HttpResponseMessage response = httpClient.GetAsync(listUrl).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                // A failed listing is logged and the method returns without throwing, leaving the
                // cache as it was.
                retInfoDownloadHTTP.Add($"{indent}Error: Could not list objects at {listUrl} (HTTP {(int)response.StatusCode})");
                return;
            }
                    
            var xml = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var xdoc = XDocument.Parse(xml);
            // Element lookups use the document's own default namespace, so they work whether or
            // not the listing declares one.
            XNamespace ns = xdoc.Root.GetDefaultNamespace();    
            bool objectsFound = false;
            foreach (var contents in xdoc.Root.Elements(ns + "Contents"))
            {
                objectsFound = true;
                objectKey = contents.Element(ns + "Key")?.Value ?? "";
                // A missing Size is read as 0, which skips the object below; a missing
                // LastModified falls back to the minimum date.
                long size = long.Parse(contents.Element(ns + "Size")?.Value ?? "0");
                DateTime lastModifiedUtc = DateTime.Parse(contents.Element(ns + "LastModified")?.Value ?? DateTime.MinValue.ToString()).ToUniversalTime();

                // anything over 0 byte might be .zip
                if (size != 0)
                {
                    // The file name is the last key segment, e.g. "Tool/1.0/pkg_64bit.zip" gives
                    // "pkg_64bit.zip".
                    var objectKeyParts = objectKey.Split('/');
                    shortFileName = objectKeyParts[objectKeyParts.Length - 1];
                    // One temp folder serves every object and is emptied before each, so only the
                    // zip just downloaded is extracted from it.
                    string tempFolderForZipFile = @"C:\TempPrecompZip";
                    // Making sure tempFolder is empty
                    DeleteDirectoryRecursively(tempFolderForZipFile);

                    // only download zips for this current platform (64/32)
                    if (MatchesCurrentPlatform(objectKey.ToLower().Replace(" ", "")))
                    {
                        // Each key segment is escaped on its own so slashes stay separators, e.g.
                        // "Tool 1/a.zip" becomes "Tool%201/a.zip"; the platform filter above ran
                        // on the lowercased key with spaces removed, so "Pkg 64bit.zip" matches on
                        // a 64-bit system.
                        var encoded = string.Join("/", Array.ConvertAll(
                            objectKey.Split('/'),
                            Uri.EscapeDataString
                        ));
                        string fileUrl = $"{rootSource}/{encoded}";
                        // Extraction follows only a fresh download; when none was needed the temp
                        // folder stays absent after the cleanup above.
                        bool needExtraction = DownloadToTempIfOutdated(fileUrl, objectKey, lastModifiedUtc, tempFolderForZipFile, shortFileName, destDir, overWrite, ref retInfoDownloadHTTP);
                        if (needExtraction)
                        {
                            ExtractTempZippedPrecompToLocalFolder(destDir, shortFileName, tempFolderForZipFile, ref retInfoDownloadHTTP);

                            // clean up temp folder
                            DeleteDirectoryRecursively(tempFolderForZipFile);
                        }
                    }
                }
            }
            // An empty listing is reported with the bucket name taken as the first dot-separated
            // label of the root's host.
            if (!objectsFound)
            {
                Uri uriResult = new Uri(rootSource);
                string bucket = uriResult.Host.Split('.')[0];
                retInfoDownloadHTTP.Add($"{indent}Error: {preCompNameAndVersion} in {bucket} could not be found");
                return;
            }
        }

        /// <summary>
        /// Decides whether to download, checking in order: overWrite forces it, a missing marker
        /// forces it, a listing date later than the marker's forces it, and an unreadable marker
        /// forces it. On download it streams the object into the temp folder and rewrites the
        /// marker, returning true so the caller extracts.
        /// </summary>
        private static bool DownloadToTempIfOutdated(string fileUrl, string s3ObjectKey, DateTime lastModifiedUtc,
            string tempDestDir, string shortFileName,
            string finalDestDir, bool overWrite, ref List<String> retInfoDownloadHTTP)
        {
            string dateMarkerFullPath = Path.Combine(finalDestDir, dateTimeMarkerShortFileName);
            var needDownload = false;
            if (overWrite)
            {
                retInfoDownloadHTTP.Add(indent + "download forced by calling argument");
                needDownload = true;
            }
            // check to see if the file exists
            else if (!File.Exists(dateMarkerFullPath))
            {
                retInfoDownloadHTTP.Add(indent + string.Format("file '{0}' is missing", dateTimeMarkerShortFileName));
                needDownload = true;
            }
            else
            { 
                // Check date marker matches s3 pre-comp date
                try
                {
                    using (StreamReader sr = new StreamReader(dateMarkerFullPath))
                    {
                        DateTime dtDateMarker = Convert.ToDateTime(sr.ReadToEnd().Trim());
                        // CompareTo compares raw tick values, so the listing's UTC time is
                        // compared directly with the marker text as parsed under the current
                        // culture.
                        if (lastModifiedUtc.CompareTo(dtDateMarker) > 0)
                        {
                            retInfoDownloadHTTP.Add(indent + "there is a newer package in Amazon");
                            needDownload = true;
                        }
                    }
                }
                catch (Exception)
                {
                    // if the date marker is cant be read, force the download just to be sure.
                    needDownload = true;
                }
            }
            if (needDownload)
            {

                retInfoDownloadHTTP.Add(indent + "downloading " + fileUrl);

                if (!Directory.Exists(tempDestDir))
                {
                    Directory.CreateDirectory(tempDestDir);
                }
                var sourceFile = Path.Combine(tempDestDir, shortFileName);

                // ResponseHeadersRead lets the body stream to disk instead of being buffered whole
                // in memory.
                using (var resp = httpClient.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        // A failed download throws instead of logging; the marker is not touched,
                        // so the same conditions trigger a download on the next run.
                        throw new HttpRequestException(
                            $"Failed downloading S3 object '{s3ObjectKey}' from '{fileUrl}'. HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
                    }

                    using (var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var fs = new FileStream(sourceFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        stream.CopyTo(fs);
                    }
                }

                FileFolderFunctions.DeleteFileIfExists(dateMarkerFullPath);

                // update date to know when source was last downloaded.
                using (StreamWriter sw = File.CreateText(dateMarkerFullPath))
                {
                    // The marker holds the listing date in the current culture's default format,
                    // which the next check parses back with Convert.ToDateTime.
                    sw.WriteLine(lastModifiedUtc.ToUniversalTime().ToString());
                    retInfoDownloadHTTP.Add(indent + "updating date in " + dateTimeMarkerShortFileName);
                }
            }
            else
            {
                retInfoDownloadHTTP.Add(indent + "no download required");
            }
            return needDownload;
        }

        /// <summary>
        /// Extracts each file entry of the downloaded zip into destDir, recreating its folder
        /// layout and overwriting existing files. One try covers the whole archive, so the first
        /// failing entry stops extraction and is the file named in the log.
        /// </summary>
        private static void ExtractTempZippedPrecompToLocalFolder(string destDir, string shortFileName, string tempFolderForZippedFile, ref List<String> retInfoUnzip)
        {
            string sourceFile = Path.Combine(tempFolderForZippedFile, shortFileName);
            string fileFullName = string.Empty;

            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(sourceFile))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Names ending in "/" are directory entries with no content to extract.
                        if (!entry.FullName.EndsWith("/"))
                        {

                            // Zip entry names use forward slashes, e.g. "bin/a.dll" becomes
                            // "destDir\bin\a.dll".
                            fileFullName = Path.Combine(destDir, entry.FullName.Replace("/", "\\"));

                            FileInfo fileInfo = new FileInfo(fileFullName);
                            DirectoryInfo dirInfo = new DirectoryInfo(fileInfo.DirectoryName);
                            if (!dirInfo.Exists)
                            {
                                dirInfo.Create();
                            }

                            // Clear ReadOnly flag first, if exists
                            if (fileInfo.Exists)
                            {
                                File.SetAttributes(fileInfo.FullName, FileAttributes.Normal);
                            }

                            entry.ExtractToFile(fileFullName, overwrite: true);
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                retInfoUnzip.Add(String.Format("{0}Error with file '{1}'", indent, fileFullName));
                retInfoUnzip.Add(indent + excep.Message);
                // the date marker was updated before extracting: remove it so the zip is downloaded again
                FileFolderFunctions.DeleteFileIfExists(Path.Combine(destDir, dateTimeMarkerShortFileName));
            }
        }

        /// <summary>
        /// A non-success status or any exception, such as a failed connection, counts as
        /// unavailable.
        /// </summary>
        private static bool IsHttpSourceAvailable(string currSource)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Head, currSource);
                HttpResponseMessage response = httpClient.SendAsync(request).GetAwaiter().GetResult();
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        // Strings without a platform marker match every platform.
        public static bool MatchesCurrentPlatform(string triggeringString)
        {
            // A marked string on a 64-bit OS matches only if it contains "64bit", otherwise only
            // if it contains "32bit" or "x86"; checks are case-sensitive, e.g. "pkg_64bit.zip"
            // matches on 64-bit and "pkg_x86.zip" does not.
            bool retObj = true;
            if (triggeringString.Contains("32bit") || triggeringString.Contains("64bit") || triggeringString.Contains("x86"))
            {
                if (Environment.Is64BitOperatingSystem)
                    retObj = triggeringString.Contains("64bit");
                else
                    retObj = triggeringString.Contains("32bit") || triggeringString.Contains("x86");
            }

            return retObj;
        }

        /// <summary>
        /// Removing the cache folder removes its marker file too, so the next HTTP staging
        /// downloads again and a folder source is copied fresh.
        /// </summary>
        public void DeletePreCompLocalFolder(PreCompile preComp)
        {
            DeleteDirectoryRecursively(Path.Combine(GetLocalPreCompilesRootFolderAndCreateItIfNeeded(false), preComp.TopFolder, preComp.SubFolder));
        }

        /// <summary>
        /// Clears attributes on every file first because a recursive Directory.Delete fails on
        /// read-only files; a missing folder is simply ignored.
        /// </summary>
        private static void DeleteDirectoryRecursively(string dirToDelete)
        {
            if (Directory.Exists(dirToDelete))
            {
                string[] files = Directory.GetFiles(dirToDelete, "*", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);

                }
                Directory.Delete(dirToDelete, true);
            }
        }
    }

    /// <summary>
    /// One configured source root: SettingsRoot is the raw XML value and ActualRoot the resolved
    /// folder or URL, which is set only when the root was found.
    /// </summary>
    public class SourceRoot
    {
        public string SettingsRoot;
        public string ActualRoot;
        public SourceLocationType Type;
    }

    /// <summary>
    /// SettingsRootPath is the shared destination root, SettingsPath the per-entry subfolder or
    /// token path, and ActualPath their combination as computed by SetActualPath.
    /// </summary>
    public class FinalDestPath
    {
        public string SettingsRootPath;
        public string SettingsPath;
        public string ActualPath;
    }
}
