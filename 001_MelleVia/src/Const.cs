namespace MelleVia
{
    /// <summary>
    /// 定数定義用のクラスです。
    /// </summary>
    public class Const
    {
    }
}
