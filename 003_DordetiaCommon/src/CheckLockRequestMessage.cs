/*
 * Carries one path for a lock check. Write encodes it as NUL-terminated UTF-16 through the base
 * EncodePathParameter and returns Base64. Read takes bytes already decoded from Base64 and strips
 * the terminator. DataLength reports the byte count Write produces before Base64. Read looks at
 * header.DataLength, so a header object must be set before Read runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace DordetiaCommon
{
	/** 
	 * <summary>ファイルのロックチェック要求メッセージの本体部クラスです。<para/>
	 * ファイルのロックチェック要求に対してサーバ側で使用するメッセージの本体部です。</summary>
	 **/
	public class CheckLockRequestMessage : DordetiaMessageRequestBodyBase
	{
		// パス名
		private string path;

		/// <summary>パス名を返却／指定します。</summary>
		public string Path
		{
			get { return this.path; }
			set { this.path = value; }
		}

		/** データ件数 */
		/// <summary>本体部に含まれるデータの件数を返却します。</summary>
		public override int DataNum
		{
			get
			{
				return 1;
			}
		}

		/** データ長 */
		/// <summary>本体部データの長さを返却します。</summary>
		public override int DataLength
		{
			get
			{
				int len = 0;
				// Two bytes per UTF-16 code unit plus the two-byte NUL: "C:\a" gives 4 * 2 + 2 =
				// 10 bytes, which Write turns into 16 Base64 characters.
				len += Encoding.Unicode.GetByteCount(this.path) + ProtocolConst.DELIMITER_LEN;
				return len;
			}
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		public CheckLockRequestMessage()
		{
			// Header stays null here, and Read dereferences it, so assign Header before calling
			// Read.
			this.path = string.Empty;
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <param name="header">メッセージヘッダ部オブジェクト</param>
		/// <param name="path">パス名</param>
		/// <returns>なし</returns>
		public CheckLockRequestMessage(DordetiaMessageHeaderBase header, string path) : base(header)
		{
			this.path = path;
			return;
		}

		/** 本体部データ出力メソッド */
		/// <summary>クラスの内容をBase64文字列の本体部データに変換します。</summary>
		/// <returns>本体部のデータ文字列</returns>
		public override string Write()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				byte[] bytes = null;
				// パス名を連結　(* 文字コードはUnicode(UTF-16)に統一した。)
				bytes = this.EncodePathParameter(this.path);
				ms.Write(bytes, 0, bytes.Length);
				bytes = ms.ToArray();
				return Convert.ToBase64String(bytes);
			}
		}

		/** 本体部データ入力メソッド */
		/// <summary>Base64文字列の本体部データからクラスに内容をセットします。</summary>
		/// <param name="buf">Base64文字列から変換した本体部データ</param>
		/// <returns>なし</returns>
		public override void Read(byte[] buf)
		{
			// A header DataLength of 0 leaves the current path untouched.
			if (this.header.DataLength > 0)
			{
				// TrimEnd drops the terminator Write appended, along with any further trailing
				// NULs.
				this.path = Encoding.Unicode.GetString(buf).TrimEnd('\0');
			}
			return;
		}
	}
}
