/*
 * Builds a PUT request that sets the lock state of one object in a bucket. The constructor hands
 * the URL built by WebConst.GetPutObjectLockUrl to the base. It then writes an XML
 * LockConfiguration body holding the status into a memory stream and sets the content length.
 * GetResponse wraps the reply in PutObjectLockResponse.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace RensaRex
{
    public class PutObjectLockRequest : DordetiaRequestBase
    {
        /// <summary>
        /// バケット名称
        /// </summary>
        protected string bucketName;
        /// <summary>
        /// キー名
        /// </summary>
        protected string keyName;
        /// <summary>
        /// ロック状態
        /// </summary>
        protected DordetiaLockStatus status;

        /// <summary>
        /// バケット名称
        /// </summary>
        public string BucketName
        {
            get { return this.bucketName; }
        }
        /// <summary>
        /// キー名
        /// </summary>
        public string KeyName
        {
            get { return this.keyName; }
        }
        /// <summary>
        /// 状態
        /// </summary>
        public DordetiaLockStatus Status
        {
            get { return this.status; }
            // The body is built once, in the constructor. Setting Status afterwards changes this
            // property but not the XML already placed in the body stream.
            set { this.status = value; }
        }

        #region コンストラクタ
        /// <summary>
        /// オブジェクトロッククラスのコンストラクタ
        /// </summary>
        /// <param name="bucketName">バケット名</param>
        /// <param name="keyName">キー名</param>
        /// <param name="accountGuid">ログイン時に取得したアカウントID</param>
        /// <param name="lockStatus">ロックステータス</param>
        public PutObjectLockRequest(bool isOtgCollaborate, string bucketName, string keyName, string accountGuid, DordetiaLockStatus lockStatus) : base(isOtgCollaborate, WebConst.GetPutObjectLockUrl(isOtgCollaborate, accountGuid, bucketName, keyName), accountGuid)
        {
            base.request.Method = "PUT";
            this.bucketName = bucketName;
            this.keyName = keyName;
            // Assigned before the body is built below, because CreateRequestBody reads this field;
            // moving it after that call would send the enum's default value.
            this.status = lockStatus;

            base.request.ContentType = "application/xml";

            // リクエストボディをバイト配列に変換
            string body = this.CreateRequestBody();
            Encoding enc = Encoding.GetEncoding("UTF-8");
            // GetBytes writes no byte-order mark. ContentLength below takes the byte count rather
            // than the string length, which differs only when the body holds non-ASCII characters.
            byte[] bts = enc.GetBytes(body);

            // リクエストストリームに書き込む
            base.ContentLength = bts.Length;
            base.SetBodyStream(new MemoryStream(bts));
        }
        #endregion

        #region リクエストするURLとリクエストするstreamを生成する
        /// <summary>
        /// リクエストボディを生成する
        /// </summary>
        /// <returns>リクエストボディ</returns>
        protected string CreateRequestBody()
        {
            StringBuilder body = new StringBuilder();
            body.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            body.AppendFormat("<LockConfiguration xmlns=\"{0}\">", "http://rest.storage-service.example/doc/2012-10-01");
            // The enum name is written as is, so the server receives the member name exactly as
            // spelled in DordetiaLockStatus.
            body.AppendFormat("<Status>{0}</Status>", this.status.ToString());
            body.Append("</LockConfiguration>");

            return body.ToString();
        }
        #endregion

        #region オブジェクトロックのレスポンスのクラスを返す
        /// <summary>
        /// オブジェクトロックのレスポンスのクラスを返す
        /// </summary>
        /// <param name="hwr">HttpWebResponseクラスのインスタンス</param>
        /// <returns>オブジェクトロックのレスポンスのクラス</returns>
        protected override DordetiaResponseBase GetResponse(WebResponse hwr)
        {
            // The cast requires an HTTP response; a WebResponse of another type throws
            // InvalidCastException.
            return new PutObjectLockResponse((HttpWebResponse)hwr);
        }
        #endregion
    }
}
