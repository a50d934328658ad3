/*
 * Carries a notification: its type, an error code, a title and a message text. Write packs the
 * type as one byte, then the code's member name, the title and the text, each as NUL-terminated
 * UTF-16, and returns the result as Base64. Read splits decoded bytes the same way. DataLength
 * gives the byte count of that packed form.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace DordetiaCommon
{
	/** 
	 * <summary>通知要求メッセージの本体部クラスです。<para/>
	 * 通知要求に対してサーバ側で使用するメッセージの本体部です。</summary>
	 **/
	public class NotifyRequestMessage : DordetiaMessageRequestBodyBase
	{
		// エラーコード
		private ErrorCode code;

		// エラー区分
		private NotifyType notify;

		// タイトル
		private string title;

		// 通知メッセージ
		private string text;

		/// <summary>エラーコードを返却／指定します。</summary>
		public ErrorCode Code
		{
			get { return this.code; }
			set { this.code = value; }
		}

		/// <summary>エラー区分を返却／指定します。</summary>
		public NotifyType Notify
		{
			get { return this.notify; }
			set { this.notify = value; }
		}

		/// <summary>タイトルを返却／指定します。</summary>
		public string Title
		{
			get { return this.title; }
			set { this.title = value; }
		}

		/// <summary>通知メッセージを返却／指定します。</summary>
		public string Text
		{
			get { return this.text; }
			set { this.text = value; }
		}

		/** データ件数 */
		/// <summary>本体部に含まれるデータの件数を返却します。</summary>
		public override int DataNum
		{
			get
			{
				// Fixed at 3, whatever the field values are.
				return 3;
			}
		}

		/** データ長 */
		/// <summary>本体部データの長さを返却します。</summary>
		public override int DataLength
		{
			get
			{
				// One byte for the type, then UTF-16 plus a NUL for each string. Code None, title
				// "T" and an empty text give 1 + 10 + 4 + 2 = 17.
				int len = 0;
				// エラー区分のサイズ
				len += (int)1;
				// エラーコードのサイズ
				len += Encoding.Unicode.GetByteCount(this.code.ToString()) + ProtocolConst.DELIMITER_LEN;
				// タイトルのサイズ
				len += Encoding.Unicode.GetByteCount(this.title) + ProtocolConst.DELIMITER_LEN;
				// 通知メッセージのサイズ
				len += Encoding.Unicode.GetByteCount(this.text) + ProtocolConst.DELIMITER_LEN;

				return len;
			}
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		public NotifyRequestMessage()
		{
			this.code = ErrorCode.None;
			this.notify = NotifyType.None;
			this.title = string.Empty;
			this.text = string.Empty;
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <param name="header">メッセージヘッダ部オブジェクト</param>
		/// <param name="notify">エラー区分</param>
		/// <param name="code">エラーコード</param>
		/// <param name="title">タイトル</param>
		/// <param name="text">通知メッセージ</param>
		/// <returns>なし</returns>
		public NotifyRequestMessage(DordetiaMessageHeaderBase header, NotifyType notify, ErrorCode code, string title, string text)
			: base(header)
		{
			this.notify = notify;
			this.code = code;
			this.title = title;
			this.text = text;
		}

		/** 本体部データ出力メソッド */
		/// <summary>クラスの内容をBase64文字列の本体部データに変換します。</summary>
		/// <returns>本体部のデータ文字列</returns>
		public override string Write()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				byte[] bytes = null;
				// エラー区分を連結 (先頭1バイトのみ)
				bytes = BitConverter.GetBytes((Int32)this.notify);
				// Only the first byte from BitConverter is sent, which is the low byte on a
				// little-endian machine. NotifyType values 0 to 3 fit in it.
				ms.Write(bytes, 0, 1);
				// エラーコードを連結
				bytes = this.EncodePathParameter(this.code.ToString());
				// The code travels as its member name, such as AccessDenied, so both sides need
				// the same ErrorCode names.
				ms.Write(bytes, 0, bytes.Length);
				// タイトルを連結
				bytes = this.EncodePathParameter(this.title);
				ms.Write(bytes, 0, bytes.Length);
				// 通知メッセージを連結
				bytes = this.EncodePathParameter(this.text);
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
			if (this.header.DataLength > 0)
			{
				// エラー区分
				this.notify = (NotifyType)Enum.ToObject(typeof(NotifyType), buf[0]);

				// パラメータ列 buf
				byte[] tempBytes = new byte[buf.Length - 1];
				// Skips the type byte; the rest is whole UTF-16 code units.
				Array.Copy(buf, 1, tempBytes, 0, tempBytes.Length);
				string wkStr = Encoding.Unicode.GetString(tempBytes);
				// Nothing is trimmed, so the final terminator leaves an empty last entry, and a
				// NUL inside the title or text would shift the fields after it. Enum.Parse below
				// throws ArgumentException for a name that ErrorCode lacks.
				string[] strList = wkStr.Split((char)'\0');

				// エラーコード
				this.code = (ErrorCode)Enum.Parse(typeof(ErrorCode), strList[0]);
				// タイトル
				this.title = strList[1];
				// 通知メッセージ
				this.text = strList[2];
			}
			return;
		}
	}
}
