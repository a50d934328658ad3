/*
 * Carries a list of directory paths for an enumeration request. Write concatenates each path as
 * NUL-terminated UTF-16 and returns the result as Base64. Read splits the decoded bytes back into
 * the list at the NULs. DataNum and DataLength describe exactly what Write emits before Base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DordetiaCommon
{
	/** 
	 * <summary>ファイル・フォルダ一覧要求メッセージの本体部クラスです。<para/>
	 * ファイル・フォルダ一覧要求に対してサーバ側で使用するメッセージの本体部です。</summary>
	 **/
	public class EnumRequestMessage : DordetiaMessageRequestBodyBase
	{
		// オブジェクトのパス名の一覧
		private List<string> directories;

		/// <summary>オブジェクトのパス名の一覧を返却／指定します。</summary>
		public List<string> Directories
		{
			get { return this.directories; }
			set { this.directories = value; }
		}

		/** データ件数 */
		/// <summary>本体部に含まれるデータの件数を返却します。</summary>
		public override int DataNum
		{
			get
			{
				return this.directories.Count;
			}
		}

		/** データ長 */
		/// <summary>本体部データの長さを返却します。</summary>
		public override int DataLength
		{
			get
			{
				int len = 0;
				foreach (string path in this.directories)
				{
					// Each path costs two bytes per UTF-16 unit plus the two-byte NUL, so ["a",
					// "bc"] gives 4 + 6 = 10 bytes.
					len += Encoding.Unicode.GetByteCount(path) + ProtocolConst.DELIMITER_LEN;
				}
				return len;
			}
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		public EnumRequestMessage()
		{
			this.directories = new List<string>();
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <param name="header">メッセージヘッダ部オブジェクト</param>
		/// <param name="directories">オブジェクトのパス名の一覧</param>
		/// <returns>なし</returns>
		public EnumRequestMessage(DordetiaMessageHeaderBase header, List<string> directories) : base(header)
		{
			// The given list is kept by reference, so later changes to that list object show up
			// here. A null list makes DataNum and DataLength throw.
			this.directories = directories;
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
				// 各オブジェクトのパスを連結
				foreach (string path in this.directories)
				{
					bytes = this.EncodePathParameter(path);
					ms.Write(bytes, 0, bytes.Length);
				}

				bytes = ms.ToArray();

				// An empty list yields an empty string.
				return Convert.ToBase64String(bytes);
			}
		}

		/** 本体部データ入力メソッド */
		/// <summary>Base64文字列の本体部データからクラスに内容をセットします。</summary>
		/// <param name="buf">Base64文字列から変換した本体部データ</param>
		/// <returns>なし</returns>
		public override void Read(byte[] buf)
		{
			if (this.header.DataLength > 0)
			{
				// パラメータ列 buf
				string wkStr = Encoding.Unicode.GetString(buf);
				// TrimEnd removes the final terminator so that Split does not add an empty last
				// entry. Any empty paths at the end of the list are lost along with it.
				string[] paths = wkStr.TrimEnd('\0').Split((char)'\0');

				// パスを追加
				this.directories.Clear();
				// The list is cleared first, so Read replaces the contents rather than extending
				// them.
				this.directories.AddRange(paths);
			}
			return;
		}
	}
}
