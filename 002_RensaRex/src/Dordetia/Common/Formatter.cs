using System;
using Dordetia.Common;

namespace Dordetia.Formatter
{
    /// <summary>
    /// 日時を DB に書く文字列にする拡張メソッド
    /// </summary>
    public static class DateTimeFormatter
    {
        /// <summary>
        /// Utils.DateTimeTextOf と同じ形式の文字列
        /// </summary>
        public static string DateTimeTextOf(this DateTime dateTime)
        {
            return Utils.DateTimeTextOf(dateTime);
        }
    }
}
