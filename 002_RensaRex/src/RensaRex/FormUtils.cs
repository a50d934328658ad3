using System;
using System.Runtime.InteropServices;

namespace RensaRex
{
    /// <summary>
    /// 画面(エクスプローラー)への通知
    /// </summary>
    public static class FormUtils
    {
        /// <summary>
        /// SHChangeNotify の uFlags (項目の形式)
        /// </summary>
        public enum SHCNF_TYPE : uint
        {
            SHCNF_IDLIST = 0x0000,
            SHCNF_PATHW = 0x0005,
            SHCNF_FLUSHNOWAIT = 0x2000
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, string dwItem1, IntPtr dwItem2);

        /// <summary>
        /// フォルダの表示を更新させます。
        /// </summary>
        public static void SHChangeNotify(string path)
        {
            SHChangeNotify((uint)LowLevelFileAPI.HChangeNotifyEventID.SHCNE_UPDATEDIR, path);
        }

        /// <summary>
        /// パスの変更をエクスプローラーに通知します。
        /// </summary>
        public static void SHChangeNotify(uint eventId, string path)
        {
            try
            {
                SHChangeNotify(eventId, (uint)(SHCNF_TYPE.SHCNF_PATHW | SHCNF_TYPE.SHCNF_FLUSHNOWAIT), path, IntPtr.Zero);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // shell32 のない環境(Mono)には通知先のエクスプローラーもない
            }
        }
    }
}
