/*
 * Response header that adds a return code and its own 36-byte layout, without the shared-memory
 * name. Its Write returns raw bytes and hides the base Write. Calling Write through a
 * DordetiaMessageHeaderBase reference therefore still produces the base 48-byte Base64 form. Its
 * Read overrides the base and parses the 36-byte layout from Base64.
 */
using System;
using System.Text;

namespace DordetiaCommon
{
	/** 
	 * <summary>応答メッセージヘッダ部の管理クラスです。<para/>
	 * ヘッダ部の情報を格納します。</summary>
	 **/
	public class ResponseMessageHeader : DordetiaMessageHeaderBase
	{
		// 応答区分
		private ReturnCode returnCode;

		/// <summary>応答区分を返却／指定します。</summary>
		public ReturnCode ReturnCode
		{
			get { return this.returnCode; }
			set { this.returnCode = value; }
		}

		/** ヘッダ部のサイズ */
		/// <summary>ヘッダ部のサイズを返却します。</summary>
		/// <returns>ヘッダ部のサイズ</returns>
		public override int HeaderLength
		{
			get
			{
				// 4 * 4 + 16 + 4 = 36, the size that Write produces and Read requires.
				return ((4 * 4) + 16 + RETURNCODE_LEN);
			}
		}

		/// <summary>応答区分のサイズ</summary>
		public const int RETURNCODE_LEN = 4;

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		public ResponseMessageHeader()
			: base()
		{
			// Defaults to Success. The base constructor sets version 100 and empty GUIDs.
			this.returnCode = ReturnCode.Success;
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <param name="version">バージョン</param>
		/// <param name="returnCode">応答区分</param>
		/// <param name="processCode">処理区分</param>
		/// <param name="guid">GUID</param>
		/// <param name="dataNum">データ件数</param>
		/// <param name="DataLength">データ長</param>
		/// <returns>なし</returns>
		public ResponseMessageHeader(Int32 version, ReturnCode returnCode, ProcessCode processCode, Guid guid, Int32 dataNum, Int32 DataLength)
			: base(version, processCode, guid, dataNum, DataLength)
		{
			this.returnCode = returnCode;
		}

		/** ヘッダ部データ出力メソッド */
		/// <summary>クラスの内容をヘッダ部データに変換します。<para/>ヘッダ部データのサイズはHeaderLengthと同値になります。</summary>
		/// <returns>ヘッダ部データ</returns>
		public byte[] Write()
		{
			// Actual offsets are: version at 0, return code at 4, process code at 8, GUID at 12 to
			// 27, data count at 28, and data length at 32.
			byte[] headerBytes = new byte[(4 * 4) + 16 + RETURNCODE_LEN];		// バージョン(4) + 処理区分(4) + データ件数(4) + データ長(4) + GUID(16) + 応答区分(RETURNCODE_LEN)
			int ptr = 0;

			// バージョン番号を連結
			Array.Copy(BitConverter.GetBytes(this.version), 0, headerBytes, 0, 4);
			ptr += 4;
			// 応答区分を連結
			Array.Copy(BitConverter.GetBytes((int)this.returnCode), 0, headerBytes, ptr, 4);
			ptr += 4;
			// 処理区分を連結
			Array.Copy(BitConverter.GetBytes((int)this.processCode), 0, headerBytes, ptr, 4);
			ptr += 4;
			// GUIDを連結
			Array.Copy(this.guid.ToByteArray(), 0, headerBytes, ptr, 16);
			ptr += 16;
			// データ件数を連結
			Array.Copy(BitConverter.GetBytes(this.dataNum), 0, headerBytes, ptr, 4);
			ptr += 4;
			// データ長を連結
			Array.Copy(BitConverter.GetBytes(this.dataLength), 0, headerBytes, ptr, 4);

			// Returns raw bytes, not Base64. Read starts with FromBase64String, so these bytes
			// need Base64 encoding before Read can parse them.
			return headerBytes;
		}

		/** ヘッダ部データ入力メソッド */
		/// <summary>Base64文字列のヘッダ部データをバイナリ部データに変換し、バイト列からクラスにヘッダ情報をセットします。</summary>
		/// <param name="data">Base64文字列のヘッダ部データ</param>
		/// <returns>データを格納したバッファ</returns>
		public override byte[] Read(string data)
		{
			byte[] buf = Convert.FromBase64String(data);

			// Bytes past 36 are ignored and stay in the returned buffer. The return code and
			// process code are cast without range checks, so unknown numbers yield unnamed
			// members.
			if (buf.Length < 36)		// バージョン(4) + 応答区分(4) + 処理区分(4) + GUID(16) + データ数(4) + データ長(4)
			{
				throw new System.ApplicationException("ヘッダ部データが不正です。");
			}

			// バージョン
			int ptr = 0;
			this.version = BitConverter.ToInt32(buf, ptr);
			ptr += 4;
			// 応答区分
			this.returnCode = (ReturnCode)System.BitConverter.ToInt32(buf, ptr);
			ptr += 4;
			// 処理区分
			this.processCode = (ProcessCode)System.BitConverter.ToInt32(buf, ptr);
			ptr += 4;

			// GUID
			byte[] wkGuid = new byte[16];
			Array.Copy(buf, ptr, wkGuid, 0, wkGuid.Length);
			// MemoryName is not part of this layout and keeps whatever value the instance already
			// had.
			this.guid = new Guid(wkGuid);
			ptr += wkGuid.Length;

			// データ件数
			this.dataNum = BitConverter.ToInt32(buf, ptr);
			ptr += 4;
			// データ長
			this.dataLength = BitConverter.ToInt32(buf, ptr);

			return buf;
		}
	}
}
