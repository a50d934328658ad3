using System;

namespace DordetiaCommon
{
	/**
	 * <summary>要求メッセージヘッダ部の管理クラスです。<para/>
	 * ヘッダ部の情報を格納します。</summary>
	 */
	public class RequestMessageHeader : DordetiaMessageHeaderBase
	{
		/** ヘッダ部のサイズ */
		/// <summary>ヘッダ部のサイズを返却します。</summary>
		/// <returns>ヘッダ部のサイズ</returns>
		public override int HeaderLength
		{
			get
			{
				// 48 bytes: four Int32 fields (16) plus two GUIDs (32), the request GUID and the
				// shared-memory name. This matches the base Write and Read.
				return ((4 * 4) + 2 * 16);
			}
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <returns>なし</returns>
		public RequestMessageHeader()
			: base()
		{
		}

		/** コンストラクタ */
		/// <summary>コンストラクタ</summary>
		/// <param name="version">バージョン</param>
		/// <param name="processCode">処理区分</param>
		/// <param name="guid">GUID</param>
		/// <param name="dataNum">データ件数</param>
		/// <param name="dataLength">データ長</param>
		/// <returns>なし</returns>
		public RequestMessageHeader(Int32 version, ProcessCode processCode, Guid guid, Int32 dataNum, Int32 dataLength) : base(version, processCode, guid, dataNum, dataLength)
		{
		}
	}
}
