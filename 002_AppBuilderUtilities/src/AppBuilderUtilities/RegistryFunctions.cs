/*
 * Searches the machine-wide uninstall entries in HKEY_LOCAL_MACHINE for installed programs, and
 * lists local SQL Server instances from their registry value names. Each scan opens the
 * local-machine hive in a registry view, then walks every subkey of the Uninstall key. Reads are
 * guarded by a GetValueNames check or by a catch, and a failure in one entry is swallowed or
 * printed so the scan goes on. Entries are picked by an exact display name, by a fixed display
 * name, or by a given file being present in the install folder.
 */
namespace AppBuilder
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Microsoft.Win32;

    public class RegistryFunctions
    {
        /// <summary>
        /// Returns the InstallLocation of the uninstall entry whose DisplayName equals keyValue
        /// exactly, and sets GUID to that entry's subkey name. Both stay empty when nothing
        /// matches. The loop does not stop at a match, so when several entries share the name, the
        /// last one enumerated wins.
        /// </summary>
        public static string ScanRegistry_InstallLocationWhenMatchingRegKey(string keyName, string keyValue, ref string GUID)
        {
            string installLocation = string.Empty;
            // Clearing GUID first means a value the caller passed in never survives a search that
            // finds nothing.
            GUID = string.Empty;
            // On 64-bit Windows the 64-bit view is opened, so the key is read directly rather than
            // through the 32-bit redirected view, whatever this process's own bitness is.
            RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            {
                RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false);
                if (key != null)
                {
                    var subkeyNames = key.GetSubKeyNames();
                    foreach (var subKeyName in subkeyNames)
                    {
                        RegistryKey subKey = key.OpenSubKey(subKeyName, false);
                        if (subKey != null)
                        {
                            try
                            {
                                // A missing DisplayName becomes an empty string and the entry is
                                // skipped. The value-name check comes first, so GetValue here does
                                // not return null.
                                string displayName = subKey.GetValueNames().Contains("DisplayName") ? subKey.GetValue("DisplayName").ToString() : string.Empty;
                                if (!string.IsNullOrEmpty(displayName))
                                {
                                    if (displayName == keyValue)
                                    {
                                        // When the entry has no InstallLocation, GetValue returns
                                        // null and ToString throws. The catch then skips the entry
                                        // before GUID is assigned, so results from earlier entries
                                        // are kept together as a matching pair.
                                        installLocation = subKey.GetValue("InstallLocation").ToString();
                                        GUID = subKeyName;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            return installLocation;
        }


        /// <summary>
        /// Runs the same search as the overload above but does not report the subkey name. The last
        /// matching entry enumerated still wins.
        /// </summary>
        public static string ScanRegistry_InstallLocationWhenMatchingRegKey(string keyName, string keyValue)
        {
            string installLocation = string.Empty;
            RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            {
                RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false);
                if (key != null)
                {
                    var subkeyNames = key.GetSubKeyNames();
                    foreach (var subKeyName in subkeyNames)
                    {
                        RegistryKey subKey = key.OpenSubKey(subKeyName, false);
                        if (subKey != null)
                        {
                            try
                            {
                                string displayName = subKey.GetValueNames().Contains("DisplayName") ? subKey.GetValue("DisplayName").ToString() : string.Empty;
                                if (!string.IsNullOrEmpty(displayName))
                                {
                                    if (displayName == keyValue)
                                    {
                                        installLocation = subKey.GetValue("InstallLocation").ToString();
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            return installLocation;
        }

        /// <summary>   Scan registry for installed programs </summary>
        public string ScanRegistry_StellarInstance()
        {
            // The result joins the subkey name and DisplayVersion with '|'. For example, an entry
            // named {ABC} with version 2.1 gives "{ABC}|2.1", a match without a DisplayVersion
            // gives "{ABC}|", and no match gives an empty string.
            string guidAndVersion = string.Empty;
            RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            {
                RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false);
                if (key != null)
                {
                    var subkeyNames = key.GetSubKeyNames();
                    foreach (var subKeyName in subkeyNames)
                    {
                        RegistryKey subKey = key.OpenSubKey(subKeyName, false);
                        if (subKey != null)
                        {
                            try
                            {
                                // The value names are fetched once and reused for both the
                                // DisplayName and the DisplayVersion checks.
                                string[] subKeyValues = subKey.GetValueNames();
                                string displayName = subKeyValues.Contains("DisplayName") ? subKey.GetValue("DisplayName").ToString() : string.Empty;
                                if (!string.IsNullOrEmpty(displayName))
                                {
                                    // The comparison against the fixed name is exact and
                                    // case-sensitive. A later match overwrites an earlier one.
                                    if (displayName == "Stellar")
                                    {
                                        string displayVersion = subKeyValues.Contains("DisplayVersion") ? subKey.GetValue("DisplayVersion").ToString() : string.Empty;
                                        guidAndVersion = subKeyName + "|" + displayVersion;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            return guidAndVersion;
        }

        /// <summary>
        /// Collects the uninstall entries, in the view the caller passes, whose InstallLocation
        /// folder exists and contains fileNameInInstallLocation. Each such location is printed,
        /// followed by its UninstallString when one is present. Because the caller chooses the
        /// view, the 32-bit and 64-bit entries can be scanned separately.
        /// </summary>
        public static List<RegistryKey> ScanReg(RegistryView registryView, string fileNameInInstallLocation)
        {
            List<RegistryKey> registryKeys = new List<RegistryKey>();

            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            {
                RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false);

                if (key != null)
                {
                    var subkeyNames = key.GetSubKeyNames();
                    foreach (var subKeyName in subkeyNames)
                    {
                        RegistryKey subKey = key.OpenSubKey(subKeyName, false);
                        if (subKey != null)
                        {
                            try
                            {
                                var subKeyValues = subKey.GetValueNames();
                                if (subKeyValues.Contains("InstallLocation"))
                                {
                                    string installLocation = subKey.GetValue("InstallLocation").ToString();
                                    // Both existence checks return false, rather than throwing,
                                    // for an empty or malformed path, so such entries are simply
                                    // left out.
                                    if (Directory.Exists(installLocation) && File.Exists(Path.Combine(installLocation, fileNameInInstallLocation)))
                                    {
                                        Console.WriteLine(installLocation);
                                        registryKeys.Add(subKey);
                                        if (subKeyValues.Contains("UninstallString"))
                                        {
                                            Console.WriteLine(subKey.GetValue("UninstallString").ToString());
                                        }
                                    }
                                }
                            }
                            catch (Exception exp)
                            {
                                // The error is printed and the scan moves on to the next entry, so
                                // the returned list can hold only some of the matches.
                                Console.WriteLine("Error: " + exp.Message);
                            }
                        }
                    }
                }
            }

            return registryKeys;
        }

        /// <summary>
        /// Returns one MachineName\instance string for each value name under the SQL Server
        /// Instance Names\SQL key. An absent key gives an empty list.
        /// </summary>
        public static List<string> GetLocalSQlServerInstances()
        {
            List<string> instances = new List<string>();
            RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            {
                RegistryKey instanceNames = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", false);
                if (instanceNames != null)
                {
                    foreach (string instanceName in instanceNames.GetValueNames())
                    {
                        //default instance will be MSSQLSERVER
                        string instance = instanceName.Substring(instanceName.IndexOf('.') + 1);
                        // The value name was cut after its first dot. A name with no dot stays
                        // whole, because IndexOf returns -1 and Substring(0) keeps every
                        // character; for example, MSSQLSERVER on host PC1 becomes PC1\MSSQLSERVER.
                        instances.Add($@"{Environment.MachineName}\{instance}");
                    }
                }
            }
            return instances;
        }
    }
}
