namespace Dordetia.Common
{
    /// <summary>
    /// 共通処理
    /// </summary>
    public static class Utils
    {
    }
}
