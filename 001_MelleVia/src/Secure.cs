namespace MelleVia
{
    /// <summary>
    ///     通信暗号化要求レベル種別クラス
    /// </summary>
    /// <!--ja
    /// 通信暗号化要求レベル種別列挙型
    /// ja-->
    public enum Secure
    {
        /// 通信暗号化を利用する
        SecureRequire = 1,
        
        /// 通信暗号化を利用可
        SecureEnable = 2,
    }
}
