/*
 * Value holder for one info result: attribute, size, last-modified time and path, plus a byte
 * buffer. InfoResponseMessage writes the four values as text lines and parses them back. Its
 * prepareParameterBuffer fills responseBytes with the binary record form.
 */
using System;

namespace DordetiaCommon
{
	/** 
	 * <summary>情報応答メッセージのデータ部クラスです。<para/></summary>
	 **/
	public class InfoResponseParameter
	{

		// 属性区分
		private AttributeType attribute;

		// バイト数
		private long fileSize;

		// 最終更新日時
		private System.DateTime lastModified;

		// オブジェクトのパス名
		private string path;

		// 一時変数
		public byte[] responseBytes;

		/// <summary>属性区分を返却／指定します。</summary>
		public AttributeType Attribute
		{
			get { return this.attribute; }
			set { this.attribute = value; }
		}

		/// <summary>バイト数を返却／指定します。</summary>
		public long FileSize
		{
			get { return this.fileSize; }
			set { this.fileSize = value; }
		}

		/// <summary>最終更新日時を返却／指定します。</summary>
		public DateTime LastModified
		{
			get { return this.lastModified; }
			set { this.lastModified = value; }
		}

		/// <summary>オブジェクトのパス名を返却／指定します。</summary>
		public string Path
		{
			get { return this.path; }
			set { this.path = value; }
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		public InfoResponseParameter()
		{
			// Defaults are: no attributes, size 0, DateTime.MinValue and an empty path.
			// responseBytes stays null until prepareParameterBuffer runs, and the binary encoder's
			// ToFileTime rejects the MinValue time.
			this.attribute = AttributeType.None;
			this.fileSize = 0;
			this.lastModified = DateTime.MinValue;
			this.path = string.Empty;
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <param name="attribute">属性区分</param>
		/// <param name="fileSize">バイト数</param>
		/// <param name="lastModified">最終更新日時</param>
		/// <param name="path">オブジェクトのパス名</param>
		/// <returns>なし</returns>
		public InfoResponseParameter(AttributeType attribute, long fileSize, DateTime lastModified, string path)
		{
			// responseBytes is not touched here, so it stays null.
			this.attribute = attribute;
			this.fileSize = fileSize;
			this.lastModified = lastModified;
			this.path = path;
		}
	}
}
