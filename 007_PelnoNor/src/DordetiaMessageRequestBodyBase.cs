using System.Text;

namespace PelnoNor
{
	/**
	 * <summary>送信側 (シェル拡張) の要求メッセージ本体部の抽象クラスです。<para/>
	 * 本体部を作るだけで、読み込み (Read) は RensaRex 側の DordetiaCommon が行います。</summary>
	 */
	public abstract class DordetiaMessageRequestBodyBase
	{
		/// <summary>メッセージのヘッダ部</summary>
		protected DordetiaMessageHeaderBase header;

		/// <summary>本体部に含まれるデータの件数を返却します。</summary>
		public abstract int DataNum { get; }

		/// <summary>本体部データの長さを返却します。</summary>
		public abstract int DataLength { get; }

		/// <summary>要求メッセージのヘッダ部情報を返却／指定します。</summary>
		public virtual DordetiaMessageHeaderBase Header
		{
			get { return this.header; }
			set { this.header = value; }
		}

		/// <summary>コンストラクタ</summary>
		public DordetiaMessageRequestBodyBase()
		{
			this.header = null;
		}

		/// <summary>コンストラクタ</summary>
		/// <param name="header">メッセージヘッダ部オブジェクト</param>
		public DordetiaMessageRequestBodyBase(DordetiaMessageHeaderBase header)
		{
			this.header = header;
		}

		/// <summary>ヘッダ部と本体部を連結し、Base64文字列のメッセージに変換します。</summary>
		/// <returns>メッセージの文字列</returns>
		public abstract string Write();

		/// <summary>パス名を UTF-16LE と終端の NUL のバイト列に変換します (DordetiaCommon の読み込み側と同じ形式)。</summary>
		/// <param name="path">パス名</param>
		/// <returns>バイト列</returns>
		protected virtual byte[] EncodePathParameter(string path)
		{
			return Encoding.Unicode.GetBytes(path + "\0");
		}
	}
}
