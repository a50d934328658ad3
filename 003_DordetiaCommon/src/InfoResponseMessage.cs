/*
 * Carries info results for a set of paths. Write puts them into a named shared-memory map as UTF-8
 * text, four lines per parameter. Read turns the decoded lines back into parameters.
 * prepareParameterBuffer separately builds the binary record for one parameter through the base
 * encoder.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;

namespace DordetiaCommon
{
	/** 
	 * <summary>情報応答メッセージの本体部クラスです。<para/>
	 * 情報応答時にクライアント側で使用するメッセージの本体部です。</summary>
	 **/
	public class InfoResponseMessage : DordetiaMessageResponseBodyBase
	{
		// 情報応答パラメータの一覧
		private List<InfoResponseParameter> parameters;

		/// <summary>情報応答パラメータの一覧を返却／指定します。</summary>
		public List<InfoResponseParameter> Parameters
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
				// The three value lines use the same ToString text that Write produces.
				// NewLine.Length counts characters, which equal bytes for a CR LF newline. With
				// that two-character newline, attribute 2 and size 10 take 1 + 2 + 4 = 7 bytes.
				foreach (InfoResponseParameter param in this.parameters)
				{
					// オブジェクト属性 + ファイルサイズ + 更新年月日 の 3 行 (Write と同じ UTF-8 テキスト)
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
		public InfoResponseMessage()
		{
			this.parameters = new List<InfoResponseParameter>();
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <param name="header">メッセージヘッダ部オブジェクト</param>
		/// <param name="parameters">情報応答パラメータの一覧</param>
		/// <returns>なし</returns>
		public InfoResponseMessage(DordetiaMessageHeaderBase header, List<InfoResponseParameter> parameters)
			: base(header)
		{
			this.parameters = parameters;
		}

		/** 本体部データ出力メソッド */
		/// <summary>クラスの内容を本体部データに変換します。保存先は共有メモリです。</summary>
		/// <param name="guid">共有メモリの名前</param>
		/// <returns>なし</returns>
		public override void Write(System.Guid guid)
		{
			// The map is named by the GUID text and is created with 1000 bytes if absent. If a map
			// of that name exists, it is opened instead.
			using (MemoryMappedViewStream stm = MemoryMappedFile.CreateOrOpen(guid.ToString(), 1000).CreateViewStream())
			using (StreamWriter sw = new StreamWriter(stm))
			{
				foreach (InfoResponseParameter param in this.parameters)
				{
					sw.WriteLine((int)param.Attribute);
					sw.WriteLine(param.FileSize);
					// The DateTime is written in the current culture's format and read back with
					// DateTime.Parse, so both sides need the same culture.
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
				// Read needs a non-null header with a positive DataLength. Parameters are appended
				// to the existing list rather than replacing it.
				string[] lines = DecodeLines(buf);
				int ptr = 0;
				// The loop runs at least once and needs 4n + 1 lines. For two entries there are 9
				// lines, and ptr goes 0, 4, 8, stopping when 8 is not below 8.
				do
				{
					AttributeType attr = (AttributeType)int.Parse(lines[ptr]);
					long size = long.Parse(lines[ptr + 1]);
					DateTime lastModified = DateTime.Parse(lines[ptr + 2]);
					string path = lines[ptr + 3];

					InfoResponseParameter param = new InfoResponseParameter();
					param.Attribute = attr;
					param.FileSize = size;
					param.LastModified = lastModified;
					param.Path = path;
					this.parameters.Add(param);

					// The next entry starts four lines on, as Write puts them out. The last newline
					// leaves one empty line after the entries.
					ptr += 4;
				} while (ptr < lines.Length - 1);
			}
			return;
		}

		/// <summary>情報応答パラメータデータを変換してバッファに格納します。</summary>
		/// <param name="p">設定する情報応答パラメータオブジェクト</param>
		/// <returns>なし</returns>
		public void prepareParameterBuffer(InfoResponseParameter p)
		{
			//メモリ確保
			p.responseBytes = this.EncodePathParameter(p.Attribute, p.FileSize, p.LastModified, p.Path);
		}
	}
}
