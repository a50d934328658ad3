/*
 * Flag states stored as integers: off 0, on 1, other 2.
 */
namespace MelleVia
{
    ///<summary>
    ///    フラグ種別クラス
    ///</summary>
    ///<!--ja
    ///フラグ種別列挙型
    ///ja-->
    public enum FlgType
    {
        OFF = 0,
        ON = 1,
        OTHER = 2,
    }
}
