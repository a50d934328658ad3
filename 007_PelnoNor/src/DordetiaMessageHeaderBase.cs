using System;

namespace PelnoNor
{
	/**
	 * <summary>送信側 (シェル拡張) のメッセージヘッダ部の抽象クラスです。<para/>
	 * 項目とバイト配置は DordetiaCommon のヘッダ部 (RensaRex が Read で読むもの) をそのまま使い、
	 * Write は本体部と連結できるようにバイト列で返します。</summary>
	 */
	public abstract class DordetiaMessageHeaderBase : DordetiaCommon.DordetiaMessageHeaderBase
	{
		/** ヘッダ部データ出力メソッド */
		/// <summary>クラスの内容をヘッダ部データ (48 バイト) に変換します。</summary>
		/// <returns>ヘッダ部データ</returns>
		public new byte[] Write()
		{
			return Convert.FromBase64String(base.Write());
		}
	}

	/**
	 * <summary>送信側の要求メッセージヘッダ部です。</summary>
	 */
	public class RequestMessageHeader : DordetiaMessageHeaderBase
	{
		/// <summary>ヘッダ部のサイズを返却します。</summary>
		public override int HeaderLength
		{
			get { return new DordetiaCommon.RequestMessageHeader().HeaderLength; }
		}
	}
}
