using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dordetia.Common;
using Dordetia.DB;

namespace RensaRex
{
    /// <summary>
    /// お知らせ(サービス情報API: ?dordetiaNotice)を取得し、まだ表示していないものをバルーンで表示します(お知らせごとに 1 回)。
    /// </summary>
    public static class NoticeService
    {
        /// <summary>表示済みのお知らせ(本文)</summary>
        private static readonly HashSet<string> shownNotices = new HashSet<string>();

        /// <summary>
        /// 前回の取得(LastNoticeDate)から NextNoticeHour 時間たっていれば、ログイン中のアカウントでお知らせを取得し、
        /// 表示していないお知らせをバルーンで表示します(設定 IsNoticeDisplay が false なら何もしない)。
        /// </summary>
        public static async Task CheckNoticeAsync()
        {
            try
            {
                if (!Config.IsNoticeDisplay)
                {
                    return;
                }
                DateTime last;
                if (DateTime.TryParseExact(Config.LastNoticeDate, "yyyy/MM/dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out last)
                    && last.AddHours(Config.NextNoticeHour) > DateTime.Now)
                {
                    return;
                }
                foreach (var acc in Static.Instance.Accounts.Values)
                {
                    var account = DataHelper.GetAccountByGUID(acc.GUID);
                    if (account == null || account.LogInFlg == 0)
                    {
                        continue;
                    }
                    var req = new GetDordetiaInfoRequest(account.IsOtgCollaborate, account.GUID);
                    await req.OnExecuteAsync().ConfigureAwait(false);
                    if (req.ExceptionConnected != null)
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), Properties.Resources.errMessGetDordetiaInfoFail + req.ExceptionConnected.Message, account, "");
                        continue;
                    }
                    var res = (GetDordetiaInfoResponse)req.GetResponse();
                    res.Close();
                    Config.LastNoticeDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo);
                    // バルーンは後のものが前のものを消すので、新しいお知らせはまとめて 1 つで表示する
                    var texts = res.InfoList.Select(info => info.Text).Where(text => shownNotices.Add(text)).ToList();
                    if (texts.Count > 0)
                    {
                        Static.Instance.MainForm.ShowBalloon(ToolTipIcon.Info, Properties.Resources.AppName, string.Join("\n", texts));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }
    }
}
