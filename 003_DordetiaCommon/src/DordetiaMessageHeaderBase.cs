/*
 * Holds the fields shared by request and response headers and turns them into a fixed 48-byte
 * binary block and back. Write lays out the version, process code, GUID, data count, data length
 * and shared-memory name in that order, each integer in BitConverter byte order, and returns the
 * block as Base64. Read reverses this and hands back the whole decoded buffer. Derived headers
 * supply HeaderLength and may replace Read with a layout of their own.
 */
using System;
using System.Text;

namespace DordetiaCommon
{
	/**
	 * <summary>メッセージヘッダ部の管理クラスの抽象クラスです。<para/>ヘッダ部の情報を格納します。</summary>
	 */
	public abstract class DordetiaMessageHeaderBase
	{
		/// <summary>バージョンのサイズ</summary>
		public const int VERSION_LEN = 4;

		/// <summary>処理区分のサイズ</summary>
		public const int PROCESSCODE_LEN = 4;

		/// <summary>Guidのサイズ</summary>
		public const int GUID_LEN = 16;

		/// <summary>件数のサイズ</summary>
		public const int DATANUM_LEN = 4;

		/// <summary>データ長のサイズ</summary>
		public const int DATA_LEN = 4;

		/// <summary>バージョン番号</summary>
		protected int version;

		/// <summary>処理区分</summary>
		protected ProcessCode processCode;

		/// <summary>GUID</summary>
		protected Guid guid;

		/// <summary>データの件数</summary>
		protected int dataNum;

		/// <summary>データの長さ</summary>
		protected int dataLength;

		/// <summary>ヘッダ部のサイズを返却します。</summary>
		/// <returns>ヘッダ部のサイズ</returns>
		public abstract int HeaderLength { get; }

		/** バージョンを返却／指定 */
		/// <summary>バージョン番号を返却／指定します。</summary>
		public virtual int Version
		{
			get { return this.version; }
			set { this.version = value; }
		}

		/** 処理区分を返却／指定 */
		/// <summary>処理区分を返却／指定します。</summary>
		public virtual ProcessCode ProcessCode
		{
			get { return this.processCode; }
			set { this.processCode = value; }
		}

		/** GUIDを返却／指定 */
		/// <summary>GUIDを返却／指定します。</summary>
		public virtual Guid Guid
		{
			get { return this.guid; }
			set { this.guid = value; }
		}

		/** データ件数を返却／指定 */
		/// <summary>データ件数を返却／指定します。</summary>
		public virtual int DataNum
		{
			get { return this.dataNum; }
			set { this.dataNum = value; }
		}

		/** データ長を返却／指定 */
		/// <summary>データ長を返却／指定します。</summary>
		public virtual int DataLength
		{
			get { return this.dataLength; }
			set { this.dataLength = value; }
		}

		/// <summary>共有メモリ名(本体部のGUID)を返却／指定 します。</summary>
		public virtual Guid MemoryName { get; set; }

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		public DordetiaMessageHeaderBase()
		{
			// Version defaults to 100, the same value as ProtocolConst.VERSION. The GUID and
			// MemoryName start as Guid.Empty, and both counts start at 0.
			this.version = 100;
			this.processCode = ProcessCode.None;
			this.guid = Guid.Empty;
			this.dataNum = 0;
			this.dataLength = 0;
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <param name="version">バージョン番号</param>
		/// <param name="processCode">処理区分</param>
		/// <param name="guid">GUID</param>
		/// <param name="dataNum">データ件数</param>
		/// <param name="dataLength">データ長</param>
		/// <returns>なし</returns>
		public DordetiaMessageHeaderBase(Int32 version, ProcessCode processCode, Guid guid, Int32 dataNum, Int32 dataLength)
		{
			this.version = version;
			this.processCode = processCode;
			this.guid = guid;
			this.dataNum = dataNum;
			this.dataLength = dataLength;
		}

		/** ヘッダ部データ出力メソッド */
		/// <summary>クラスの内容をヘッダ部データに変換します。</summary>
		/// <returns>ヘッダ部データ</returns>
		public virtual string Write()
		{
			// Offsets are: version at 0, process code at 4, GUID at 8 to 23, data count at 24,
			// data length at 28, and MemoryName at 32 to 47.
			byte[] headerBytes = new byte[4 * 4 + 2 * 16];		// バージョン(4) + 処理区分(4) + GUID(16) + データ件数(4) + データ長(4)  + 共有メモリ名(16)
			int ptr = 0;

			// バージョン番号を連結
			Array.Copy(BitConverter.GetBytes(this.version), 0, headerBytes, 0, 4);
			ptr += 4;
			// 処理区分を連結
			Array.Copy(BitConverter.GetBytes((int)this.processCode), 0, headerBytes, ptr, 4);
			ptr += 4;
			// GUIDを連結
			Array.Copy(this.guid.ToByteArray(), 0, headerBytes, ptr, DordetiaMessageHeaderBase.GUID_LEN);
			ptr += DordetiaMessageHeaderBase.GUID_LEN;
			// データ件数を連結
			Array.Copy(BitConverter.GetBytes(this.dataNum), 0, headerBytes, ptr, 4);
			ptr += 4;
			// データ長を連結
			Array.Copy(BitConverter.GetBytes(this.dataLength), 0, headerBytes, ptr, 4);
			ptr += 4;
			// 共有メモリ名を連結
			Array.Copy(this.MemoryName.ToByteArray(), 0, headerBytes, ptr, DordetiaMessageHeaderBase.GUID_LEN);

			// Base64 turns the 48 bytes into a 64-character string.
			return Convert.ToBase64String(headerBytes);
		}

		/** ヘッダ部データ入力メソッド */
		/// <summary>Base64文字列のヘッダ部データをバイナリ部データに変換し、バイト列からクラスにヘッダ情報をセットします。</summary>
		/// <param name="data">Base64文字列のヘッダ部データ</param>
		/// <returns>データを格納したバッファ</returns>
		public virtual byte[] Read(string data)
		{
			// FromBase64String throws FormatException on text that is not valid Base64, before the
			// length check runs.
			byte[] buf = Convert.FromBase64String(data);

			// Only a short buffer is rejected. Bytes past offset 48 are left unparsed and stay in
			// the returned array.
			if (buf.Length < 48)		// バージョン(4) + 処理区分(4) + GUID(16) + データ数(4) + データ長(4) + 共有メモリ名(16)
			{
				throw new System.ApplicationException("ヘッダ部データが不正です。");
			}

			// Fields are read at the offsets Write used. Integer codes are cast without a range
			// check, so an unknown number becomes a ProcessCode with no named member.
			int ptr = 0;
			// バージョン
			this.version = BitConverter.ToInt32(buf, ptr);
			ptr += 4;
			// 処理区分(リクエストコード)
			this.processCode = (ProcessCode)BitConverter.ToInt32(buf, ptr);
			ptr += 4;

			// GUID
			byte[] wkGuid = new byte[16];
			Array.Copy(buf, ptr, wkGuid, 0, DordetiaMessageHeaderBase.GUID_LEN);
			// Guid(byte[]) reads the same byte order that ToByteArray wrote, so a GUID survives
			// the round trip unchanged.
			this.guid = new Guid(wkGuid);
			ptr += DordetiaMessageHeaderBase.GUID_LEN;

			// データ件数
			this.dataNum = BitConverter.ToInt32(buf, ptr);
			ptr += DordetiaMessageHeaderBase.DATANUM_LEN;
			// データ長
			this.dataLength = BitConverter.ToInt32(buf, ptr);
			ptr += 4;

			// 共有メモリ名
			byte[] wkMemoryName = new byte[16];
			Array.Copy(buf, ptr, wkMemoryName, 0, DordetiaMessageHeaderBase.GUID_LEN);
			this.MemoryName = new Guid(wkMemoryName);

			// The returned array still begins with the 48 header bytes.
			return buf;
		}
	}
}
