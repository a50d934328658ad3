using System;
using System.Net;
using Dordetia.Common;
using RensaRex;

namespace DordetiaCommon.R10
{
    /// <summary>
    /// Web 例外の判定を例外から呼べるようにする拡張メソッド
    /// </summary>
    public static class WebExceptionExtensions
    {
        /// <summary>
        /// Utils.CheckErrorTypeAndRetry と同じ判定
        /// </summary>
        public static WebExceptionType CheckErrorTypeAndRetry(this WebException e)
        {
            return Utils.CheckErrorTypeAndRetry(e);
        }

        /// <summary>
        /// Utils.GetMessageFromWebException と同じメッセージ
        /// </summary>
        public static string GetMessageFromWebException(this Exception e)
        {
            return Utils.GetMessageFromWebException(e);
        }
    }
}
