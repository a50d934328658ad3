/*
 * Carries the lock state that answers a check. Write puts the state into a named shared-memory map
 * as text, while Read takes the state from the first byte of a buffer. DataLength reports one
 * byte, the same as LOCK_STATUS_LEN in the base class.
 */
using System.IO;
using System.IO.MemoryMappedFiles;

namespace DordetiaCommon
{
	/** 
	 * <summary>ファイルのロックチェック応答メッセージの本体部クラスです。<para/>
	 * ファイルのロックチェック応答時にクライアント側で使用するメッセージの本体部です。</summary>
	 **/
	public class CheckLockResponseMessage : DordetiaMessageResponseBodyBase
	{
		// ロック状態
		private LockStatus lockStatus;

		/// <summary>ロック状態を返却／指定します。</summary>
		public LockStatus LockStatus
		{
			get { return this.lockStatus; }
			set { this.lockStatus = value; }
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
				len = 1;
				return len;
			}
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		public CheckLockResponseMessage()
		{
			// A new instance reports NoLocked until a state is assigned.
			this.lockStatus = LockStatus.NoLocked;
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <param name="header">メッセージヘッダ部オブジェクト</param>
		/// <param name="lockStatus">ロック状態</param>
		/// <returns>なし</returns>
		public CheckLockResponseMessage(DordetiaMessageHeaderBase header, LockStatus lockStatus)
			: base(header)
		{
			this.lockStatus = lockStatus;
			return;
		}

		/** 本体部データ出力メソッド */
		/// <summary>クラスの内容を本体部データに変換します。保存先は共有メモリです。</summary>
		/// <param name="guid">共有メモリの名前</param>
		/// <returns>なし</returns>
		public override void Write(System.Guid guid)
		{
			// The map is named by the GUID's string form and is created with a 1000-byte capacity
			// when absent. If a map with that name already exists, it is opened instead.
			using (MemoryMappedViewStream stm = MemoryMappedFile.CreateOrOpen(guid.ToString(), 1000).CreateViewStream())
			{
				// メモリマップ上のファイルへの書込みストリーム
				using (StreamWriter sw = new StreamWriter(stm))
				{
					// The state goes out as its decimal number plus a newline in UTF-8; for
					// example, OtherLocked becomes the text 2 followed by the newline.
					sw.WriteLine((int)this.lockStatus);
				}
			}
		}

		/** 本体部データ入力メソッド */
		/// <summary>本体部データからクラスに内容をセットします。</summary>
		/// <param name="buf">データを格納したバッファ</param>
		/// <returns>なし</returns>
		public override void Read(byte[] buf)
		{
			if (this.header.DataLength > 0)
			{
				// The byte is cast directly, so buf must hold the state as one raw binary byte,
				// giving a value from 0 to 255. Nothing is read when the header's DataLength is 0.
				this.lockStatus = (LockStatus)buf[0];
			}
			return;
		}
	}
}
