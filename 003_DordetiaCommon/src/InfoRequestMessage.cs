/*
 * Carries the paths whose details are requested. Write packs each path as NUL-terminated UTF-16,
 * back to back, and returns the result as Base64. Read rebuilds the list from decoded bytes by
 * splitting at the NULs. The format is the same as the enumeration request's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DordetiaCommon
{
	/** 
	 * <summary>情報要求メッセージの本体部クラスです。<para/>
	 * 情報要求に対してサーバ側で使用するメッセージの本体部です。</summary>
	 **/
	public class InfoRequestMessage : DordetiaMessageRequestBodyBase
	{

		// オブジェクトのパス名の一覧
		private List<string> pathList;

		/// <summary>オブジェクトのパス名の一覧を返却／指定します。</summary>
		public List<string> PathList
		{
			get { return this.pathList; }
			set { this.pathList = value; }
		}

		/** データ件数 */
		/// <summary>本体部に含まれるデータの件数を返却します。</summary>
		public override int DataNum
		{
			get
			{
				return this.pathList.Count;
			}
		}

		/** データ長 */
		/// <summary>本体部データの長さを返却します。</summary>
		public override int DataLength
		{
			get
			{
				int len = 0;
				foreach (string path in this.pathList)
				{
					// Adds the UTF-16 byte count plus two for the NUL, so a path of 5 characters
					// adds 12 bytes.
					len += Encoding.Unicode.GetByteCount(path) + ProtocolConst.DELIMITER_LEN;
				}
				return len;
			}
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		public InfoRequestMessage()
		{
			this.pathList = new List<string>();
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <param name="header">メッセージヘッダ部オブジェクト</param>
		/// <param name="pathList">オブジェクトのパス名の一覧</param>
		/// <returns>なし</returns>
		public InfoRequestMessage(DordetiaMessageHeaderBase header, List<string> pathList) : base(header)
		{
			// The list is stored by reference, not copied. A null list makes the count properties
			// throw.
			this.pathList = pathList;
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
				foreach (string path in this.pathList)
				{
					bytes = this.EncodePathParameter(path);
					ms.Write(bytes, 0, bytes.Length);
				}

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
			// Nothing is parsed when the header reports zero length. Read needs a non-null header.
			if (this.header.DataLength > 0)
			{
				// パラメータ列 buf
				string wkStr = Encoding.Unicode.GetString(buf);
				// Trimming first keeps Split from producing an empty entry after the last
				// terminator, at the cost of any empty trailing paths.
				string[] paths = wkStr.TrimEnd('\0').Split((char)'\0');

				// パスを追加
				this.pathList.Clear();
				// Because Clear runs just before, this replaces the current list rather than
				// extending it.
				this.pathList.AddRange(paths);
			}
			return;
		}
	}
}
