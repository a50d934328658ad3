using System;

namespace DordetiaCommon
{
	/** 
	 * <summary>通知応答メッセージの本体部クラスです。<para/>
	 * 通知応答に対してクライアント側で使用するメッセージの本体部です。</summary>
	 **/
	public class NotifyResponseMessage : DordetiaMessageResponseBodyBase
	{
		/** データ件数 */
		/// <summary>本体部に含まれるデータの件数を返却します。</summary>
		public override int DataNum
		{
			get
			{
				// A notify response carries no body data. Both the count and the length are zero.
				return 0;
			}
		}

		/** データ長 */
		/// <summary>本体部データの長さを返却します。</summary>
		public override int DataLength
		{
			get
			{
				int len = 0;
				return len;
			}
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		public NotifyResponseMessage() : base()
		{
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <param name="header">メッセージヘッダ部オブジェクト</param>
		/// <returns>なし</returns>
		public NotifyResponseMessage(DordetiaMessageHeaderBase header)
			: base(header)
		{
		}

		/** 本体部データ出力メソッド */
		/// <summary>クラスの内容を本体部データに変換します。保存先は共有メモリです。</summary>
		/// <param name="guid">共有メモリの名前</param>
		/// <returns>なし</returns>
		public override void Write(System.Guid guid)
		{
		}

		/** 本体部データ入力メソッド */
		/// <summary>本体部データからクラスに内容をセットします。</summary>
		/// <param name="buf">データを格納したバッファ</param>
		/// <returns>なし</returns>
		public override void Read(byte[] buf)
		{
		}
	}
}
