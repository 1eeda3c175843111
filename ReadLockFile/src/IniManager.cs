/*
 * Wraps the Win32 private-profile functions for one INI file whose path is set in the constructor
 * and passed to every call. Failures never reach the caller: writes are silent, single-value reads
 * return an empty string and section reads return null. The API's null-separated lists are split
 * into string arrays.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ReadLockFile
{
    public class IniManager
    {
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        // variables!
        public string path;


        [DllImport("kernel32.dll")]
        private static extern uint GetPrivateProfileSection(string lpAppName, IntPtr lpReturnedString, uint nSize,
            string lpFileName);

        [DllImport("kernel32.dll")]
        private static extern uint GetPrivateProfileSectionNames(IntPtr lpszReturnBuffer, uint nSize,
            string lpFileName);
        // class constructor
        public IniManager(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// The API's return value is ignored, so a failed write goes unnoticed.
        /// </summary>
        public void IniWriteValue(string Section, string Key, string Value)
        {
            try
            {
                // call the family writeprivateprofilestring to write the INI
                WritePrivateProfileString(Section, Key, Value, this.path);
            }
            catch
            {

            }
        }

        public string IniReadValue(string Section, string Key)
        {
            try
            {
                // The API truncates values longer than the 255-character buffer, and a missing key
                // yields the default "".
                StringBuilder temp = new StringBuilder(255);
                GetPrivateProfileString(Section, Key, "", temp, 255, this.path);
                return temp.ToString();
            }
            catch
            {
                return "";
            }
        }

        public string[] SectionNames()
        {
            try
            {
                // The API fills the buffer with null-separated names plus a final extra null. For
                // sections A and B it writes "A\0B\0\0" and returns 4, which gives "A\0B\0", then
                // "A\0B", then ["A","B"].
                var returnSize = 32767u;
                IntPtr ptr = Marshal.AllocCoTaskMem((int)returnSize);
                var tmpSecLength = GetPrivateProfileSectionNames(ptr, returnSize, this.path);
                // No sections or no file gives null, not an empty array.
                if (tmpSecLength == 0)
                {
                    Marshal.FreeCoTaskMem(ptr);
                    return null;
                }
                var tmpString = Marshal.PtrToStringAnsi(ptr, (int)tmpSecLength);
                Marshal.FreeCoTaskMem(ptr);
                tmpString = tmpString.Substring(0, (tmpString.Length - 1));
                return tmpString.Split('\0');
            }
            catch
            {
                return null;
            }
        }

        public string[] ReadSection(string section)
        {
            StringBuilder sbuilder = new StringBuilder();
            // Fixed 2048-byte buffer. Each ANSI byte is cast straight to a char.
            IntPtr tBuffer = Marshal.AllocCoTaskMem(2048);
            try
            {
                uint size = GetPrivateProfileSection(section, tBuffer, 2048, this.path);
                // The loop stops before the last counted byte. "k=1\0j=2\0\0" returns 8 and reads
                // 7 bytes, which gives ["k=1","j=2"]. A size of 0 gives [""].
                for (int i = 0; i < (long)size - 1; i++)
                {
                    sbuilder.Append((char)Marshal.ReadByte(new IntPtr((long)tBuffer + i)));
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                // The buffer is freed even when the catch returns null.
                Marshal.FreeCoTaskMem(tBuffer);
            }
            return sbuilder.ToString().Split('\0');
        }
    }
}
