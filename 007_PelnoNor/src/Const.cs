/*
 * Defines three string constants used as file-name extensions across the namespace.
 */
namespace PelnoNor;

public class Const
{
    public const string TEMP_FILE_EXT = ".__dordetia__";
    public const string CANCEL_FILE_EXT = ".__cncl__";
    public const string ERROR_FILE_EXT = ".__dcerr__";
}
