using System;
using System.Text;

namespace DordetiaCommon
{
	/** 
	 * <summary>クライアント・サーバ通信プロトコルで使用する定数を管理するクラスです。</summary>
	 **/
	public static class ProtocolConst
	{
		/// <summary>docabメッセージのバージョン</summary>
		public const Int32 VERSION = 100;

		/// <summary>プロトコルで使用する区切り文字のバイトサイズ</summary>
		public static readonly int DELIMITER_LEN = Encoding.Unicode.GetByteCount("\0");

		/// <summary>プロトコルで使用する区切り文字</summary>
		public const char DELIMITER = (char)'\0';
	}

	/// <summary>送信ファイルの送信区分定数</summary>
	public class SendFileTypeConst
	{
		/// <summary>送信区分：送信</summary>
		public const string SEND = "SEND";

		/// <summary>送信区分：受信</summary>
		public const string RECEIVE = "RECEIVE";

		/// <summary>送信区分：往復</summary>
		public const string SEND_AND_RECEIVE = "SEND_AND_RECEIVE";
	}

	/// <summary>送信ファイルの送信区分 テキスト定義クラス</summary>
	public class TxtSendFileTypeConst
	{
		/// <summary>送信区分の テキストの定義：送信</summary>
		public const string SEND = "送信";

		/// <summary>送信区分の テキストの定義：受信</summary>
		public const string RECEIVE = "受信";

		/// <summary>送信区分の テキストの定義：往復</summary>
		public const string SEND_AND_RECEIVE = "往復";
	}

	/// <summary>送信ファイルのステータス定数</summary>
	public class SendFileStatusConst
	{
		/// <summary>受信者が 送信ファイルを未受付</summary>
		public const string PENDING = "PENDING";

		/// <summary>受信者が 送信ファイルを受付済</summary>
		public const string CONFIRMING = "CONFIRMING";

		/// <summary>受信者がリプライを返信している(送信者側の正常終了)</summary>
		public const string COMPLETED = "COMPLETED";

		/// <summary>送信者が送信取下げ</summary>
		public const string CANCELED = "CANCELED";

		/// <summary>受信者がリプライを返信している(受信者側の却下終了)</summary>
		public const string REJECTED = "REJECTED";
	}

	/// <summary>送信ファイルのステータス テキスト定義クラス</summary>
	public class TxtSendFileStatusConst
	{
		/// <summary>送信ファイルのステータスの テキストの定義：受信者が 送信ファイルを未受付</summary>
		public const string PENDING = "承認待ち";

		/// <summary>送信ファイルのステータスの テキストの定義：受信者が 送信ファイルを受付済</summary>
		public const string CONFIRMING = "確認中";

		/// <summary>送信ファイルのステータスの テキストの定義：受信者がリプライを返信している(送信者側の正常終了)</summary>
		public const string COMPLETED = "完了";

		/// <summary>送信ファイルのステータスの テキストの定義：送信者が送信取下げ</summary>
		public const string CANCELED = "取下げ";

		/// <summary>送信ファイルのステータスの テキストの定義：受信者がリプライを返信している(受信者側の却下終了)</summary>
		public const string REJECTED = "却下";
	}
}
