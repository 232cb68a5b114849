/*
 * Reads and writes key values in one INI file through the Win32 profile-string calls in kernel32.
 * The file path is fixed when the object is built and is passed on every call.
 */
namespace AppBuilder
{
    using System.Text;
    using System.Runtime.InteropServices;
    public class INIFileReadWrite
    {
        public string Path { get; private set; }

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public INIFileReadWrite(string INIPath)
        {
            Path = INIPath;
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, Path);
        }

        public string IniReadValue(string Section, string Key)
        {
            // The 255-character buffer caps what is returned, so longer values are cut off. A
            // missing file, section or key yields the empty default.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, Path);
            return temp.ToString();
        }
    }
}
