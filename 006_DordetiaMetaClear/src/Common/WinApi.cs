using System.Text;
using System.Runtime.InteropServices;

namespace DordetiaMetaClear.Common
{
    /// <summary>
    /// WindowsAPIのラップクラス
    /// </summary>
    public static class WinApi
    {
        /// <summary>
        /// Unicode entry point: nSize counts characters, and the return value is the number of
        /// characters copied, excluding the terminating null.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode)]
        public static extern uint GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            System.Text.StringBuilder lpReturnedString,
            uint nSize,
            string lpFileName);
    }
}
