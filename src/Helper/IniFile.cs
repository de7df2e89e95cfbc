/*
 * Reads and writes values in a Windows INI file through the kernel32 private-profile functions,
 * using the file path given at construction.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Helper
{
    public class IniFile
    {
        public string Path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string defVal, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string defVal, byte[] retVal, int size, string filePath);

        // 构造方法
        public IniFile(string path)
        {
            Path = path;
        }
        //无return值，向INI写入值
        public void IniWriteValue(string section, string key, string iValue)
        {
            WritePrivateProfileString(section, key, iValue, Path);
        }
        //从INI文件读取值，有return
        public string IniReadValue(string section, string key)
        {
            // Values are read into a 255-character buffer, so longer values come back cut short,
            // and a missing section or key yields the empty default.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", temp, 255, Path);
            return temp.ToString();
        }
        //读字节
        public byte[] IniReadValues(string section, string key)
        {
            // Returns the whole 255-byte buffer, not just the value; the bytes after the value
            // stay zero.
            byte[] temp = new byte[255];
            GetPrivateProfileString(section, key, "", temp, 255, Path);
            return temp;


        }

    }
}
