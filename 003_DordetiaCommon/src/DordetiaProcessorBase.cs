/*
 * Common base for request processors: it keeps the raw request bytes and the parsed request header
 * behind virtual properties and leaves Process to derived classes. Nothing here assigns either
 * field, so both stay null until they are set through Data and RequestHeader.
 */
namespace DordetiaCommon
{
	/// <summary>要求処理共通クラス</summary>
	public abstract class DordetiaProcessorBase : IDordetiaProcessor
	{
		/// <summary>要求データ</summary>
		protected byte[] data;

		/// <summary>要求メッセージヘッダ部オブジェクト</summary>
		protected RequestMessageHeader requestHeader;

		/// <summary>要求データを返却／指定します。</summary>
		public virtual byte[] Data
		{
			get { return this.data; }
			set { this.data = value; }
		}

		/// <summary>要求メッセージヘッダ部オブジェクトを返却／指定します。</summary>
		public virtual RequestMessageHeader RequestHeader
		{
			get { return this.requestHeader; }
			set { this.requestHeader = value; }
		}

		//-------------------------
		// コンストラクタ
		//-------------------------
		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		protected DordetiaProcessorBase()
		{
		}

		//-------------------------
		// public メソッド
		//-------------------------
		/// <summary>要求に対する処理を行います。</summary>
		/// <returns>なし</returns>
		public abstract void Process();
	}
}
