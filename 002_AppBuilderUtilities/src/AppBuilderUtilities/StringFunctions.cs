namespace AppBuilder
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;

    public class StringFunctions
    {
        private static string logComponentName = "StringTools";

        /// <summary>
        /// On any read failure the exception message is returned in place of the file text, so the
        /// return value alone cannot tell content from error.
        /// </summary>
        public static string GetAllTextFromFile(string fullFileName)
        {
            StreamReader fStream = null;
            try
            {
                fStream = new StreamReader(fullFileName);
                string ret = fStream.ReadToEnd();
                fStream.Close();
                return ret;
            }
            catch(Exception exp)
            {
                if (fStream != null)
                {
                    fStream.Close();
                }
                return exp.Message;
            }
        }


        /// <summary>   Gets all lines from file. </summary>
        ///
        /// <param name="fullFileName"> Filename of the full file.
        ///                             </param>
        ///
        /// <returns>   all lines from file. </returns>
        public static List<string> GetAllLinesFromFile(string fullFileName)
        {
            // Opened outside the try, so a missing or unreadable file throws straight to the
            // caller.
            StreamReader sr = File.OpenText(fullFileName);
            List<string> lines = new List<string>();
            try
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                sr.Close();
                return lines;
            }
            catch (Exception exception)
            {
                if (sr != null)
                {
                    sr.Close();
                }

                throw exception;
            }
        }

        /// <summary>
        /// Only lines with exactly one '=' are kept, so "a=b=c" is dropped. Spaces are stripped
        /// from keys, so "log level = 3" gives "loglevel" → "3". Section headers are ignored, the
        /// first occurrence of a key wins, and keys are case-sensitive.
        /// </summary>
        public static Dictionary<string, string> ReadIniFileIntoDic(string iniFile)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            StreamReader sr = File.OpenText(iniFile);
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                string[] temp = line.Split('=');
                if (temp.Length == 2)
                {
                    string tempKey = temp[0].Trim().Replace(" ", "");
                    string tempValue = temp[1].Trim();
                    string tempString;
                    if (!d.TryGetValue(tempKey, out tempString))
                    {
                        d.Add(tempKey, tempValue);
                    }
                }
            }

            sr.Close();
            return d;
        }


        /// <summary>
        /// Returns the text inside the first {...} on the first line containing varName, e.g.
        /// "!define Port {8080}" gives "8080". Later lines are never checked, and the result is
        /// empty if that line has no braces.
        /// </summary>
        public static string ReadFitNesseVariable(string fileName, string varName)
        {
            string[] lines = File.ReadAllLines(fileName);
            MatchCollection matches = null;
            string pattern = @"(?<=\{)[^}]*(?=\})";
            foreach (string line in lines)
            {
                if (line.Contains(varName))
                {
                    matches = Regex.Matches(line, pattern);
                    break;
                }
            }

            if (matches == null || matches.Count == 0)
            {
                return string.Empty;
            }

            return matches[0].Value;
        }


        /// <summary>   Number of occurances. </summary>
        ///
        /// <param name="searchString">         The string we are counting.  </param>
        ///
        /// <returns>   The instances. </returns>
        public static int NumberOfInstances(string textToSearch, string searchString)
        {
            // An empty search string would always be found by IndexOf and never advance, so it
            // returns 0 up front.
            int instances = 0;
            if (searchString == string.Empty)
            {
                return instances;
            }

            // Counts non-overlapping occurrences: "aaaa" searched for "aa" gives 2.
            // IndexOf(string) here compares using the current culture.
            for (string stringToSearch = textToSearch; stringToSearch.IndexOf(searchString) != -1; )
            {
                instances++;
                stringToSearch = stringToSearch.Substring(stringToSearch.IndexOf(searchString) + searchString.Length);
            }

            return instances;
        }

        /// <summary>   List contains string ignoring case. </summary>
        ///
        /// <param name="stringToFind">                 The string to find.  </param>
        ///
        /// <returns>   True if any value in the list contains the string to find, ignoring case. </returns>
        public static bool ListContainsStringIgnoringCase(List<string> listOfStrings, string stringToFind)
        {
            // This is a substring test, not equality: "Reporting" matches "port".
            if (string.IsNullOrEmpty(stringToFind))
            {
                return false;
            }

            stringToFind = stringToFind.ToLower();
            foreach (string listvalue in listOfStrings)
            {
                if (listvalue.ToLower().Contains(stringToFind))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>   Clean name and remove trailing null characters in string. </summary>
        ///
        /// <param name="sName2Clean">  The string to clean. </param>
        public static string CleanNameAndRemoveTrailingNullChars(string sName2Clean)
        {
            if (string.IsNullOrEmpty(sName2Clean))
            {
                return string.Empty;
            }

            return RemoveNullChar(sName2Clean, false);
        }

        /// <summary>   Removes the null character. </summary>
        ///
        /// <param name="sName2Clean">  The string to clean. </param>
        ///
        /// <returns>   A string. </returns>
        private static string RemoveNullChar(string sName2Clean, bool logInfo)
        {
            string ret = "";
            if (string.IsNullOrEmpty(sName2Clean))
            {
                return string.Empty;
            }

            // Everything from the first null character on is dropped: "abc\0def" becomes "abc".
            int ind = sName2Clean.IndexOf("\0");
            if (ind != -1)
            {
                ret = sName2Clean.Remove(ind);
            }
            else
            {
                ret = sName2Clean;
            }

            return ret;
        }

        /// <summary>   Skip for feature check. </summary>
        ///
        /// <param name="componentFeature">     The component feature. </param>
        /// <param name="featuresToInstall">    The features to install. </param>
        /// <param name="valueDelimiter">               The value delimiter. </param>
        ///
        /// <returns>   True if it succeeds, false if it fails. </returns>
        public static bool SkipForFeatureCheck(string componentFeature, string featuresToInstall, string valueDelimiter)
        {
            // Returns false (do not skip) as soon as any listed feature is a case-insensitive
            // substring of componentFeature. A null or empty featuresToInstall always skips.
            bool skipForFeature = true;
            if (!string.IsNullOrEmpty(featuresToInstall))
            {
                // Each character of valueDelimiter is a separate separator, so ",;" splits on
                // either one.
                string[] arrayOfFeatures = featuresToInstall.Split(valueDelimiter.ToCharArray());
                foreach (string feature in arrayOfFeatures)
                {
                    if (!string.IsNullOrEmpty(feature))
                    {
                        if (componentFeature.Trim().ToLower().Contains(feature.Trim().ToLower()))
                        {
                            skipForFeature = false;
                            break;
                        }
                    }
                }
            }

            return skipForFeature;
        }

       
    }


}
