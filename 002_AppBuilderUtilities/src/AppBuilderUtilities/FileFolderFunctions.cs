/*
 * Deletes single files and copies the files directly inside one folder into another, creating the
 * target folder when it is absent and overwriting copies already there; subfolders are not copied.
 */
namespace AppBuilder
{
    using System;
    using System.IO;

    public class FileFolderFunctions
    {
        public static void DeleteFileIfExists(string fileFullName)
        {
            if (File.Exists(fileFullName))
            {
                File.Delete(fileFullName);
            }
        }

        public static void CopyDirectory(string sourceDirFullName, string destDirFullName)
        {
            if (!Directory.Exists(destDirFullName))
            {
                Directory.CreateDirectory(destDirFullName);
            }

            DirectoryInfo dir = new DirectoryInfo(sourceDirFullName);
            foreach (FileInfo aFile in dir.GetFiles())
            {
                string tempPath = Path.Combine(destDirFullName, aFile.Name);
                if (File.Exists(tempPath))
                {
                    // Resetting the attributes clears a read-only flag on the existing target,
                    // which would otherwise make the overwriting CopyTo fail.
                    File.SetAttributes(tempPath, FileAttributes.Normal);
                }

                aFile.CopyTo(tempPath, true);
            }
        }

    }
}
