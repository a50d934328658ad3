/*
 * Declares ErrorReason, a finer list of 83 reasons with explicit int values running without gaps
 * from 0 to 82, next to ErrorCode in the same namespace.
 */
using System.Security.Cryptography.X509Certificates;

namespace Dordetia.Common
{
    /// <summary>
    /// Explicit values from 0 to 82. The numbers differ from RensaRex.ErrorReason, which has
    /// extra members such as IncompleteUploadPart. For example, InvalidCertiﬁcate is 18 here but 20
    /// there, so casting the integer between the two enums gives the wrong member.
    /// </summary>
    public enum ErrorReason : int
    {
        /// <summary>
        /// There is no None member, so a default or zeroed ErrorReason reads as EntityTooLarge and
        /// looks the same as an explicit EntityTooLarge.
        /// </summary>
        EntityTooLarge = 0,
        IncompleteBody = 1,
        BadDigest = 2,
        InvalidRequestHeader = 3,
        InvalidURI = 4,
        MalformedRequestBody = 5,
        MissingRequestHeader = 6,
        /// <summary>
        /// Members that share a name with ErrorCode do not share its number. KeyTooLong is 7 here
        /// but 5 in ErrorCode, so ErrorCode.KeyTooLong cast through int gives MalformedRequestBody
        /// here.
        /// </summary>
        KeyTooLong = 7,
        FirstHierarchyObjectTypeViolation = 8,
        DestinationIsSubfolder = 9,
        ValidationError = 10,
        PasswordPolicyViolationMinLength = 11,
        PasswordPolicyViolationMaxLength = 12,
        PasswordPolicyViolationMixAlphaNum = 13,
        PasswordPolicyViolationMixAlphaUpperLower = 14,
        PasswordPolicyViolationMixSymbol = 15,
        PasswordPolicyViolationSameLast = 16,
        PasswordPolicyViolationSameLoginId = 17,
        InvalidCertiﬁcate = 18,
        AccountLockout = 19,
        CertiﬁcateRequired = 20,
        EnvironmentLocked = 21,
        ComponentUnavailable = 22,
        DiskSpaceExceeded = 23,
        CabinetQuotaLimitExceeded = 24,
        InsufficientAccessRight = 25,
        LimitNumberExceeded = 26,
        ObjectLocked = 27,
        InvalidCsrfToken = 28,
        EnvironmentNotInitialized = 29,
        YakkanNotAgreed = 30,
        PasswordExpired = 31,
        RequestTimeTooSkewed = 32,
        IpAddressRestricted = 33,
        SignatureDoesNotMatch = 34,
        VirusDetected = 35,
        TooManyResults = 36,
        AdminOperationProhibited = 37,
        UserOperationProhibited = 38,
        FolderNotEmpty = 39,
        ObjectTypeUnmatch = 40,
        CompressibleSizeExceeded = 41,
        VersionCreatedByOthers = 42,
        DeletingCurrentVersionProhibited = 43,
        RestoringCurrentVersionFileProhibited = 44,
        NotMigratedFromV2 = 45,
        NotFound = 46,
        NoSuchBucket = 47,
        NoSuchParentNode = 48,
        NoSuchFile = 49,
        NoSuchObject = 50,
        NoSuchFolder = 51,
        NoSuchVersion = 52,
        MethodNotAllowed = 53,
        DeleteReserved = 54,
        ObjectAlreadyExists = 55,
        MissingContentLength = 56,
        PreconditionFailed = 57,
        UnsupportedMediaType = 58,
        InternalError = 59,
        VirusScanTimeOut = 60,
        VirusScanFailed = 61,
        StorageWriteFailed = 62,
        StorageReadFailed = 63,
        AuthenticationFailed = 64,
        UnderMaintenance = 65,
        ServerBusy = 66,
        TooManyRequests = 67,
        ExportFileCreateFailed = 68,
        ExportFileCreating = 69,
        InvalidKeyName = 70,
        NoSuchExportFile = 71,
        SubfolderExists = 72,
        DeletingCabinetProhibited = 73,
        AllContractGroupRequired = 74,
        ConfigurationNotAllowed = 75,
        ContactGroupAlreadyExists = 76,
        InvalidSerialKey = 77,
        NoSuchContactGroup = 78,
        NoSuchNode = 79,
        ChangePasswordNotAllowed = 80,
        OtsIdFederationProhibited = 81,
        /// <summary>
        /// 82 is the highest value. Casting any other int larger than 82 gives an unnamed value
        /// rather than an exception.
        /// </summary>
        OtsIdLoginRequired = 82
    }
}
