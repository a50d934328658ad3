/*
 * Declares ErrorCode, a flat list of 34 error kinds with int as the underlying type and explicit
 * values running without gaps from 0 to 33.
 */
using System.Security.Cryptography.X509Certificates;

namespace Dordetia.Common
{
    /// <summary>
    /// None is 0, so a default or zeroed ErrorCode reads as None. Casting any int outside 0 to 33
    /// gives a value with no named member rather than throwing.
    /// </summary>
    public enum ErrorCode : int
    {
        None = 0,
        EntityTooLarge = 1,
        IncompleteBody = 2,
        InvalidDigest = 3,
        InvalidURI = 4,
        KeyTooLong = 5,
        MalformedXML = 6,
        MaxMessageLengthExceeded = 7,
        AccessDenied = 8,
        AccountLockout = 9,
        ContractLocked = 10,
        ExceedDiskSpace = 11,
        ExceedLimitNumber = 12,
        ExceedResourceDiskSpace = 13,
        PasswordExpired = 14,
        RequestTimeTooSkewed = 15,
        SignatureDoesNotMatch = 16,
        VirusDetected = 17,
        ObjectLocked = 18,
        ResourceUnavailable = 19,
        OperationNotAllowedByAdministrator = 20,
        NoSuchKey = 21,
        NoSuchBucket = 22,
        MethodNotAllowed = 23,
        DeleteReserved = 24,
        FolderNotEmpty = 25,
        ObjectAlreadyExists = 26,
        MissingContentLength = 27,
        PreconditionFailed = 28,
        InvalidRange = 29,
        InternalError = 30,
        NotImplemented = 31,
        ConnectionError = 32,
        Unkown = 33
    }
}
