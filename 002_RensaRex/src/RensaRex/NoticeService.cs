using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dordetia.Common;
using Dordetia.DB;

namespace RensaRex
{
    /// <summary>
    /// お知らせ(サービス情報API: ?dordetiaNotice)を取得し、まだ表示していないものをバルーンで表示します。
    /// </summary>
    public static class NoticeService
    {
        /// <summary>表示済みのお知らせ(本文)</summary>
        private static readonly HashSet<string> shownNotices = new HashSet<string>();

        /// <summary>
        /// 前回の取得(LastNoticeDate)から NextNoticeHour 時間たっていれば、ログイン中のアカウントでお知らせを取得し、
        /// 表示していないお知らせを 1 件ずつバルーンで表示します(設定 IsNoticeDisplay が false なら何もしない)。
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
                    foreach (var info in res.InfoList)
                    {
                        if (shownNotices.Add(info.Text))
                        {
                            Static.Instance.MainForm.ShowBalloon(ToolTipIcon.Info, Properties.Resources.AppName, info.Text);
                        }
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
