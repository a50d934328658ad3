namespace DordetiaCommon
{
	/// <summary>要求処理インターフェース</summary>
	public interface IDordetiaProcessor
	{
		/// <summary>要求データを返却／指定します。</summary>
		byte[] Data { get; set; }

		/// <summary>要求メッセージヘッダ部オブジェクトを返却／指定します。</summary>
		RequestMessageHeader RequestHeader { get; set; }

		/// <summary>要求に対する処理を行います。</summary>
		void Process();
	}
}
