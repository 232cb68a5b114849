/*
 * Loads the settings file named in args[0], asks PreCompilesMgr for the source and destination
 * paths of the requested features, prints its messages, then copies each file.
 */
namespace AppBuilder
{
    using System;
    using System.IO;

    /// <summary>   Does the installer's part: AppBuilderExample.exe settingsFile features delimiter. </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Needs at least three arguments; fewer throws IndexOutOfRangeException.
            string features = args[1];
            string delimiter = args[2];
            string messages = string.Empty;
            PreCompilesMgr preCompilesMgr = new PreCompilesMgr();

            Console.WriteLine(preCompilesMgr.LoadXmlLists(args[0], "", true));
            string[] sourceDestPairs = preCompilesMgr.PopulateLocalSourceFolderAndReturnSourceDestPairs_AllComponents(features, false, false, ref messages, ref delimiter);
            // The messages come back joined by the delimiter and are printed one per line.
            Console.WriteLine(messages.Replace(delimiter, Environment.NewLine));

            // The array alternates source and destination, so a trailing unpaired entry is
            // skipped: with length 5, only indexes 0–3 are copied.
            for (int i = 0; i + 1 < sourceDestPairs.Length; i += 2)
            {
                // File.Copy does not create folders, so the destination folder is created first.
                Directory.CreateDirectory(Path.GetDirectoryName(sourceDestPairs[i + 1]));
                File.Copy(sourceDestPairs[i], sourceDestPairs[i + 1], true);
                Console.WriteLine("copied '{0}' to '{1}'", sourceDestPairs[i], sourceDestPairs[i + 1]);
            }
        }
    }
}
