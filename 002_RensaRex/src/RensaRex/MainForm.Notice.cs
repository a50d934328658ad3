namespace RensaRex
{
    public partial class MainForm
    {
        /// <summary>お知らせの確認(起動の 1 分後から 1 時間ごと。取得の間隔は NoticeService が NextNoticeHour で決める)</summary>
        private readonly System.Threading.Timer noticeTimer = new System.Threading.Timer(state => NoticeService.CheckNoticeAsync(), null, 60 * 1000, 60 * 60 * 1000);
    }
}
