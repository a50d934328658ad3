/*
 * Base for request bodies, which serialize themselves to a Base64 string and parse themselves back
 * from decoded bytes. The paired header is kept in a protected field, and derived Read methods
 * consult it for DataLength.
 */
using System.Text;

namespace DordetiaCommon
{
	/**
	 * <summary>要求メッセージの本体部管理クラスの抽象クラスです。</summary>
	 * */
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

		/**コンストラクタ*/
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		public DordetiaMessageRequestBodyBase()
		{
			// Header stays null until it is set through the Header property, and derived Read
			// methods dereference it.
			this.header = null;
		}

		/**コンストラクタ*/
		/// <summary>コンストラクタ</summary>
		/// <param name="header">メッセージヘッダ部オブジェクト</param>
		/// <returns>なし</returns>
		public DordetiaMessageRequestBodyBase(DordetiaMessageHeaderBase header)
		{
			this.header = header;
		}

		/** 本体部データ出力メソッド */
		/// <summary>クラスの内容をBase64文字列の本体部データに変換します。</summary>
		/// <returns>本体部のデータ文字列</returns>
		public abstract string Write();

		/** 本体部データ入力メソッド */
		/// <summary>Base64文字列の本体部データからクラスに内容をセットします。</summary>
		/// <param name="buf">Base64文字列から変換した本体部データ</param>
		/// <returns>なし</returns>
		public abstract void Read(byte[] buf);

		/// <summary>パス名部分をリトルエンディアンのバイトバッファに変換します。</summary>
		/// <param name="path">パス名</param>
		/// <returns>リトルエンディアンのバイトバッファ</returns>
		protected virtual byte[] EncodePathParameter(string path)
		{
			// Appends one NUL and encodes the result as UTF-16 little-endian, two bytes per code
			// unit, so "ab" becomes 6 bytes ending in two zero bytes.
			return Encoding.Unicode.GetBytes(path + '\0');
		}
	}
}
