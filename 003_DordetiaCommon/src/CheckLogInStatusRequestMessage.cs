namespace DordetiaCommon
{
    /// <summary>
    /// Login status check request with no body. DataNum and DataLength are both 0.
    /// </summary>
    public class CheckLogInStatusRequestMessage : DordetiaMessageRequestBodyBase
    {
        /// <summary>
        /// パラメータ数
        /// </summary>
        public override int DataNum
        {
            get { return 0; }
        }

        /// <summary>
        /// データ長
        /// </summary>
        public override int DataLength
        {
            get { return 0; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CheckLogInStatusRequestMessage()
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="header"></param>
        public CheckLogInStatusRequestMessage(DordetiaMessageHeaderBase header) :
                                       base(header)
        {
        }

        /// <summary>
        /// メッセージボディ情報を書き込む
        /// </summary>
        public override string Write()
        {
            // There is no body, so null is returned in place of a Base64 string.
            return null;
        }

        /// <summary>
        /// メッセージボディ情報を読み込む
        /// </summary>
        /// <param name="buf">読み込んだファイル内容</param>
        public override void Read(byte[] buf)
        {
        }
    }
}
