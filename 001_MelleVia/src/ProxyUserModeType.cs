namespace MelleVia
{
	/// <summary>
	///     プロキシ認証オプション利用タイプ種別クラス
	/// </summary>
	/// <!--ja
	/// プロキシ認証オプション利用タイプ種別列挙型
	/// ja-->
	public enum ProxyUserModeType
	{
		/// <summary>
		/// LAN直結時タイプのプロキシ認証オプションを利用
		/// </summary>
		USELAN = 1,
		/// <summary>
		/// プロキシ経由時タイプのプロキシ認証オプションを利用
		/// </summary>
		USEPROXY = 2,
	}
}
