/*
 * Base for response bodies, which write themselves into a named shared-memory map and parse
 * themselves back from a byte buffer. It defines the byte sizes of the binary fields and a binary
 * codec for path records: a 20-byte prefix of attribute, size and file time, followed by a
 * NUL-terminated UTF-16 path. It also provides a UTF-8 line splitter for the text that derived
 * Write methods put in the map. DisposeMemory opens the map by name and disposes that handle.
 * Derived Read methods consult the protected header for DataLength.
 */
using System;
using System.Text;
using System.IO.MemoryMappedFiles;

namespace DordetiaCommon
{
	/**
	 * <summary>応答メッセージの本体部管理クラスの抽象クラスです。</summary>
	 **/
	public abstract class DordetiaMessageResponseBodyBase
	{
		/// <summary>属性区分(属性値)のサイズ</summary>
		public const int ATTRIBUTE_LEN = 4;

		/// <summary>バイト数のサイズ</summary>
		public const int FILESIZE_LEN = 8;

		/// <summary>最終更新年月日のサイズ</summary>
		public const int LASTMODIFIEDDATE_LEN = 8;

		/// <summary>エラー区分(通知区分)のサイズ</summary>
		public const int NOTIFY_LEN = 1;

		/// <summary>通知区分のサイズ</summary>
		public const int DORDETIA_NOTIFY_LEN = 1;

		/// <summary>GUIDのサイズ</summary>
		public const int GUID_LEN = 16;

		/// <summary>ログ保持日数のサイズ</summary> 
		public const int LOG_AVAILABLE_DAYS_LEN = 4;

		/// <summary>キャビネット格納停止のサイズ</summary>
		public const int DL_STOP_DISKSPACE_LEN = 4;

		// <summary>端末キャッシュ保持時間のサイズ</summary>
		public const int CACHE_AVAILABLE_HOURS_LEN = 4;

		// <summary>端末キャッシュ容量上限のサイズ</summary>
		public const int CACHE_DISKSPACE_LEN = 4;

		// <summary>バルーン表示時間のサイズ</summary>
		public const int BALLOON_TIMEOUT_LEN = 4;

		// <summary>定期ポーリング停止のサイズ</summary>
		public const int STOP_POLLING_LEN = 1;

		// <summary>エージェントプロキシ設定のサイズ</summary>
		public const int PROXY_USER_MODE_LEN = 1;

		/// <summary>ロック操作のサイズ</summary>
		public const int LOCK_OPERATION_LEN = 1;

		/// <summary>ロック状態のサイズ</summary>
		public const int LOCK_STATUS_LEN = 1;

		/// <summary>ロック一覧の自動表示のサイズ</summary>
		public const int LOCKED_LIST_AUTO_OPEN_LEN = 1;

		/// <summary>ロック中の自動解除のサイズ</summary>
		public const int LOCKED_FILE_AUTO_UNLOCK_LEN = 4;

		/// <summary>プロキシ認証のサイズ</summary>
		public const int PROXY_AUTH_LEN = 1;

		/// <summary>アップロード中のサイズ</summary>
		public const int UPLOADING_OBJECT_LEN = 4;

		/// <summary>ダウンロード中のサイズ</summary>
		public const int DOWNLOADING_OBJECT_LEN = 4;

		/// <summary>メッセージのヘッダ部</summary>
		protected DordetiaMessageHeaderBase header;

		/// <summary>本体部に含まれるデータの件数を返却します。</summary>
		public abstract int DataNum { get; }

		/// <summary>本体部データの長さを返却します。</summary>
		public abstract int DataLength { get; }

		/// <summary>応答メッセージのヘッダ部情報を返却／指定します。</summary>
		public virtual DordetiaMessageHeaderBase Header
		{
			get { return this.header; }
			set { this.header = value; }
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		public DordetiaMessageResponseBodyBase()
		{
			// Header stays null until it is assigned, and derived Read methods dereference it.
			this.header = null;
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <param name="header">メッセージヘッダ部オブジェクト</param>
		/// <returns>なし</returns>
		public DordetiaMessageResponseBodyBase(DordetiaMessageHeaderBase header)
		{
			this.header = header;
		}

		/** 本体部データ出力メソッド */
		/// <summary>クラスの内容を本体部データに変換します。<para/>応答データは共有メモリに格納されます。</summary>
		/// <param name="guid">共有メモリの名前</param>
		/// <returns>なし</returns>
		public abstract void Write(System.Guid guid);

		/** 本体部データ入力メソッド */
		/// <summary>本体部データからクラスに内容をセットします。</summary>
		/// <param name="buf">データを格納したバッファ</param>
		/// <returns>なし</returns>
		public abstract void Read(byte[] buf);

		/// <summary>パス名部分をリトルエンディアンのバイトバッファに変換します。</summary>
		/// <param name="path">パス名</param>
		/// <returns>リトルエンディアンのバイトバッファ</returns>
		protected virtual byte[] EncodePathParameter(string path)
		{
			// Uses the same encoding as the request side: UTF-16 little-endian with one NUL
			// appended, two bytes per code unit.
			return Encoding.Unicode.GetBytes(path + '\0');
		}

		/// <summary>応答情報部分を連結してリトルエンディアンのバイトバッファに変換します。</summary>
		/// <param name="type">属性区分</param>
		/// <param name="size">バイト数</param>
		/// <param name="lastModifiedDate">最終更新年月日</param>
		/// <param name="path">パス名</param>
		/// <returns>リトルエンディアンのバイトバッファ</returns>
		protected virtual byte[] EncodePathParameter(AttributeType type, long size, DateTime lastModifiedDate, string path)
		{
			// The 20-byte prefix holds the attribute as an Int32 at offset 0, the size as an Int64
			// at 4, and the last-modified file time as an Int64 at 12. The path follows at 20.
			byte[] bytes = new byte[1 * 4 + 2 * 8];
			int index = 0;
			Array.Copy(BitConverter.GetBytes((Int32)type), 0, bytes, index, 4);
			index += 4;
			Array.Copy(BitConverter.GetBytes(size), 0, bytes, index, 8);
			index += 8;
			// ToFileTime converts a local or unspecified time to a UTC file time. It throws
			// ArgumentOutOfRangeException for a time before the file-time epoch, and
			// DateTime.MinValue is such a time.
			Array.Copy(BitConverter.GetBytes(lastModifiedDate.ToFileTime()), 0, bytes, index, 8);
			index += 8;

			byte[] pathBytes = EncodePathParameter(path);

			// Record length is 20 plus the encoded path, so a path "ab" gives 20 + 6 = 26 bytes.
			byte[] bytes2 = new byte[bytes.Length + pathBytes.Length];
			Array.Copy(bytes, bytes2, bytes.Length);
			Array.Copy(pathBytes, 0, bytes2, bytes.Length, pathBytes.Length);

			return bytes2;
		}

		/// <summary>バイトバッファからを文字列に変換してパス名を返却します。</summary>
		/// <param name="bytes">変換元のバイトバッファ</param>
		/// <returns>変換したパス名</returns>
		protected virtual string DecodePathParameter(byte[] bytes)
		{
			string wkStr = Encoding.Unicode.GetString(bytes);
			// Cuts at the first NUL, so the buffer must contain one; otherwise IndexOf returns -1
			// and Substring throws ArgumentOutOfRangeException.
			return wkStr.Substring(0, wkStr.IndexOf('\0'));
		}

		/// <summary>応答情報部分を連結したバイトバッファからを文字列に変換してパス名を返却します。</summary>
		/// <param name="bytes">変換元のバイトバッファ</param>
		/// <param name="start">データ開始番号</param>
		/// <returns>変換したパス名</returns>
		protected virtual string DecodePathParameter(byte[] bytes, int start)
		{
			// Decodes from start to the end of the array and keeps the text up to the first NUL
			// after start.
			string wkStr = Encoding.Unicode.GetString(bytes, start, bytes.Length - start);
			return wkStr.Substring(0, wkStr.IndexOf('\0'));
		}

		/// <summary>Write が共有メモリに書いた UTF-8 の行を返却します。</summary>
		/// <param name="bytes">共有メモリの内容</param>
		/// <returns>行の配列 (最後の改行の後に空の行が 1 つ付く)</returns>
		protected string[] DecodeLines(byte[] bytes)
		{
			// The map is padded with NULs after the last line.
			return Encoding.UTF8.GetString(bytes).TrimEnd('\0').Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
		}

		/// <summary>応答情報部分を連結したバイトバッファから応答情報部分を分解して返却します。</summary>
		/// <param name="bytes">変換元のバイトバッファ</param>
		/// <param name="type">属性区分</param>
		/// <param name="size">バイト数</param>
		/// <param name="lastModifiedDate">最終更新年月日</param>
		/// <param name="path">パス名</param>
		/// <returns>なし</returns>
		protected virtual void DecodePathParameter(byte[] bytes, out AttributeType type, out long size, out DateTime lastModifiedDate, out string path)
		{
			int index = 0;
			type = (AttributeType)BitConverter.ToInt32(bytes, index);
			index += 4;
			size = BitConverter.ToInt64(bytes, index);
			index += 8;
			// FromFileTime returns local time, which reverses the ToFileTime used when encoding.
			lastModifiedDate = DateTime.FromFileTime(BitConverter.ToInt64(bytes, index));
			index += 8;

			// Everything after the 20-byte prefix is copied out and handed to the single-buffer
			// decoder, which stops at the first NUL.
			byte[] bytes2 = new byte[bytes.Length - index];
			Array.Copy(bytes, index, bytes2, 0, bytes2.Length);

			path = DecodePathParameter(bytes2);
		}

		/// <summary>応答情報部分を連結したバイトバッファから応答情報部分を分解して返却します。</summary>
		/// <param name="bytes">変換元のバイトバッファ</param>
		/// <param name="start">データ開始番号</param>
		/// <param name="type">属性区分</param>
		/// <param name="size">バイト数</param>
		/// <param name="lastModifiedDate">最終更新年月日</param>
		/// <param name="path">パス名</param>
		/// <returns>なし</returns>
		protected virtual void DecodePathParameter(byte[] bytes, int start, out AttributeType type, out long size, out DateTime lastModifiedDate, out string path)
		{
			// Reads one record at offset start. The next packed record begins after this path's
			// terminator, at start + 20 + (path length + 1) * 2; for "ab" that is start + 26.
			int index = start;
			type = (AttributeType)BitConverter.ToInt32(bytes, index);
			index += 4;
			size = BitConverter.ToInt64(bytes, index);
			index += 8;
			lastModifiedDate = DateTime.FromFileTime(BitConverter.ToInt64(bytes, index));
			index += 8;

			// The copy runs to the end of the array, past any later records, but the path decode
			// stops at the first NUL.
			byte[] bytes2 = new byte[bytes.Length - index];
			Array.Copy(bytes, index, bytes2, 0, bytes2.Length);

			path = DecodePathParameter(bytes2);
		}

		/// <summary>メモリのデータを破棄します。</summary>
		/// <param name="guid">共有メモリの名前</param>
		/// <returns>なし</returns>
		public void DisposeMemory(System.Guid guid)
		{
			try
			{
				// OpenExisting throws when no map has this name, and the empty catch below absorbs
				// that.
				MemoryMappedFile file = MemoryMappedFile.OpenExisting(guid.ToString());
				if (file != null)
				{
					file.Dispose();
				}
			}
			catch
			{
				// 本体部データが存在しない場合があり(処理対象なし)、エラーがスローされるため無視する
			}
		}
	}
}
