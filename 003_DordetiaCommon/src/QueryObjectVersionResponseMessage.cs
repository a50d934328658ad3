using System;
using System.Text;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// オブジェクトのURIとクッキー情報を返すレスポンスメッセージクラス
    /// </summary>
    public class QueryObjectVersionResponseMessage :
    DordetiaMessageResponseBodyBase
    {

        /// <summary>
        /// オブジェクトのURI
        /// </summary>
        private string uri;

        /// <summary>
        /// クッキー名
        /// </summary>
        private string cookieName;

        /// <summary>
        /// クッキー値
        /// </summary>
        private string cookieValue;

        /// <summary>
        /// クッキーDomain
        /// </summary>
        private string cookieDomain;

        /// <summary>
        /// クッキーPath
        /// </summary>
        private string cookiePath;

        /// <summary>
        /// クッキーSecure
        /// </summary>
        private string cookieSecure;

        /// <summary>
        /// クッキーexpires
        /// </summary>
        private string cookieExpires;

        /// <summary>
        /// Uri プロパティ
        /// </summary>
        public string Uri
        {
            get { return uri; }
            set { uri = value; }
        }

        /// <summary>
        /// CookieName プロパティ
        /// </summary>
        public string CookieName
        {
            get { return cookieName; }
            set { cookieName = value; }
        }

        /// <summary>
        /// CookieValue プロパティ
        /// </summary>
        public string CookieValue
        {
            get { return cookieValue; }
            set { cookieValue = value; }
        }

        /// <summary>
        /// CookieDomain プロパティ
        /// </summary>
        public string CookieDomain
        {
            get { return this.cookieDomain; }
            set { this.cookieDomain = value; }
        }

        /// <summary>
        /// CookiePath プロパティ
        /// </summary>
        public string CookiePath
        {
            get { return this.cookiePath; }
            set { this.cookiePath = value; }
        }

        /// <summary>
        /// CookieSecure プロパティ
        /// </summary>
        public string CookieSecure
        {
            get { return this.cookieSecure; }
            set { this.cookieSecure = value; }
        }

        /// <summary>
        /// CookieExpires プロパティ
        /// </summary>
        public string CookieExpires
        {
            get { return this.cookieExpires; }
            set { this.cookieExpires = value; }
        }


        /// <summary>
        /// DataNum プロパティ
        /// </summary>
        /// <remarks>
        /// 送信するデータ数を取得します。
        /// </remarks>
        public override int DataNum
        {
            // The body has seven fields. DataLength, Write and Read all handle them in this same
            // order: uri, name, value, domain, path, secure, expires.
            get { return 7; }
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
                int length = 0;

                // Each field counts its UTF-8 byte length plus one newline, as Write puts it out.
                // For example, "ab" takes 2 bytes plus the newline. GetByteCount throws on null,
                // so every field must be non-null before this runs. The default constructor sets
                // them all to empty.
                length += Encoding.UTF8.GetByteCount(this.uri) + Environment.NewLine.Length;
                length += Encoding.UTF8.GetByteCount(this.CookieName) + Environment.NewLine.Length;
                length += Encoding.UTF8.GetByteCount(this.cookieValue) + Environment.NewLine.Length;
                length += Encoding.UTF8.GetByteCount(this.cookieDomain) + Environment.NewLine.Length;
                length += Encoding.UTF8.GetByteCount(this.cookiePath) + Environment.NewLine.Length;
                length += Encoding.UTF8.GetByteCount(this.cookieSecure) + Environment.NewLine.Length;
                length += Encoding.UTF8.GetByteCount(this.cookieExpires) + Environment.NewLine.Length;

                return length;
            }
        }

        /// <summary>
        /// QueryObjectVersionResponseMessage クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化し、DordetiaMessageResponseBodyBase.QueryObjectVersionResponseMessageを初期化します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageResponseBodyBase.QueryObjectVersionResponseMessage()"/>
        public QueryObjectVersionResponseMessage()
            : base()
        {
            // Fields start empty, not null, so DataLength and Write can run before any property is
            // set.
            this.uri = String.Empty;
            this.cookieName = String.Empty;
            this.cookieValue = String.Empty;
            this.cookieDomain = String.Empty;
            this.cookiePath = String.Empty;
            this.cookieSecure = String.Empty;
            this.cookieExpires = String.Empty;
        }

        /// <summary>
        /// QueryObjectVersionResponseMessage クラスのコンストラクタです
        /// </summary>
        /// <param name="header">
        /// レスポンスメッセージのヘッダー情報
        /// </param>
        /// <param name="uri">
        /// オブジェクトのURI
        /// </param>
        /// <param name="cookieName">
        /// クッキー名
        /// </param>
        /// <param name="cookieValue">
        /// クッキー値
        /// </param>
        /// <param name="cookieDomain">
        /// クッキーDomain
        /// </param>
        /// <param name="cookiePath">
        /// クッキーPath
        /// </param>
        /// <param name="cookieSecure">
        /// クッキーSecure
        /// </param>
        /// <param name="cookieExpires">
        /// クッキーexpires
        /// </param>
        /// <remarks>
        /// 各プロパティを引数の値で初期化し、ベースクラスの同名コンストラクタを呼び出します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageResponseBodyBase.QueryObjectVersionResponseMessage"/>
        public QueryObjectVersionResponseMessage(
            DordetiaMessageHeaderBase header, 
            string uri,
            string cookieName,
            string cookieValue,
            string cookieDomain,
            string cookiePath,
            string cookieSecure,
            string cookieExpires)
            : base(header)
        {
            this.uri = uri;
            this.cookieName = cookieName;
            this.cookieValue = cookieValue;
            this.cookieDomain = cookieDomain;
            this.cookiePath = cookiePath;
            this.cookieSecure = cookieSecure;
            this.cookieExpires = cookieExpires;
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
            // The map is named by the GUID string, so the reading side must open it with the same
            // GUID. Its capacity is fixed at 1000 bytes, so all seven lines together must fit in
            // that space.
            using (var fileStream = MemoryMappedFile.CreateOrOpen(guid.ToString(), 1000).CreateViewStream())
            using (var writer = new StreamWriter(fileStream))
            {
                // StreamWriter writes one text line per field, in UTF-8 by default. The reader has
                // to take the lines in exactly this order, as Read does.
                writer.WriteLine(this.uri);
                writer.WriteLine(this.cookieName);
                writer.WriteLine(this.cookieValue);
                writer.WriteLine(this.cookieDomain);
                writer.WriteLine(this.cookiePath);
                writer.WriteLine(this.cookieSecure);
                writer.WriteLine(this.cookieExpires);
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
            // When the header reports no body, the fields keep their current values.
            if (this.header.DataLength > 0)
            {
                // The fields are the UTF-8 lines that Write puts out, in the same order.
                string[] lines = DecodeLines(buf);
                this.uri = lines[0];
                this.cookieName = lines[1];
                this.cookieValue = lines[2];
                this.cookieDomain = lines[3];
                this.cookiePath = lines[4];
                this.cookieSecure = lines[5];
                this.cookieExpires = lines[6];
            }
        }
    }
}
