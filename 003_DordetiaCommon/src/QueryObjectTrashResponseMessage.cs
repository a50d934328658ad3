using System;
using System.Text;
using System.IO.MemoryMappedFiles;
using System.IO;

namespace DordetiaCommon
{
    /// <summary>
    /// Object trash response with the same seven-string layout as the search response: a URI and
    /// then six cookie fields.
    /// </summary>
    public class QueryObjectTrashResponseMessage : DordetiaMessageResponseBodyBase
    {
        /// <summary>
        /// uri
        /// </summary>
        private string uri;
        public string Uri
        {
            get { return uri; }
            set { uri = value; }
        }

        /// <summary>
        /// cookie name
        /// </summary>
        private string cookieName;
        public string CookieName
        {
            get { return cookieName; }
            set { cookieName = value; }
        }

        /// <summary>
        /// cookie value
        /// </summary>
        private string cookieValue;
        public string CookieValue
        {
            get { return cookieValue; }
            set { cookieValue = value; }
        }

        /// <summary>
        /// cookie domain
        /// </summary>
        private string cookieDomain;
        public string CookieDomain
        {
            get { return cookieDomain; }
            set { cookieDomain = value; }
        }

        /// <summary>
        /// cookie path
        /// </summary>
        private string cookiePath;
        public string CookiePath
        {
            get { return cookiePath; }
            set { cookiePath = value; }
        }

        /// <summary>
        /// cookie secure
        /// </summary>
        private string cookieSecure;
        public string CookieSecure
        {
            get { return cookieSecure; }
            set { cookieSecure = value; }
        }

        /// <summary>
        /// cookie expires
        /// </summary>
        private string cookieExpires;
        public string CookieExpires
        {
            get { return cookieExpires; }
            set { cookieExpires = value; }
        }

        /// <summary>
        /// パラメータ数
        /// </summary>
        public override int DataNum
        {
            get { return 7; }
        }

        /// <summary>
        /// データ長
        /// </summary>
        public override int DataLength
        {
            get
            {
                // The seven fields are summed as the UTF-8 lines that Write puts out. For a URI of
                // 3 characters and six empty cookie fields, that is 3 bytes + 7 newlines. A null
                // field makes GetByteCount throw.
                return 0
                       + Encoding.UTF8.GetByteCount(this.uri) + Environment.NewLine.Length
                       + Encoding.UTF8.GetByteCount(this.CookieName) + Environment.NewLine.Length
                       + Encoding.UTF8.GetByteCount(this.cookieValue) + Environment.NewLine.Length
                       + Encoding.UTF8.GetByteCount(this.cookieDomain) + Environment.NewLine.Length
                       + Encoding.UTF8.GetByteCount(this.cookiePath) + Environment.NewLine.Length
                       + Encoding.UTF8.GetByteCount(this.cookieSecure) + Environment.NewLine.Length
                       + Encoding.UTF8.GetByteCount(this.cookieExpires) + Environment.NewLine.Length;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public QueryObjectTrashResponseMessage()
        {
            // Every field starts empty so DataLength can be read before any values are set.
            this.uri = string.Empty;
            this.cookieName = string.Empty;
            this.cookieValue = string.Empty;
            this.cookieDomain = string.Empty;
            this.cookiePath = string.Empty;
            this.cookieSecure = string.Empty;
            this.cookieExpires = string.Empty;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="header"></param>
        public QueryObjectTrashResponseMessage(DordetiaMessageHeaderBase header,
                                                     string uri,
                                                     string cookieName, string cookieValue, string cookieDomain, string cookiePath, string cookieSecure, string cookieExpires) :
                              base(header)
        {
            // These values are stored as given. A null passed here later breaks DataLength and
            // Read.
            this.uri = uri;
            this.cookieName = cookieName;
            this.cookieValue = cookieValue;
            this.cookieDomain = cookieDomain;
            this.cookiePath = cookiePath;
            this.cookieSecure = cookieSecure;
            this.cookieExpires = cookieExpires;
        }

        /// <summary>
        /// ファイルに該当リクエストに対する応答結果を出力する
        /// </summary>
        /// <param name="guid">GUID</param> 
        public override void Write(Guid guid)
        {
            // The mapping is named after the request GUID. All seven lines must fit in 1000 bytes
            // or the write fails.
            MemoryMappedFile memoryMappedFile = MemoryMappedFile.CreateOrOpen(guid.ToString(), 1000);

            using (MemoryMappedViewStream stream = memoryMappedFile.CreateViewStream())
            using (StreamWriter streamWriter = new StreamWriter(stream))
            {
                // Fields are written one per line in UTF-8, as StreamWriter does by default. Read
                // takes the lines back in this order.
                streamWriter.WriteLine(this.uri);
                streamWriter.WriteLine(this.cookieName);
                streamWriter.WriteLine(this.cookieValue);
                streamWriter.WriteLine(this.cookieDomain);
                streamWriter.WriteLine(this.cookiePath);
                streamWriter.WriteLine(this.cookieSecure);
                streamWriter.WriteLine(this.cookieExpires);
            }

        }

        /// <summary>
        /// ファイルに該当リクエストに対する応答結果を読み込む
        /// </summary>
        /// <param name="buf">読み込んだファイル内容</param>
        public override void Read(byte[] buf)
        {
            // When the header length is zero, every field keeps its previous value.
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
