using System;
using System.Text;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// サーバ側のロック状態を要求するのレスポンスメッセージクラス
    /// </summary>
    public class CheckServerLockResponseMessage :
    DordetiaMessageResponseBodyBase
    {

        /// <summary>
        /// lockStatus プロパティ
        /// </summary>
        private LockStatus lockStatus;

        /// <summary>
        /// lockUserName プロパティ
        /// </summary>
        private string lockUserName;

        /// <summary>
        /// LockStatus プロパティ
        /// </summary>
        public LockStatus LockStatus
        {
            get { return this.lockStatus; }
            set { this.lockStatus = value; }
        }

        /// <summary>
        /// LockUesrName プロパティ
        /// </summary>
        public string LockUesrName
        {
            get { return this.lockUserName; }
            set { this.lockUserName = value; }
        }

        /// <summary>
        /// DataNum プロパティ
        /// </summary>
        /// <remarks>
        /// 送信するデータ数を取得します。
        /// </remarks>
        public override int DataNum
        {
            // The count is 1 even though the body holds both a status byte and a user name.
            get { return 1; }
        }

        /// <summary>
        /// DataLength プロパティ
        /// </summary>
        /// <remarks>
        /// ボディー部のデータ長を取得します。
        /// </remarks>
        public override int DataLength
        {
            get
            {
                // This counts the two UTF-8 lines that Write puts out. For example, status 2 and
                // the name "ab" give 1 + 2 + two newlines. lockUserName must not be null.
                int length = 0;

                // LockStatus + LockUserName
                length += (Encoding.UTF8.GetByteCount(((int)lockStatus).ToString()) + Encoding.UTF8.GetByteCount(lockUserName) + 2 * Environment.NewLine.Length);

                return length;
            }
        }

        /// <summary>
        /// CheckServerLockResponseMessage クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化し、DordetiaMessageResponseBodyBase.CheckServerLockResponseMessageを初期化します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageResponseBodyBase.CheckServerLockResponseMessage()"/>
        public CheckServerLockResponseMessage()
            : base()
        {
            // The default is "not locked" with an empty user name, so DataLength works without any
            // further setup.
            this.lockStatus = LockStatus.NoLocked;
            this.lockUserName = String.Empty;
        }

        /// <summary>
        /// CheckServerLockResponseMessage クラスのコンストラクタです
        /// </summary>
        /// <param name="header">
        /// レスポンスメッセージのヘッダー情報
        /// </param>
        /// <remarks>
        /// 各プロパティを引数の値で初期化し、ベースクラスの同名コンストラクタを呼び出します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageResponseBodyBase.CheckServerLockResponseMessage"/>
        public CheckServerLockResponseMessage(
            DordetiaMessageHeaderBase header, LockStatus lockStatus)
            : base(header)
        {
            // This overload leaves the user name empty.
            this.lockStatus = lockStatus;
            this.lockUserName = String.Empty;
        }
        public CheckServerLockResponseMessage(
            DordetiaMessageHeaderBase header, LockStatus lockStatus, string lockUserName)
            : base(header)
        {
            this.lockStatus = lockStatus;
            this.lockUserName = lockUserName;
        }

        /// <summary>
        /// Write メソッド
        /// </summary>
        /// <param name="guid">GUID</param>
        /// <remarks>
        /// 共有メモリにレスポンスボディのデータをファイルに書き込みます。
        /// </remarks>
        public override void Write(Guid guid)
        {
            // The map is named by the GUID string with a fixed capacity of 1000 bytes.
            using (var fileStream = MemoryMappedFile.CreateOrOpen(guid.ToString(), 1000).CreateViewStream())
            using (var writer = new StreamWriter(fileStream))
            {
                // The status is written as its integer value on one line, and the user name on the
                // next.
                writer.WriteLine((int)lockStatus);
                writer.WriteLine(lockUserName);
            }
        }


        /// <summary>
        /// Read メソッド
        /// </summary>
        /// <param name="buf">Bodyに書き込まれたデータ</param>
        /// <remarks>
        /// 数バイトデータ(レスポンスBody)を本クラスのメンバーに設定します。
        /// </remarks>
        public override void Read(byte[] buf)
        {
            // When the header reports no body, the status and user name are left as they are.
            if (this.header.DataLength > 0)
            {
                // The status and the user name are the two UTF-8 lines that Write puts out.
                string[] lines = DecodeLines(buf);
                // LockStatus
                lockStatus = (LockStatus)int.Parse(lines[0]);
                // LockUserName
                lockUserName = lines[1];
            }
        }
    }
}
