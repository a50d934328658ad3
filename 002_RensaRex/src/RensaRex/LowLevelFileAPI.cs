namespace RensaRex
{
    /// <summary>
    /// Win32 のファイル通知の定数
    /// </summary>
    public static class LowLevelFileAPI
    {
        /// <summary>
        /// SHChangeNotify のイベントID
        /// </summary>
        public enum HChangeNotifyEventID : uint
        {
            SHCNE_UPDATEDIR = 0x00001000,
            SHCNE_UPDATEITEM = 0x00002000
        }
    }
}
