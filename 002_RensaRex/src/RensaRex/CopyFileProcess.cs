/*
 * Turns a local file copy inside the account's synced folder into a server-side copy request and
 * keeps the local database records in step with it. ExecuteBeforeProcess checks the source and
 * destination on disk and in the database, and chooses to skip, retry, fall back to a plain
 * upload, or prepare the destination record. OnProcess sends a conditional copy request from the
 * source key to the destination key and maps each server error to Retry, End or Complete.
 * ExecuteAfterProcess writes the server metadata into the destination record, and it needs the
 * Etag, LastModified and ExecuteDate values that a successful OnProcess stores on the message.
 * Static.Instance.Copies holds pending copies, keyed by the destination path relative to the
 * account folder, and nearly every terminal path removes that entry.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Dordetia.Common;
using Dordetia.DB;
using RensaRex.Properties;

namespace RensaRex
{
	/// <summary>
	/// Copy job handled as an upload-type process. Every override casts the incoming Message to
	/// CopyMessage, so it must only receive copy messages.
	/// </summary>
	public class CopyFileProcess : Process
	{
		public CopyFileProcess()
		{
			// Sets the inherited process type to Upload.
			ptype = ProcessType.Upload;
		}

		/// <summary>
		/// Returns Err when the account is missing, when the server object does not match the local
		/// copy (after queuing a plain upload), or when a database write fails. Returns End for
		/// sources that are skipped on purpose, Retry whenever the local or database state is not
		/// ready yet, and Complete once the destination record has been inserted or updated.
		/// </summary>
		public override ProcEnd ExecuteBeforeProcess(Message msg)
		{
			Account account = Dordetia.DB.DataHelper.GetAccountByGUID(msg.Guid);
			if (account == null)
			{
				// Returns at once, with no log entry and without touching the Copies entry.
				return ProcEnd.Err;
			}

			// Both lookups use the source path: clntObject is the local record and svrObject is
			// the server-side record of the same file.
			ClntObject clntObject = Dordetia.DB.DataHelper.GetClntObjectByPathUpper(msg.Guid, ((CopyMessage)msg).SourcePath);
			SvrObject svrObject = Dordetia.DB.DataHelper.GetSvrObjectByPathUpper(msg.Guid, ((CopyMessage)msg).SourcePath);

			// The source is not yet in the local database. Hidden, system or empty sources end the
			// job for good; any other source waits for its record by retrying.
			if (clntObject == null)
			{
				FileAttributes fileAttributes = File.GetAttributes(((CopyMessage)msg).SourcePath);
				// If both Hidden and System are set, only the Hidden reason is logged, because the
				// inner checks form an if/else chain.
				if ((fileAttributes & FileAttributes.Hidden) == FileAttributes.Hidden || (fileAttributes & FileAttributes.System) == FileAttributes.System)
				{
					if ((fileAttributes & FileAttributes.Hidden) == FileAttributes.Hidden)
					{
						Log.Write(MethodBase.GetCurrentMethod(), "コピースキップ：(元ファイル:" + ((CopyMessage)msg).SourcePath + ")FileAttributes.Hidden", account, ((CopyMessage)msg).DistinationPath);
					}
					else if ((fileAttributes & FileAttributes.System) == FileAttributes.System)
					{
						Log.Write(MethodBase.GetCurrentMethod(), "コピースキップ：(元ファイル:" + ((CopyMessage)msg).SourcePath + ")FileAttributes.System", account, ((CopyMessage)msg).DistinationPath);
					}
					// Copies is keyed by the destination path relative to account.DordetiaFolder.
					// Dropping the key here means the skipped copy no longer counts as pending.
					if (Static.Instance.Copies.ContainsKey(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath)))
					{
						Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
					}
					return ProcEnd.End;
				}
				// Only regular files are checked for size. A zero-byte source file ends the job;
				// for example, copying a 0-byte notes.txt returns End after its Copies entry is
				// removed.
				if (!fileAttributes.HasFlag(FileAttributes.Directory) && new FileInfo(((CopyMessage)msg).SourcePath).Exists && new FileInfo(((CopyMessage)msg).SourcePath).Length == 0)
				{
					Log.Write(MethodBase.GetCurrentMethod(), "コピースキップ：(元ファイル:" + ((CopyMessage)msg).SourcePath + ")(fileInfo.Exists && fileInfo.Length == 0)", account, ((CopyMessage)msg).DistinationPath);
					if (Static.Instance.Copies.ContainsKey(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath)))
					{
						Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
					}
					return ProcEnd.End;
				}
				// The source exists on disk and is not hidden, system or empty, so its database
				// record is assumed to be still on the way and the job is retried.
				Log.Write(MethodBase.GetCurrentMethod(), "(sourceClntObject == null)", account, ((CopyMessage)msg).SourcePath);
				return ProcEnd.Retry;
			}

			Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messStart, "", account.ID, DateTime.Now,
				((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);

			// These values are captured inside a single try block, so any IO failure while reading
			// the destination or the source returns Retry instead of throwing.
			FileInfo fileInfo;
			long size;
			DateTime lastModified;
			DateTime lastAccess;
			DateTime lastCreate;
			string eTag;
			DateTime sourceClntObjectLastWriteTime;
			try
			{
				fileInfo = new FileInfo(((CopyMessage)msg).DistinationPath);
				// FileInfo.Length throws when the destination does not exist, which lands in the
				// catch below and returns Retry.
				size = fileInfo.Length;
				lastModified = fileInfo.LastWriteTime;
				lastAccess = fileInfo.LastAccessTime;
				lastCreate = fileInfo.CreationTime;
				// The ETag is computed from the destination's content hash and is compared below
				// with the ETag of the source's server object.
				eTag = Utils.CreateEtag(Utils.CreateFileHash(((CopyMessage)msg).DistinationPath));
				FileInfo fileInfo2 = new FileInfo(((CopyMessage)msg).SourcePath);
				// The source's last-write time is compared further down with the destination's. A
				// copy that kept its timestamp matches; a destination modified after copying does
				// not.
				sourceClntObjectLastWriteTime = fileInfo2.LastWriteTime;
			}
			catch (Exception ex)
			{
				Log.Write(MethodBase.GetCurrentMethod(), "ローカルシステムからファイル取得失敗", account, ((CopyMessage)msg).DistinationPath);
				Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				return ProcEnd.Retry;
			}

			if (!fileInfo.Exists)
			{
				Log.Write(MethodBase.GetCurrentMethod(), "(!distFileInfo.Exists)", account, ((CopyMessage)msg).DistinationPath);
				return ProcEnd.Retry;
			}
			string objectId;
			try
			{
				// The string "0" is the failure value of GetFileObjectID and is handled the same
				// as an exception: the job is retried.
				objectId = Dordetia.Common.Utils.GetFileObjectID(((CopyMessage)msg).DistinationPath);
				if ("0".Equals(objectId))
				{
					Log.Write(MethodBase.GetCurrentMethod(), "GetFileObjectID失敗", account, ((CopyMessage)msg).DistinationPath);
					return ProcEnd.Retry;
				}
			}
			catch (Exception ex)
			{
				Log.Write(MethodBase.GetCurrentMethod(), "GetFileObjectID失敗", account, ((CopyMessage)msg).DistinationPath);
				Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				return ProcEnd.Retry;
			}

			// Creates is keyed by file object ID. This removes any pending create entry for the
			// destination, so the copy is its only tracked entry in that map.
			if (Static.Instance.Creates.ContainsKey(objectId))
			{
				Static.Instance.Creates.Remove(objectId);
			}

			// Queues folder-creation messages for any destination ancestors the view does not know
			// yet. This runs before the parent lookup below, whatever the outcome of the job.
			CheckAndCreateParentFolder(account.GUID, msg.Guid, ((CopyMessage)msg).DistinationPath);
			// canRestCopy decides between a server-side copy and falling back to a plain upload.
			// For example, a local size of 1024 against a server size of 1024, with equal ETags
			// and equal write times, keeps it true; a server size of 2048 makes it false.
			bool canRestCopy = true;

			// A zero-byte destination skips the size and ETag comparison but is still subject to
			// the last-write-time check below.
			if (size == 0L)
			{
				canRestCopy = true;
				Log.Write(MethodBase.GetCurrentMethod(), "仮想ファイル", account, fileInfo.FullName);
			}
			else if (svrObject != null)
			{
				// Size is a long?. A null server size never equals the local size, so it also
				// clears canRestCopy: for example, null against 512 counts as a mismatch.
				if (svrObject.Size != (long?)size)
				{
					canRestCopy = false;
					Log.Write(MethodBase.GetCurrentMethod(), "サイズ不一致:" + svrObject.Size.ToString() + "::" + size.ToString(), account, fileInfo.FullName);
				}
				else if (svrObject.Etag != eTag)
				{
					canRestCopy = false;
					Log.Write(MethodBase.GetCurrentMethod(), "ETAG不一致:" + svrObject.Etag + "::" + eTag, account, fileInfo.FullName);
				}
			}
			//最終更新日時が異なる
			if (sourceClntObjectLastWriteTime != lastModified)
			{
				canRestCopy = false;
				Log.Write(MethodBase.GetCurrentMethod(), "最終更新日不一致:" + sourceClntObjectLastWriteTime.ToString() + "::" + lastModified.ToString(), account, fileInfo.FullName);
			}
			int autoFlg = 0;
			// The parent directory is upper-cased for the path-upper lookup.
			string path = Path.GetDirectoryName(((CopyMessage)msg).DistinationPath).ToUpper();
			ClntObject distParentClntObject = Dordetia.DB.DataHelper.GetClntObjectByPathUpper(msg.Guid, path);
			// The destination's parent folder is not in the database yet, so this branch always
			// ends in Retry. Before that, it may re-point the message at a recently created
			// sibling folder.
			if (distParentClntObject == null)
			{
				// ペーストした短いネームのフォルダ傘下でペーストされた長いネームのフォルダ作成が失敗した場合、
				// ペーストされた長いネームのフォルダに直接ペーストした形になってしまうので回避の為の処置
				// (結局優先度の低いファイルアップロードからやり直しになるため、
				// 作成要求の優先度は下がるがHTTP400エラーは回避できる)
				if (!System.IO.Directory.Exists(path))
				{
					// The parent directory is also missing on disk, so the sibling folders under
					// the grandparent are scanned for a fresh folder that holds a file with the
					// same name.
					string parentPath = Path.GetDirectoryName(path);
					DirectoryInfo[] parentDirs;
					try
					{
						var parentDirInfo = new DirectoryInfo(parentPath);
						parentDirs = parentDirInfo.GetDirectories();
					}
					catch (Exception ex)
					{
						Log.Write(MethodBase.GetCurrentMethod(), "DirectoryInfo失敗", account, parentPath);
						Log.WriteException(MethodBase.GetCurrentMethod(), ex);
						return ProcEnd.Retry;
					}

					// 親もディレクトリか？
					foreach (DirectoryInfo dir in parentDirs)
					{
						string distDir = dir.FullName;
						DateTime dtCreate;
						FileInfo[] subFiles;
						try
						{
							// Any IO failure here abandons the rest of the scan and retries the
							// whole job.
							dtCreate = System.IO.Directory.GetCreationTime(distDir);
							subFiles = dir.GetFiles(System.IO.Path.GetFileName(((CopyMessage)msg).DistinationPath));
						}
						catch (Exception ex)
						{
							Log.Write(MethodBase.GetCurrentMethod(), "dtCreate/subFiles失敗", account, distDir);
							Log.WriteException(MethodBase.GetCurrentMethod(), ex);
							return ProcEnd.Retry;
						}

						// Only sibling folders created within the last 20 seconds and holding a file
						// with the destination's name qualify; for
						// example, one created at 10:00:00 matches until 10:00:20. The message is
						// re-pointed into that folder and its Copies entry is re-keyed under the
						// new relative destination, so later lookups by path find this message.
						if (dtCreate.AddSeconds(20) >= DateTime.Now && subFiles != null && subFiles.Length > 0)
						{
							((CopyMessage)msg).DistinationPath = Path.Combine(distDir, Path.GetFileName(((CopyMessage)msg).DistinationPath));
							// By this point DistinationPath already points into the sibling
							// folder, so the Remove clears any entry under the new key before the
							// message is stored there.
							Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
							Static.Instance.Copies.Add(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath), msg);
						}
					}
				}
				// The job retries even after being re-pointed, so the next attempt looks up the
				// new parent folder.
				Log.Write(MethodBase.GetCurrentMethod(), "(distParentClntObject == null)", account, ((CopyMessage)msg).DistinationPath);
				return ProcEnd.Retry;
			}

			// A parent record marked deleted (DelFlg 1) also retries; the copy waits until the
			// parent's state changes.
			if (distParentClntObject.DelFlg == 1)
			{
				Log.Write(MethodBase.GetCurrentMethod(), "(distParentClntObject.DelFlg == (int)FlgType.ON)", account, ((CopyMessage)msg).DistinationPath);
				return ProcEnd.Retry;
			}
			// The parent's AutoFlg is passed on to a destination record inserted further down.
			autoFlg = distParentClntObject.AutoFlg;

			// The server copy reads from the source's server key, so the source must have a server
			// record with a nonzero UploadFlg.
			if (svrObject == null || svrObject.UploadFlg == 0)
			{
				Log.Write(MethodBase.GetCurrentMethod(), "(sourceSvrObject == null || sourceSvrObject.UploadFlg == (int)FlgType.OFF)", account, ((CopyMessage)msg).SourcePath);
				return ProcEnd.Retry;
			}
			ClntObject distClntObject = Dordetia.DB.DataHelper.GetClntObjectByPathUpper(msg.Guid, ((CopyMessage)msg).DistinationPath);
			// Only a live destination record (DelFlg 0) is examined; a deleted record is treated
			// as if there were none.
			if (distClntObject != null && distClntObject.DelFlg == 0)
			{
				// A nonzero ProcFlg with a possible server copy returns Complete when the message
				// has been retried before, and Retry on its first pass. When canRestCopy is false,
				// the branch only logs and falls through to the upload fallback.
				if (distClntObject.ProcFlg != 0)
				{
					if (!canRestCopy)
					{
						Log.Write(MethodBase.GetCurrentMethod(), "(!canRestCopy)(distClntObject.ProcFlg != (int)FlgType.OFF)", account, ((CopyMessage)msg).DistinationPath);
					}
					else
					{
						if (msg.RetryCounter > 0)
						{
							return ProcEnd.Complete;
						}
						Log.Write(MethodBase.GetCurrentMethod(), "(distClntObject.ProcFlg != (int)FlgType.OFF)", account, ((CopyMessage)msg).DistinationPath);
						return ProcEnd.Retry;
					}
				}
				else
				{
					// A ProcFlg of 0 leads to a rewrite of the record through UpdateProcAndAuto,
					// which keeps its current AutoFlg and passes 0.
					Dordetia.DB.DataHelper.UpdateProcAndAuto(msg.Guid, distClntObject.ID, distClntObject.AutoFlg, 0L);
				}
			}

			// The server object does not match the local copy. The destination is queued as an
			// ordinary file upload that carries its own last-write time, and the copy job itself
			// ends with Err.
			if (!canRestCopy)
			{
				#region 登録、ワークスペースより手動でペーストしたとき システム日付がスルーされるので
				// ファイル作成日がWebSystemに登録されパートリプレイスがかからない
				string distPath = ((CopyMessage)msg).DistinationPath;

				// 最終更新日
				DateTime lastWriteTime = DateTime.Now;
				try
				{
					// The destination's last-write time is read again here. If that read fails,
					// the job retries rather than queuing an upload without a time.
					FileInfo _info = new FileInfo(distPath);
					lastWriteTime = _info.LastWriteTime;
				}
				catch (Exception ex)
				{
					Log.Write(MethodBase.GetCurrentMethod(), "FileInfo取得失敗(_path)", account, distPath);
					Log.WriteException(MethodBase.GetCurrentMethod(), ex);
					return ProcEnd.Retry;
				}
				// objectid取得
				string _fileObjectId = string.Empty;
				try
				{
					_fileObjectId = Dordetia.Common.Utils.GetFileObjectID(distPath);
					if ("0".Equals(_fileObjectId))
					{
						Log.Write(MethodBase.GetCurrentMethod(), "fileObjectID取得失敗(_path)", account, distPath);
						return ProcEnd.Retry;
					}
				}
				catch (Exception ex)
				{
					Log.Write(MethodBase.GetCurrentMethod(), "fileObjectID取得失敗(_path)", account, distPath);
					Log.WriteException(MethodBase.GetCurrentMethod(), ex);
					return ProcEnd.Retry;
				}

				// The fallback message holds the destination path, the FILE type, the object ID
				// and the local last-write time, and it goes to Thread4Upload through Add.
				CreateMessage createMessage = new CreateMessage();
				createMessage.Path = distPath;
				createMessage.ObjectType = ObjectType.FILE;
				createMessage.ObjectID = _fileObjectId;
				createMessage.LastModified = lastWriteTime;

				Static.Instance.Thread4Upload.Add(createMessage);
				#endregion
				// The copy is logged as failed with the file-not-exist message, although the
				// content still goes out through the upload queued above.
				Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Resources.errMessFileNotExist, account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
				Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
				return ProcEnd.Err;
			}

			// clntObject更新
			if (distClntObject != null && distClntObject.DelFlg == 0)
			{
				// The record takes the local timestamps and the server size, where a null size
				// becomes 0. If fewer than one row is updated, the copy ends with Err and its
				// Copies entry is removed.
				if (DataHelper.UpdateObjectData(msg.Guid, distClntObject.ID, lastModified, lastAccess, eTag, svrObject.Size.HasValue ? svrObject.Size.Value : 0L, FlgType.ON) < 1L)
				{
					Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
					Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
					return ProcEnd.Err;
				}
			}
			else
			{
				// The relative key uses forward slashes, the form used for server keys elsewhere
				// in this class.
				string relativeKey = Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath).Replace("\\", "/");
				CopyMessage copyMessage = (CopyMessage)msg;
				string distObjectId;
				try
				{
					distObjectId = Dordetia.Common.Utils.GetFileObjectID(copyMessage.DistinationPath);
					if ("0".Equals(distObjectId))
					{
						Log.Write(MethodBase.GetCurrentMethod(), "fileObjectID取得失敗", account, copyMessage.DistinationPath);
						return ProcEnd.Retry;
					}
				}
				catch (Exception ex)
				{
					Log.Write(MethodBase.GetCurrentMethod(), "fileObjectID取得失敗", account, copyMessage.DistinationPath);
					Log.WriteException(MethodBase.GetCurrentMethod(), ex);
					return ProcEnd.Retry;
				}
				
				// A zero return from InsertFileData is treated as a failed insert. The new record
				// takes the server ETag and size, plus the parent's AutoFlg captured above.
				if (InsertFileData(copyMessage.DistinationPath, relativeKey, lastCreate, lastModified, lastAccess,
						svrObject.Etag, svrObject.Size.HasValue ? svrObject.Size.Value : 0L,
						autoFlg, distObjectId, account.GUID) == 0L)
				{
					Log.Write(MethodBase.GetCurrentMethod(), "(objectId == 0)", account, copyMessage.DistinationPath);
					Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
					Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
					return ProcEnd.Err;
				}
			}

			// On Complete the Copies entry is left in place; OnProcess removes it on every path
			// that finishes the copy.
			return ProcEnd.Complete;
		}

		/// <summary>
		/// Walks up from distPath and queues folder-create messages for ancestors that have no live
		/// view record. Ancestors are queued before descendants because the recursive call comes
		/// before AddEx.
		/// </summary>
		private void CheckAndCreateParentFolder(string accountGuid, string msgGuid, string distPath)
		{
			string path;
			string parentId;
			try
			{
				path = Path.GetDirectoryName(distPath);
				parentId = Utils.GetFileObjectID(path);
				// A "0" object ID gets one more try after a 500 ms pause. If it fails again, the
				// failure is logged and the method carries on with "0" as the folder's ObjectID.
				if ("0".Equals(parentId))
				{
					// retry
					try
					{
						System.Threading.Thread.Sleep(500);
					}
					catch (Exception)
					{
					}
					parentId = Utils.GetFileObjectID(path);
					if ("0".Equals(parentId))
					{
						Log.Write(MethodBase.GetCurrentMethod(), "fileObjectID取得失敗", null, distPath);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write(MethodBase.GetCurrentMethod(), "fileObjectID取得失敗", null, distPath);
				Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				// An exception while reading the parent's ID stops the walk, so no folder is
				// queued from this level upward.
				return;
			}

			VwObject vwObject = DataHelper.GetVWObjectByPathUpper(msgGuid, path);
			//待ち状態にしたいのでVwObjectがなれない場合にのみ作成
			if (vwObject == null || vwObject.ClntDelFlg == 1)
			{
				CheckAndCreateParentFolder(accountGuid, msgGuid, path);
				CreateMessage createMessage = new CreateMessage();
				// 親がない→階層メッセージにする
				createMessage.ObjectType = ObjectType.FOLDER;
				createMessage.Path = path;
				createMessage.Guid = accountGuid;
				createMessage.Date = DateTime.Now;
				createMessage.ObjectID = parentId;

				Static.Instance.Thread4Upload.AddEx(createMessage);
			}
		}

		/// <summary>
		/// Clears the destination record's proc flag by calling UpdateProc with 0, and always
		/// reports Complete.
		/// </summary>
		protected override ProcEnd RetryProcessRecovery(Message msg)
		{
			ClntObject clntObject = Dordetia.DB.DataHelper.GetClntObjectByPathUpper(msg.Guid, ((CopyMessage)msg).DistinationPath);
			DataHelper.UpdateProc(msg.Guid, clntObject.ID, 0L);
			return ProcEnd.Complete;
		}

		/// <summary>
		/// Checks that the source and destination records are usable, then issues a conditional
		/// server-side copy. Success or 409 ObjectAlreadyExists returns Complete. Retryable errors
		/// return Retry until the retry count reaches 2. Other failures return End after
		/// RecoveryOnError.
		/// </summary>
		public override async Task<ProcEnd> OnProcess(Message msg)
		{
			// Err is the default; each path below either returns directly or overwrites this
			// value.
			ProcEnd procEnd = ProcEnd.Err;
			Account account = DataHelper.GetAccountByGUID(msg.Guid);
			DateTime startDate = DateTime.Now;
			MethodBase currentMethod = MethodBase.GetCurrentMethod();
			VwObject sourceVwObject = null;
			try
			{
				ClntObject sourceClntObject = DataHelper.GetClntObjectByPathUpper(msg.Guid, ((CopyMessage)msg).SourcePath);
				// A missing source or destination record, or a source marked deleted, ends with
				// Err. The user is sent the already-deleted message and the Copies entry is
				// removed.
				if (sourceClntObject == null)
				{
					Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Resources.errMessFileAlreadyDeleted, account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
					ErrorData.SendError(Resources.errMessFileAlreadyDeleted, ((CopyMessage)msg).DistinationPath);
					Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
					return ProcEnd.Err;
				}
				ClntObject distClntObject = DataHelper.GetClntObjectByPathUpper(msg.Guid, ((CopyMessage)msg).DistinationPath);
				if (distClntObject == null)
				{
					Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Resources.errMessFileAlreadyDeleted, account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
					ErrorData.SendError(Resources.errMessFileAlreadyDeleted, ((CopyMessage)msg).DistinationPath);
					Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
					return ProcEnd.Err;
				}
				VwObject distVwObject = Dordetia.DB.DataHelper.GetVwObjectByID(msg.Guid, distClntObject.ID);
				// The destination counts as new when it has no view record, is client-deleted, or
				// has not been uploaded. This decides between IfNoneMatch and IfMatch on the
				// request below.
				bool newFile = distVwObject == null || distVwObject.ClntDelFlg != 0 || distVwObject.UploadFlg == 0;
				long fileSize = 0L;
				if (distVwObject != null && distVwObject.SvrSize != null)
				{
					fileSize = distVwObject.SvrSize.Value;
				}

				if (sourceClntObject.DelFlg != 0)
				{
					Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Resources.errMessFileAlreadyDeleted, account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
					ErrorData.SendError(Resources.errMessFileAlreadyDeleted, ((CopyMessage)msg).DistinationPath);
					Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
					return ProcEnd.Err;
				}
				string sourcePath = sourceClntObject.Path;
				string distPath = distClntObject.Path;
				string sourceKey = Utils.MakeRelativePath(account.DordetiaFolder, sourcePath).Replace("\\", "/");
				string distKey = Utils.MakeRelativePath(account.DordetiaFolder, distPath).Replace("\\", "/");
				// Folder keys end in "/" on both sides so that they address folder objects.
				if (sourceClntObject.FolderFlg == 1)
				{
					sourceKey += "/";
					distKey += "/";
				}
				// Temporary file names and destinations missing on disk end with End rather than
				// Err, after the user has been notified.
				if (Utils.IsTempFileName(distPath))
				{
					Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
					ErrorData.SendError(Resources.errMessSystemError, ((CopyMessage)msg).DistinationPath);
					Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
					return ProcEnd.End;
				}
				if (!File.Exists(distPath))
				{
					Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Resources.errMessFileNotExist, account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
					ErrorData.SendError(Resources.errMessFileNotExist, ((CopyMessage)msg).DistinationPath);
					Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
					return ProcEnd.End;
				}
				Utils.SplitPath(distKey, out var parentKey, out var _);
				if (parentKey.StartsWith("/"))
				{
					parentKey = parentKey.TrimStart('/');
				}
				parentKey += "/";
				// Keys longer than 255 characters are rejected; for example, a 256-character
				// destination key ends the job with Err.
				if (distKey.Length > 255)
				{
					Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Resources.errMessTooLongKey, account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
					ErrorData.SendError(Resources.errMessTooLongKey, ((CopyMessage)msg).DistinationPath);
					Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
					return ProcEnd.Err;
				}
				// RenameSources is keyed by absolute path. A newer rename re-points the message,
				// but distKey was built earlier, so only the later logging, cleanup and recovery
				// use the renamed path.
				if (Static.Instance.RenameSources.ContainsKey(((CopyMessage)msg).DistinationPath))
				{
					RenameMessage renameMessage = (RenameMessage)Static.Instance.RenameSources[((CopyMessage)msg).DistinationPath];
					if (renameMessage.Date > msg.Date)
					{
						((CopyMessage)msg).DistinationPath = renameMessage.DistinationPath;
					}
				}
				// The destination record's size sets the request timeout through
				// GetTimeoutFromSize.
				fileSize = (long)distClntObject.Size.Value;
				bool retry_Copy_flag = false;                           // true:キャッシュなし状態で証明書エラー発生再試行用
				// The loop repeats only through the certificate-error continue, which
				// retry_Copy_flag allows once, so at most two requests are sent.
				while (true)
				{
					try
					{
						PutObjectCopyRequest putObjectCopyRequest = new PutObjectCopyRequest(account.IsOtgCollaborate, account.BucketName, distKey, account.GUID);
						// The copy source takes the form "/bucket/key", and both parts are
						// URL-encoded.
						putObjectCopyRequest.XDordetiaCopySource = "/" +
							WebConst.URLEncode(account.BucketName) + "/" +
							WebConst.URLEncode(sourceKey);
						sourceVwObject = Dordetia.DB.DataHelper.GetVwObjectByID(msg.Guid, sourceClntObject.ID);
						// Quoting the source's server ETag in the If-Match makes the copy
						// conditional on the server source being unchanged since the view record
						// was read.
						if (!string.IsNullOrEmpty(sourceVwObject.SvrEtag))
						{
							putObjectCopyRequest.XDordetiaCopySourceIfMatch = "\"" + sourceVwObject.SvrEtag + "\"";
						}
						if (newFile)
						{
							// For a new destination, If-None-Match "*" keeps the copy from
							// overwriting an object that already exists. Otherwise the request is
							// tied to the destination's known ETag, and it carries no condition
							// when that ETag is empty.
							putObjectCopyRequest.IfNoneMatch = "*";
						}
						else if (!string.IsNullOrEmpty(distVwObject.SvrEtag))
						{
							putObjectCopyRequest.IfMatch = "\"" + distVwObject.SvrEtag + "\"";
						}
						putObjectCopyRequest.SetTimeOut(GetTimeoutFromSize(fileSize));
						await putObjectCopyRequest.OnExecuteAsync();
						if (putObjectCopyRequest.ExceptionConnected != null)
						{
							// A connection exception stored by the request is rethrown, so
							// WebExceptions go through the handler below and other exceptions go
							// to the outer catch.
							throw putObjectCopyRequest.ExceptionConnected;
						}
						((PutObjectCopyResponse)putObjectCopyRequest.GetResponse()).Close();
						// These message fields are what ExecuteAfterProcess writes into the
						// destination record.
						msg.Etag = sourceVwObject.SvrEtag;
						msg.LastModified = Dordetia.Common.Utils.DateTimeOf(sourceVwObject.SvrLastModifyDate);
						msg.ExecuteDate = DateTime.Now;
						Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
						return ProcEnd.Complete;
					}
					catch (WebException ex)
					{
						//証明書の期限切れエラー再試行対応
						if (ex.Message.Contains("証明書") && !retry_Copy_flag)
						{
							Account account2 = DataHelper.GetAccountByGUID(msg.Guid);
							if (account2 != null && !string.IsNullOrEmpty(account2.CertificationPassword) && !string.IsNullOrEmpty(account2.CertificationFile))
							{
								retry_Copy_flag = true;
								continue;
							}
						}
						string errMess = "";
						HttpWebResponse httpWebResponse = ex.Response as HttpWebResponse;
						// A response that ErrorData does not treat as an error provisionally
						// counts as Complete; the classification below can still override that.
						if (httpWebResponse != null && !ErrorData.IsErrorResponse(httpWebResponse))
						{
							procEnd = ProcEnd.Complete;
						}
						// The error response is parsed through PutObjectResponse to get the server
						// ErrorCode that is compared below.
						DordetiaResponseBase dordetiaResponseBase = new PutObjectResponse(ex);
						string xDordetiaRequestId;
						if (httpWebResponse != null)
						{
							xDordetiaRequestId = httpWebResponse.Headers["x-dordetia-request-id"];
							httpWebResponse.Close();
						}
						else
						{
							xDordetiaRequestId = string.Empty;
						}
						WebExceptionType webExceptionType = Utils.CheckErrorTypeAndRetry(ex);
						// Network and retryable errors both map to Retry with the network error
						// message.
						if (webExceptionType == WebExceptionType.NetworkError || webExceptionType == WebExceptionType.RetryError)
						{
							Log.Write(MethodBase.GetCurrentMethod(), (webExceptionType == WebExceptionType.NetworkError) ? "NetworkError" : "RetryError", account, ((CopyMessage)msg).DistinationPath);
							errMess = Resources.errMessNetworkError;
							procEnd = ProcEnd.Retry;
						}
						if (webExceptionType == WebExceptionType.NetworkError)
						{
							errMess = Resources.errMessNetworkError;
							procEnd = ProcEnd.Retry;
						}
						else if (ex.Status == WebExceptionStatus.ProtocolError)
						{
							// ObjectAlreadyExists on a 409 is handled like success: the source's
							// server ETag and modified time are recorded and the job completes.
							if (httpWebResponse.StatusCode == HttpStatusCode.Conflict && dordetiaResponseBase.ErrorCode.Equals(ErrorCode.ObjectAlreadyExists.ToString()))
							{
								// 複製処理はそのままで良いが、コピー元とコピー先のserver情報は最新情報で更新する
								msg.Etag = sourceVwObject.SvrEtag;
								msg.LastModified = Dordetia.Common.Utils.DateTimeOf(sourceVwObject.SvrLastModifyDate);
								msg.ExecuteDate = DateTime.Now;
								Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
								return ProcEnd.Complete;
							}
							else if ((httpWebResponse.StatusCode == HttpStatusCode.Forbidden && dordetiaResponseBase.ErrorCode.Equals(ErrorCode.ObjectLocked.ToString())) || httpWebResponse.StatusCode == HttpStatusCode.PreconditionFailed)
							{
								ErrorData.SendError(Utils.GetMessageFromWebException(ex), ((CopyMessage)msg).DistinationPath);
								Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
								RecoveryOnError(account, ((CopyMessage)msg).DistinationPath);
								Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
								procEnd = ProcEnd.End;
							}
							else
							{
								// AccessDenied returns immediately with End after notifying the
								// user and running recovery.
								if (httpWebResponse.StatusCode == HttpStatusCode.Forbidden && dordetiaResponseBase.ErrorCode.Equals(ErrorCode.AccessDenied.ToString()))
								{
									ErrorData.SendError(Resources.errMessAccessDenied, ((CopyMessage)msg).DistinationPath);
									Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Resources.errMessAccessDenied, account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
									RecoveryOnError(account, ((CopyMessage)msg).DistinationPath);
									Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
									procEnd = ProcEnd.End;
                                    return procEnd;
                                }
								// SignatureDoesNotMatch and PasswordExpired are logged and
								// recovered without a user notification; every other code also
								// notifies the user.
								if (!dordetiaResponseBase.ErrorCode.Equals(ErrorCode.SignatureDoesNotMatch.ToString()) && !dordetiaResponseBase.ErrorCode.Equals(ErrorCode.PasswordExpired.ToString()))
								{
									ErrorData.SendError(Utils.GetMessageFromWebException(ex), ((CopyMessage)msg).DistinationPath);
								}
								Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
								RecoveryOnError(account, ((CopyMessage)msg).DistinationPath);
								Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
								procEnd = ProcEnd.End;
							}
						}
						else
						{
							errMess = Utils.GetMessageFromWebException(ex);
							procEnd = ProcEnd.Retry;
						}
						// Retry turns into End once RetryCounter is 2 or more. For example, a
						// network error with a counter of 1 returns Retry, while the same error
						// with a counter of 2 notifies the user, runs recovery and returns End.
						if (procEnd == ProcEnd.Retry && msg.RetryCounter >= 2)
						{
							ErrorData.SendError(errMess, ((CopyMessage)msg).DistinationPath);
							Log.Write(MethodBase.GetCurrentMethod(), "リトライ最大回数超過", account, ((CopyMessage)msg).DistinationPath);
							Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, errMess, account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
							RecoveryOnError(account, ((CopyMessage)msg).DistinationPath);
							Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
							procEnd = ProcEnd.End;
						}
						return procEnd;
					}
				}
			}
			catch (Exception ex2)
			{
				// Any other exception, including a failed database lookup, ends the job with End
				// after it is logged, the user is notified and recovery runs.
				Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Utils.GetMessageFromWebException(ex2), account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
				Log.WriteException(MethodBase.GetCurrentMethod(), ex2);
				ErrorData.SendError(Utils.GetMessageFromWebException(ex2), ((CopyMessage)msg).DistinationPath);
				RecoveryOnError(account, ((CopyMessage)msg).DistinationPath);
				Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath));
				procEnd = ProcEnd.End;
			}
			return procEnd;
		}

		/// <summary>
		/// Writes the server metadata from OnProcess into the destination record and notifies the
		/// shell about the file and its folder, whether or not that write succeeds.
		/// </summary>
		public override ProcEnd ExecuteAfterProcess(Message msg)
		{
			Dordetia.Common.Account account = Dordetia.DB.DataHelper.GetAccountByGUID(msg.Guid);
			// The database key uses forward slashes and has any leading slash trimmed.
			string path = Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath).Replace("\\", "/");
			if (path.StartsWith("/"))
			{
				path = path.TrimStart('/');
			}
			long folderFlg = 1L;
			long fileStatus = 1L;
			try
			{
				FileInfo fileInfo = new FileInfo(((CopyMessage)msg).DistinationPath);
				DateTime lastAccess = fileInfo.LastAccessTime;
				ClntObject clntObjectByPathUpper = DataHelper.GetClntObjectByPathUpper(msg.Guid, ((CopyMessage)msg).DistinationPath);
				long distSize = (long)clntObjectByPathUpper.Size.Value;
				bool isErr = false;
				// A destination that has since disappeared only has its proc flag cleared; the
				// method still logs success and returns Complete.
				if (!fileInfo.Exists)
				{
					Dordetia.DB.DataHelper.UpdateProc(msg.Guid, clntObjectByPathUpper.ID, 0L);
				}
				else if (fileInfo.Length == 0L && distSize != 0L)
				{
					// A zero-byte local file with a nonzero recorded size uses the overload with
					// an extra trailing 0. The recorded size, not the local length, is what gets
					// written.
					isErr = 0 > Dordetia.DB.DataHelper.UpdateSvrFromWebPart(clntObjectByPathUpper.ID, path, 0L, msg.LastModified, msg.Etag, distSize, folderFlg, fileStatus, lastAccess, msg.ExecuteDate, msg.Guid, 0L);
					if (isErr)
					{
						Log.Write(MethodBase.GetCurrentMethod(), "(distFileInfo.Length == 0 && distSize != 0)UpdateSvrFromWebPart失敗", account, ((CopyMessage)msg).DistinationPath);
					}
				}
				else
				{
					isErr = 0 > Dordetia.DB.DataHelper.UpdateSvrFromWebPart(clntObjectByPathUpper.ID, path, 0L, msg.LastModified, msg.Etag, distSize, folderFlg, fileStatus, lastAccess, msg.ExecuteDate, msg.Guid);
					if (isErr)
					{
						Log.Write(MethodBase.GetCurrentMethod(), "(else)UpdateSvrFromWebPart失敗", account, ((CopyMessage)msg).DistinationPath);
					}
				}
				// A negative return from UpdateSvrFromWebPart counts as failure and gives End,
				// with a system-error log entry.
				if (isErr)
				{
					Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
					return ProcEnd.End;
				}
			}
			catch (Exception ex)
			{
				Log.Write(MethodBase.GetCurrentMethod(), "distFileInfo取得失敗", account, ((CopyMessage)msg).DistinationPath);
				Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
				// Clearing the proc flag after a failure is best-effort: an exception here is only
				// logged, and End is still returned.
				try
				{
					ClntObject clntObjectByPathUpper = DataHelper.GetClntObjectByPathUpper(msg.Guid, ((CopyMessage)msg).DistinationPath);
					Dordetia.DB.DataHelper.UpdateProc(msg.Guid, clntObjectByPathUpper.ID, 0L);
				}
				catch (Exception ex2)
				{
					Log.Write(MethodBase.GetCurrentMethod(), "UpdateProc失敗", account, ((CopyMessage)msg).DistinationPath);
					Log.WriteException(MethodBase.GetCurrentMethod(), ex2);
				}
				return ProcEnd.End;
			}
			finally
			{
				// The finally block runs on both the failure returns and the success path, so the
				// shell is always notified of the destination and its parent directory.
				FormUtils.SHChangeNotify(8192u, ((CopyMessage)msg).DistinationPath);
				FormUtils.SHChangeNotify(4096u, Path.GetDirectoryName(((CopyMessage)msg).DistinationPath));
			}
			Log.WriteOperation(Resources.OperationTypeCopyFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, ((CopyMessage)msg).DistinationPath, ((CopyMessage)msg).SourcePath);
			return ProcEnd.Complete;
		}

		/// <summary>
		/// Stores the destination's absolute path, its slash-form relative key and the source path,
		/// which goes into OptionalData.
		/// </summary>
		protected override void SaveJobData(Message msg, JobData jobdata)
		{
			jobdata.Type = 4;
			jobdata.Path = ((CopyMessage)msg).DistinationPath;
			Account account = Dordetia.DB.DataHelper.GetAccountByGUID(msg.Guid);
			jobdata.Key = Utils.MakeRelativePath(account.DordetiaFolder, ((CopyMessage)msg).DistinationPath).Replace("\\", "/");
			jobdata.OptionalData = ((CopyMessage)msg).SourcePath;
			jobdata.Direction = 1;
		}

		/// <summary>
		/// Marks the destination's record deleted if one exists, then calls SafeDeleteOldFile for
		/// the target with the temp folder. A false result is only logged.
		/// </summary>
		private void RecoveryOnError(Account account, string targetPath)
		{
			ClntObject clntObject = Dordetia.DB.DataHelper.GetClntObjectByPathUpper(account.GUID, targetPath);
			if (clntObject != null)
			{
				Dordetia.DB.DataHelper.UpdateDeleteFlg(account, clntObject.ID);
			}
			if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, account.GUID, targetPath))
			{
				Log.Write(MethodBase.GetCurrentMethod(), "ファイルの安全な削除失敗", account, targetPath);
			}
		}
	}
}
