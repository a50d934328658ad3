/*
 * Download outcomes: NotRequired is 0 and the default, Required is 1, and ten Error_-prefixed
 * members follow, numbered 2 to 11.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RensaRex
{
	public enum DownloadProperty
	{
		NotRequired,
		Required,
		Error_Uploading,
		Error_Downloading,
		Error_NoMetaData,
		Error_Offline,
		Error_Canceled,
		Error_CanceleFailed,
		Error_LockOffline,
		Error_LockUploading,
		Error_LockDownloading,
		Error_Others
	}
}
