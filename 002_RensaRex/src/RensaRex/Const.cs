namespace RensaRex
{
    /// <summary>
    /// 定数
    /// </summary>
    public static class Const
    {
        /// <summary>パスの区切り文字</summary>
        public const char BACK_SLASH = '\\';

        /// <summary>キーの区切り文字</summary>
        public const char FORWARD_SLASH = '/';
    }
}
