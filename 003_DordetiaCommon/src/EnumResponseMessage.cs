using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;

namespace DordetiaCommon
{
	/** 
	 * <summary>ファイル・フォルダ一覧応答メッセージの本体部クラスです。<para/>
	 * ファイル・フォルダ一覧応答時にクライアント側で使用するメッセージの本体部です。</summary>
	 **/
	public class EnumResponseMessage : DordetiaMessageResponseBodyBase
	{
		// ファイル・フォルダ一覧応答パラメータの一覧
		private List<EnumResponseParameter> parameters;

		/// <summary>ファイル・フォルダ一覧応答パラメータの一覧を返却／指定します。</summary>
		public List<EnumResponseParameter> Parameters
		{
			get { return this.parameters; }
			set { this.parameters = value; }
		}

		/** データ件数 */
		/// <summary>本体部に含まれるデータの件数を返却します。</summary>
		public override int DataNum
		{
			get
			{
				// One item per enumerated object.
				return this.parameters.Count;
			}
		}

		/** データ長 */
		/// <summary>本体部データの長さを返却します。</summary>
		public override int DataLength
		{
			get
			{
				int len = 0;
				foreach (EnumResponseParameter param in this.parameters)
				{
					// 属性 + ファイルサイズ + 最終更新日時 の 3 行 (Write と同じ UTF-8 テキスト)
					len += Encoding.UTF8.GetByteCount(((int)param.Attribute).ToString() + param.FileSize.ToString() + param.LastModified.ToString()) + 3 * Environment.NewLine.Length;
					// オブジェクトのパス名
					len += Encoding.UTF8.GetByteCount(param.Path) + Environment.NewLine.Length;
				}
				return len;
			}
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		public EnumResponseMessage()
		{
			this.parameters = new List<EnumResponseParameter>();
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <param name="header">メッセージヘッダ部オブジェクト</param>
		/// <param name="parameters">ファイル・フォルダ一覧応答パラメータの一覧</param>
		/// <returns>なし</returns>
		public EnumResponseMessage(DordetiaMessageHeaderBase header, List<EnumResponseParameter> parameters) : base(header)
		{
			this.parameters = parameters;
			return;
		}

		/** 本体部データ出力メソッド */
		/// <summary>クラスの内容を本体部データに変換します。保存先は共有メモリです。</summary>
		/// <param name="guid">共有メモリの名前</param>
		/// <returns>なし</returns>
		public override void Write(System.Guid guid)
		{
			// The mapping is named by the GUID string with a 1000-byte capacity. The reader
			// disposes it later through DisposeMemory.
			using (MemoryMappedViewStream stm = MemoryMappedFile.CreateOrOpen(guid.ToString(), 1000).CreateViewStream())
			// メモリマップ上のファイルへの書込みストリーム
			using (StreamWriter sw = new StreamWriter(stm))
			{
				foreach (EnumResponseParameter param in this.parameters)
				{
					// The attribute is written as an integer, so combined flags such as
					// Lock|Downloaded appear as 66.
					sw.WriteLine((int)param.Attribute);
					sw.WriteLine(param.FileSize);
					sw.WriteLine(param.LastModified);
					sw.WriteLine(param.Path);
				}
			}

			return;
		}

		/** 本体部データ入力メソッド */
		/// <summary>本体部データからクラスに内容をセットします。</summary>
		/// <param name="buf">データを格納したバッファ</param>
		/// <returns>なし</returns>
		public override void Read(byte[] buf)
		{
			if (this.header.DataLength > 0)
			{
				// Entries are parsed back to back. Each is the four UTF-8 lines that Write puts out.
				string[] lines = DecodeLines(buf);
				int ptr = 0;
				do
				{

					AttributeType attr = (AttributeType)int.Parse(lines[ptr]);
					long size = long.Parse(lines[ptr + 1]);
					DateTime lastModified = DateTime.Parse(lines[ptr + 2]);
					string path = lines[ptr + 3];

					EnumResponseParameter param = new EnumResponseParameter();
					param.Attribute = attr;
					param.FileSize = size;
					param.LastModified = lastModified;
					param.Path = path;
					// This appends to the existing list. Call Read on a fresh instance.
					this.parameters.Add(param);

					// Advance by the four lines. The last newline leaves one empty line after the
					// entries.
					ptr += 4;
				} while (ptr < lines.Length - 1);
			}
			return;
		}
	}
}
