/*
 * Reads one key from an INI file through the Windows GetPrivateProfileString call. When kernel32
 * or the entry point cannot be found, it does the same lookup itself by parsing the file as
 * Shift_JIS text.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace DordetiaMetaClear.Common
{
    /// <summary>
    /// WindowsAPIのラップクラス
    /// </summary>
    public static class WinApi
    {
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileStringW(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            System.Text.StringBuilder lpReturnedString,
            uint nSize,
            string lpFileName);

        /// <summary>
        /// kernel32 の GetPrivateProfileString を呼ぶ。kernel32 が無い環境 (Mono) では ini ファイルを読んで同じ値を返す
        /// </summary>
        public static uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName)
        {
            try
            {
                return GetPrivateProfileStringW(lpAppName, lpKeyName, lpDefault, lpReturnedString, nSize, lpFileName);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // The value starts as lpDefault and is kept when the file, section or key is not
                // found; a missing file is read as empty.
                string value = lpDefault;
                string section = null;
                foreach (string line in File.Exists(lpFileName) ? File.ReadAllLines(lpFileName, Encoding.GetEncoding("Shift_JIS")) : new string[0])
                {
                    string text = line.Trim();
                    int pos = text.IndexOf('=');
                    // A trimmed line in square brackets starts a section, and key lines match only
                    // while that section equals lpAppName, ignoring case.
                    if (text.StartsWith("[") && text.EndsWith("]"))
                    {
                        section = text.Substring(1, text.Length - 2).Trim();
                    }
                    else if (pos > 0 && string.Equals(section, lpAppName, StringComparison.OrdinalIgnoreCase) && string.Equals(text.Substring(0, pos).Trim(), lpKeyName, StringComparison.OrdinalIgnoreCase))
                    {
                        // The first matching key wins. Text after the first = is trimmed, so the
                        // line "Path = C:\a=b" yields "C:\a=b".
                        value = text.Substring(pos + 1).Trim();
                        break;
                    }
                }
                // At most nSize - 1 characters are returned, as the API does: with nSize 5,
                // "abcdef" becomes "abcd" and the method returns 4.
                if (value.Length >= nSize)
                {
                    value = value.Substring(0, (int)nSize - 1);
                }
                lpReturnedString.Clear().Append(value);
                return (uint)value.Length;
            }
        }
    }
}
