/*
 * Defines the common base for request bodies. Each subclass reports a data count and a byte
 * length, turns its fields into a Base64 string in Write, and fills those fields from raw bytes in
 * Read. The constants name byte widths of fixed-size fields. The helpers share one path encoding:
 * UTF-16 text ending in a NUL character, optionally preceded by a 20-byte prefix that holds an int
 * attribute, a long size and a long file time. The decode helpers mirror this layout and cut each
 * path at its first NUL.
 */
using System;
using System.Text;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// DORDETIA-Gatewayが送受信するリクエストボディのベースクラスです。
    /// </summary>
    public abstract class DordetiaMessageRequestBodyBase
    {
        /// <summary>
        /// ATTRIBUTE_LEN and FILESIZE_LEN match sizeof(int) and sizeof(long), the widths that the
        /// prefixed EncodePathParameter overload uses for the attribute and the size.
        /// </summary>
        public const int ATTRIBUTE_LEN = 4;
        public const int FILESIZE_LEN = 8;
        public const int LASTMODIFIEDDATE_LEN = 8;
        public const int NOTIFY_LEN = 1;
        public const int DORDETIA_NOTIFY_LEN = 1;
        public const int GUID_LEN = 16;
        public const int LOG_AVAILABLE_DAYS_LEN = 4;
        public const int DL_STOP_DISKSPACE_LEN = 4;
        public const int CACHE_AVAILABLE_HOURS_LEN = 4;
        public const int CACHE_DISKSPACE_LEN = 4;
        public const int BALLOON_TIMEOUT_LEN = 4;
        public const int STOP_POLLING_LEN = 1;
        public const int PROXY_USER_MODE_LEN = 1;
        /// <summary>
        /// DirectDownloadRequestMessage uses this as the width of each flag byte it counts and
        /// reads.
        /// </summary>
        public const int LOCK_OPERATION_LEN = 1;

        public const int LOCK_STATUS_LEN = 1;

        public const int LOCKED_LIST_AUTO_OPEN_LEN = 1;
        public const int LOCKED_FILE_AUTO_UNLOCK_LEN = 4;
        public const int PROXY_AUTH_LEN = 1;
        public const int UPLOADING_OBJECT_LEN = 4;
        public const int DOWNLOADING_OBJECT_LEN = 4;

        
        /// <summary>
        /// ヘッダー情報
        /// </summary>
        protected DordetiaMessageHeaderBase header;

        /// <summary>
        /// DataNum プロパティ
        /// </summary>
        /// <remarks>
        /// 送信するデータ数を取得します。
        /// </remarks>
        public abstract int DataNum
        {
            get;
        }

        /// <summary>
        /// DataLength プロパティ
        /// </summary>
        /// <remarks>
        /// ボディー部のデータ長を取得します。
        /// </remarks>
        public abstract int DataLength
        {
            get;
        }


        /// <summary>
        /// Write メソッド
        /// </summary>
        /// <remarks>
        /// 数バイトのバイナリデータ(リクエストボディ)を作成します。
        /// </remarks>
        public abstract string Write();

        /// <summary>
        /// Read メソッド
        /// </summary>
        /// <param name="buf">Bodyから読まれたデータ</param>
        /// <remarks>
        /// 数バイトのバイナリデータ(リクエストボディ)を本クラスのメンバーに設定します。
        /// </remarks>
        public abstract void Read(byte[] buf);

        /// <summary>
        /// Header プロパティ
        /// </summary>
        /// <remarks>
        /// ヘッダー情報の取得・設定を行います
        /// </remarks>
        public virtual DordetiaMessageHeaderBase Header
        {
            get { return this.header; }
            set { this.header = value; }
        }


        /// <summary>
        /// DordetiaMessageRequestBodyBase クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化します。
        /// </remarks>
        public DordetiaMessageRequestBodyBase()
        {
            // Subclass Read methods dereference header, so a body built this way needs Header set
            // before Read is called.
            this.header = null;
        }


        /// <summary>
        /// DordetiaMessageRequestBodyBase クラスのコンストラクタです
        /// </summary>
        /// <param name="header">
        /// ヘッダー情報
        /// </param>
        /// <remarks>
        /// 各プロパティを引数の値で初期化します。
        /// </remarks>
        public DordetiaMessageRequestBodyBase(
            DordetiaMessageHeaderBase header)
        {
            this.header = header;
        }

        //-- サブメソッド--
        protected virtual byte[] EncodePathParameter(string path)
        {
            // For example, "ab" becomes 61 00 62 00 00 00, six bytes. A null path concatenates to
            // "\0" alone and gives just the two terminator bytes.
            return Encoding.Unicode.GetBytes(path + "\0");
        }

        protected virtual byte[] EncodePathParameter(
            AttributeType type,
            long size,
            DateTime lastModifiedDate,
            string path)
        {
            // The prefix is 4 + 8 + 8 = 20 bytes in BitConverter's machine byte order; for
            // example, path "ab" gives a 26-byte result.
            byte[] buf1 = new byte[sizeof(int) + sizeof(long) + sizeof(long)];
            int pos1 = 0;
            Array.Copy(BitConverter.GetBytes((int)type), 0, buf1, pos1, sizeof(int));
            pos1 += sizeof(int);
            Array.Copy(BitConverter.GetBytes(size), 0, buf1, pos1, sizeof(long));
            pos1 += sizeof(long);
            // ToFileTime converts to a UTC file time and throws ArgumentOutOfRangeException for
            // values before the file-time epoch, such as DateTime.MinValue.
            Array.Copy(BitConverter.GetBytes(lastModifiedDate.ToFileTime()), 0, buf1, pos1, sizeof(long));
            pos1 += sizeof(long);

            byte[] buf2 = this.EncodePathParameter(path);
            byte[] buf = new byte[buf1.Length + buf2.Length];
            Array.Copy(buf1, buf, buf1.Length);
            Array.Copy(buf2, 0, buf, buf1.Length, buf2.Length);
            return buf;
        }

        protected virtual string DecodePathParameter(byte[] bytes)
        {
            var buf =Encoding.Unicode.GetString(bytes);
            // If the bytes hold no NUL, IndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException; any text after the first NUL is dropped.
            return buf.Substring(0, buf.IndexOf('\0'));
        }

        protected virtual string DecodePathParameter(byte[] bytes,int start)
        {
            // Decodes from start to the end of the array, so start must be an offset at which a
            // UTF-16 character begins.
            var buf = Encoding.Unicode.GetString(bytes, start, bytes.Length-start);
            return buf.Substring(0, buf.IndexOf('\0'));
        }

        protected virtual void DecodePathParameter(
            byte[] bytes,
            out AttributeType type,
            out long size,
            out DateTime lastModifiedDate,
            out string path)
        {
            int start = 0;
            type = (AttributeType)BitConverter.ToInt32(bytes, start);
            start += sizeof(int);
            size = BitConverter.ToInt64(bytes, start);
            start += sizeof(long);
            // FromFileTime returns a local-time DateTime, whatever Kind the value had when it was
            // encoded.
            lastModifiedDate = DateTime.FromFileTime(BitConverter.ToInt64(bytes, start));
            start += sizeof(long);

            // The path bytes run from the end of the prefix to the end of the array and are cut at
            // their first NUL.
            byte[] temp = new byte[bytes.Length - start];
            Array.Copy(bytes, start, temp, 0, temp.Length);

            path = this.DecodePathParameter(temp);
        }

        protected virtual void DecodePathParameter(
            byte[] bytes,
            int start,
            out AttributeType type,
            out long size,
            out DateTime lastModifiedDate,
            out string path)
        {
            // Same layout as the overload above, read from offset start instead of 0; for start 10
            // the size is read at 14 and the path begins at 30.
            int index = start;
            type = (AttributeType)BitConverter.ToInt32(bytes, index);
            index += sizeof(int);
            size = BitConverter.ToInt64(bytes, index);
            index += sizeof(long);
            lastModifiedDate = DateTime.FromFileTime(BitConverter.ToInt64(bytes, index));
            index += sizeof(long);

            byte[] temp = new byte[bytes.Length - index];
            Array.Copy(bytes, index, temp, 0, temp.Length);

            path = this.DecodePathParameter(temp);

        }
    }
}
