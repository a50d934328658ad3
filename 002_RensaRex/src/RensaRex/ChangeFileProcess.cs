/*
 * Uploads a changed local file to the server in three steps and keeps the local database records
 * in line with the result. ExecuteBeforeProcess checks the client record, the file on disk and the
 * server's live ETag, then stores a new hash-based ETag together with the previous one on the
 * client record. OnProcess copies the file to a temp path, hashes the copy and PUTs it with
 * If-Match on the last known server ETag. It passes its results to ExecuteAfterProcess through
 * msg.Etag and msg.LastModified, and ExecuteAfterProcess writes them into the server-side record.
 * On failure, RecoveryOnError moves or copies the file aside and may recreate it, and
 * RestorePreprocessingDbUpdate writes the client record's OldEtag back to undo the earlier ETag
 * update.
 */
namespace RensaRex
{
	using RensaRex.Properties;
	using Dordetia.Common;
	using Dordetia.DB;
	using System;
	using System.IO;
	using System.Net;
	using System.Reflection;
	using System.Threading;
	using System.Threading.Tasks;

	public class ChangeFileProcess : Process
	{
		/// <summary>
		/// Shell change-notification event passed to FormUtils.SHChangeNotify with a folder path,
		/// both after CreateUnmanagedFile registers a file and after ExecuteAfterProcess finishes.
		/// </summary>
		private const uint SHCNE_UPDATEDIR = 0x1000;
		/// <summary>
		/// Passed with a single file path, sent by ExecuteAfterProcess alongside the folder event
		/// so the file and its parent folder both get a refresh notice.
		/// </summary>
		private const uint SHCNE_UPDATEITEM = 0x2000;

		public ChangeFileProcess()
		{
			// Tags the process as an upload; SaveJobData likewise records JobDirection.Upload for
			// the job.
			ptype = Process.ProcessType.Upload;
		}
		/// <summary>
		/// Pre-check that decides whether the upload should run and prepares the client record. It
		/// returns Err for a missing account or record, a deleted record, an unreadable file or a
		/// detected conflict. It returns End when nothing needs uploading and Retry for transient
		/// states such as a busy record or an unreachable server. It returns Complete after the
		/// client record update succeeds, or when a retried job finds the record already flagged.
		/// </summary>
		public override ProcEnd ExecuteBeforeProcess(Message msg)
		{
			ProcEnd result = ProcEnd.Retry;
			Account account = DataHelper.GetAccountByGUID(msg.Guid);
			// Without an account there is no account ID to log against, so the job fails before
			// any operation log entry is written.
			if (account == null) return ProcEnd.Err;
			Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messStart, "", account.ID, DateTime.Now, msg.Path, "");
			// The client record supplies the flags and ETags that every later check in this method
			// reads.
			ClntObject clntobject = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
			if (clntobject == null)
			{
				//処理をスキップするだけ
				return ProcEnd.Err;
			}

			// A non-zero ProcFlg means the record is already marked in progress. On the first
			// attempt the job goes back with Retry; once msg.RetryCounter is above zero the same
			// state returns Complete, so a retried job moves on instead of waiting on the flag
			// again. For example, RetryCounter 0 gives Retry and RetryCounter 1 gives Complete.
			if (clntobject.ProcFlg != 0)
			{
				if (msg.RetryCounter > 0)
				{
					return ProcEnd.Complete;
				}
				Log.Write(MethodInfo.GetCurrentMethod(), "clntobject.ProcFlg != (int)FlgType.OFF", account, msg.Path);
				return ProcEnd.Retry;
			}

			// Conflict-flagged records need no upload and are logged as a success. Records that
			// also carry UnmanagedFlg 1 skip this exit and fall through to the checks below.
			if (clntobject.ConflictFlg == 1 && clntobject.UnmanagedFlg != 1)
			{
				Log.Write(MethodInfo.GetCurrentMethod(), "アップロード不要競合ファイル(成功)", account, msg.Path);
				Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path, "");
				return ProcEnd.End;
			}

			FileInfo info;
			FileInfoData fileinfo;
			long length;
			DateTime lastWriteTime;
			DateTime lastAccessTime;
			// Size and timestamps are read once here, and the database update at the end of the
			// method stores the values seen at this point.
			try
			{
				info = new FileInfo(msg.Path);
				if (info == null)
				{
					Log.Write(MethodInfo.GetCurrentMethod(), "FileInfo==null", account, msg.Path);
					return ProcEnd.Retry;
				}
				// A file that has vanished since the change was queued ends the job with a failure
				// entry instead of retrying.
				if (!info.Exists)
				{
					Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessFileNotExist, account.ID, DateTime.Now, msg.Path, "");
					return ProcEnd.End;
				}

				fileinfo = new FileInfoData(info);

				length = fileinfo.Length;
				lastWriteTime = fileinfo.LastWriteTime;
				lastAccessTime = fileinfo.LastAccessTime;
			}
			catch (Exception ex)
			{
				// Any exception while reading file metadata is treated as transient and retried.
				Log.Write(MethodInfo.GetCurrentMethod(), "FileInfo取得失敗", account, msg.Path);
				Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
				return ProcEnd.Retry;
			}

			// Parent folder path, used only when an empty file is registered as an unmanaged
			// record.
			string parentpath = System.IO.Path.GetDirectoryName(msg.Path);

			// The server record holds the ETag from the last sync. It is compared with the live
			// server ETag further down.
			SvrObject svrobject = DataHelper.GetSvrObjectByPathUpper(msg.Guid, msg.Path);
			// Zero-byte files take a separate path, controlled by Config.UploadEmptyFile.
			if (length == 0)
			{
				//0バイトファイル
				if (!Dordetia.Common.Config.UploadEmptyFile)
				{
					// With empty uploads disabled and a non-empty server ETag on record, the
					// server already has content for this path. The record is reset through
					// UpdateObjectAfterSyncRecreate and the job ends as a success without
					// uploading; a failed reset is only logged.
					if (svrobject != null && svrobject.Etag != null && !string.IsNullOrEmpty(svrobject.Etag))
					{
						if (!DataHelper.UpdateObjectAfterSyncRecreate(msg.Guid, clntobject.ID, msg.Path))
						{
							Log.Write(MethodInfo.GetCurrentMethod(), "UpdateObjectAfterSyncRecreate失敗", account, msg.Path);
						}
						Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path, "");
                        return ProcEnd.End;
					}
					// With no server copy on record, the empty file is registered as a conflict,
					// unmanaged record, the user gets the zero-byte notice, and the job ends.
					CreateUnmanagedFile(msg, ref result, account, parentpath, fileinfo);
					//通知
                    ErrorData.SendError(Resources.errMessUploadZeroByte, msg.Path);
					Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessUploadZeroByte, account.ID, DateTime.Now, msg.Path, "");
					return ProcEnd.End;
				}
				else
				{
					//オフラインに保存する場合は、サーバーとの同期をあきらめる
					if (clntobject.AutoFlg == 0)
					{
						// With empty uploads allowed, records with AutoFlg 0 are reset and end
						// with a zero-byte failure entry. Records with any other AutoFlg continue
						// and upload the empty file.
						if (!DataHelper.UpdateObjectAfterSyncRecreate(msg.Guid, clntobject.ID, msg.Path))
						{
							Log.Write(MethodInfo.GetCurrentMethod(), "UpdateObjectAfterSyncRecreate(clntobject.AutoFlg)失敗", account, msg.Path);
						}
						Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessUploadZeroByte, account.ID, DateTime.Now, msg.Path, "");
                        return ProcEnd.End;
					}
				}
			}

			// Deleted records are not uploaded. This check runs after the zero-byte handling, so
			// an empty file on a deleted record can still end through the branches above.
			if (clntobject.DelFlg == (int)FlgType.ON)
			{
				Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessFileAlreadyDeleted, account.ID, DateTime.Now, msg.Path, "");
				return ProcEnd.Err;
			}
			string s_relativepath = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path);

			// The hash of the live file becomes the new ETag stored by the database update at the
			// end of the method.
			string strHash = "";
			try
			{
				strHash = Utils.CreateFileHash(msg.Path);
			}
			catch (UnauthorizedAccessException)
			{
				// A file that cannot be read for hashing is moved to the escape folder, or copied
				// there if the move fails, and the job fails with an error notice. Only
				// UnauthorizedAccessException is caught here, so other exceptions from hashing
				// reach the caller.
				if (MoveFileToEscapeFolder(account, msg.Path))
				{
				}
				else
				{
					Log.Write(MethodInfo.GetCurrentMethod(), "MoveFileToEscapeFolder失敗", account, msg.Path);
					if (CopyFileToEscapeFolder(account, msg.Path))
					{
					}
					else
					{
						Log.Write(MethodInfo.GetCurrentMethod(), "CopyFileToEscapeFolder失敗", account, msg.Path);
					}
				}
                ErrorData.SendError(Resources.errMessShellExecuteFail05, msg.Path);

				Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessShellExecuteFail05, account.ID, DateTime.Now, msg.Path, "");
				return ProcEnd.Err;
			}
			string strEtag = "";
			try
			{
				// Blocks on the HEAD request. Because .Result wraps failures in an
				// AggregateException, the handler below classifies ex.InnerException rather than
				// ex itself.
				strEtag = GetServerEtag(account, clntobject).Result;
			}
			catch (Exception ex)
			{
				Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
				// サーバーに届かないときは、ほかのアップロードと同じく届くようになるまで待ってリトライ
				WebExceptionType type = Utils.CheckErrorTypeAndRetry(ex.InnerException as WebException);
				// Network and retryable errors give Retry. Any other classification is reported to
				// the user and fails the job.
				if (type == WebExceptionType.NetworkError || type == WebExceptionType.RetryError)
				{
					return ProcEnd.Retry;
				}
				string strMsg = Utils.GetMessageFromWebException(ex);
				Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, strMsg, account.ID, DateTime.Now, msg.Path, "");
				ErrorData.SendError(strMsg, msg.Path);
				return ProcEnd.Err;
			}
			// A live server ETag that differs from the one recorded at the last sync means the
			// server copy changed since then. The local edit is then treated as a conflict and
			// handed to RecoveryOnError.
			if (!strEtag.Equals(svrobject.Etag))
			{
				string msgLog = string.Format("(サーバーのETAG[{0}] != SVR_OBJECT.ETAG[{1}])のため競合を検出", strEtag, svrobject.Etag);
				Log.Write(MethodInfo.GetCurrentMethod(), msgLog, account, msg.Path);
				Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMsgUpdatedFileConflictDetected, account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Resources.errMsgUpdatedFileConflictDetected, msg.Path);
				RecoveryOnError(account, msg.Path, ErrorStatus.CONFLICT);
				return ProcEnd.Err;
			}

			string OldEtag = string.Empty;
			// The server record must match either the client ETag or the client's previous ETag,
			// and whichever matches becomes OldEtag. For example, server A with client Etag A
			// gives OldEtag A. Server A with client Etag B and OldEtag A gives OldEtag A. Server A
			// with client Etag B and OldEtag C is a conflict.
			if (!svrobject.Etag.Equals(clntobject.Etag))
			{
				if (!svrobject.Etag.Equals(clntobject.OldEtag))
				{
					string msgLog = string.Format("(SVR_OBJECT.ETAG[{0}] != CLNT_OBJECT.ETAG[{1}] && SVR_OBJECT.ETAG[{2}] != CLNT_OBJECT.OLD_ETAG[{3}])のため競合を検出", svrobject.Etag, clntobject.Etag, svrobject.Etag, clntobject.OldEtag);
					Log.Write(MethodInfo.GetCurrentMethod(), msgLog, account, msg.Path);
					Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMsgUpdatedFileConflictDetected, account.ID, DateTime.Now, msg.Path, "");
                    ErrorData.SendError(Resources.errMsgUpdatedFileConflictDetected, msg.Path);
                    RecoveryOnError(account, msg.Path, ErrorStatus.CONFLICT);
                    return ProcEnd.Err;
				}
				OldEtag = clntobject.OldEtag;
			}
			else
			{
				OldEtag = clntobject.Etag;
			}

			// Stores the hash-based ETag of the current content alongside OldEtag, size and
			// timestamps, and passes FlgType.ON as the flag. OnProcess later checks the server
			// ETag against this OldEtag, and RestorePreprocessingDbUpdate writes OldEtag back when
			// the upload is abandoned.
			long result2 = DataHelper.UpdateObjectDataWithOldEtag(msg.Guid, clntobject.ID, lastWriteTime, lastAccessTime, Utils.CreateEtag(strHash), OldEtag, length, FlgType.ON);
			// The file ID update runs only if the first update touched a row. A zero or negative
			// count from either call leaves result2 below 1, which fails the job with a system
			// error.
			if (result2 > 0L)
			{
				result2 = DataHelper.UpdateFsFileidbyId(clntobject.ID, msg.ObjectID, account.GUID);
			}
			if (result2 < 1L)
			{
                ErrorData.SendError(Resources.errMessSystemError, msg.Path);
				Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, msg.Path, "");
				return ProcEnd.Err;
			}
			else
			{
                return ProcEnd.Complete;
            }
		}

		/// <summary>
		/// Registers a file that the server does not have as a new client record flagged as
		/// conflict and unmanaged, with its auto flag taken from the parent folder. res changes
		/// only when the parent is marked deleted or is missing, through JudgeResByParentFolder. A
		/// parent without write permission moves the file to the escape folder and returns with res
		/// unchanged.
		/// </summary>
		private void CreateUnmanagedFile(Message msg, ref ProcEnd res, Account account, string parentpath, FileInfoData fi)
		{
			FlgType autoFlg = FlgType.OFF;
			// The parent's view record decides three things: whether the parent is marked deleted,
			// which AutoFlg the new record inherits, and whether writing is allowed.
			VwObject parentobject = DataHelper.GetVWObjectByPathUpper(account.GUID, parentpath);
			if (parentobject != null)
			{
				//親フォルダの削除フラグを確認
				if (parentobject.ClntDelFlg == (int)FlgType.ON)
				{
					Log.Write(MethodBase.GetCurrentMethod(), "FsCreateMessage:parent del flg==1:{0},{1}", account, msg.Path);
					res = JudgeResByParentFolder(parentpath);
					return;
				}

				//自動保存フラグを取得
				autoFlg = (FlgType)parentobject.AutoFlg;

				//親フォルダへの書き込み権限を確認
				if (parentobject.CanWrite != 1)
				{
					//書き込み権限なし
					if (fi.Exists())
					{
						//退避フォルダへの移動
						MoveFileToEscapeFolder(account, msg.Path);
					}
                    ErrorData.SendError(Resources.errMessAccessDenied, msg.Path);
					Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessAccessDenied, account.ID, DateTime.Now, msg.Path, "");
					return;
				}
			}
			else
			{
				//親フォルダの情報が取れない場合、リトライ
				res = JudgeResByParentFolder(parentpath);
				Log.Write(MethodInfo.GetCurrentMethod(), "FsCreateMessage:parent not found", account, msg.Path);
				return;
			}

			// The object key is the path relative to the account folder with backslashes turned
			// into slashes; for example, a\b.txt becomes a/b.txt.
			string key = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace("\\", "/");

			// The record is inserted with a null ETag, since no server copy exists. The returned
			// ID feeds the two flag updates that follow, and their failures are only logged.
			long clntobjId = InsertFileData(msg.Path, key, fi.CreationTime, fi.LastWriteTime, fi.LastAccessTime, null, fi.Length, (long)autoFlg, fi.objectID, account.GUID);

			if (0 > DataHelper.UpdateConflictFile(clntobjId, account.GUID))
			{
				Log.Write(MethodInfo.GetCurrentMethod(), "(UpdateConflictFile)DB処理(競合ファイル)失敗", account, msg.Path);
			}

			if (0 > DataHelper.UpdateUnmanagedFile(clntobjId, true, account.GUID))
			{
				Log.Write(MethodInfo.GetCurrentMethod(), "(UpdateUnmanagedFile)DB処理(管理外ファイル)失敗", account, msg.Path);
			}
			// Asks the shell to refresh the containing folder so the newly flagged file is picked
			// up there.
			FormUtils.SHChangeNotify(SHCNE_UPDATEDIR, System.IO.Path.GetDirectoryName(msg.Path));
		}

		/// <summary>
		/// Picks a result from whether the parent folder still exists on disk. A missing folder
		/// gives Err; an existing folder, or any exception while checking, gives Retry.
		/// </summary>
		private ProcEnd JudgeResByParentFolder(string parentPathUpper)
		{
			try
			{
				DirectoryInfo dirInfo = new DirectoryInfo((parentPathUpper));
				if (!dirInfo.Exists)
				{
					return ProcEnd.Err;
				}
				return ProcEnd.Retry;
			}
			catch (Exception ex)
			{
				Log.Write(MethodInfo.GetCurrentMethod(), "(DirectoryInfo)失敗", null, parentPathUpper);
				Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
				return ProcEnd.Retry;
			}
		}

		/// <summary>
		/// Sends a HEAD request for the client record's key and returns the server's ETag with its
		/// quotes removed; a quoted value "abc" becomes abc. A connection exception stored on the
		/// request is rethrown, so the caller sees a faulted task.
		/// </summary>
		private async Task<string> GetServerEtag(Account account, ClntObject clntobject)
		{
			string strServerEtag = "";
			HeadObjectRequest request = new HeadObjectRequest(account.IsOtgCollaborate, account.BucketName, clntobject.Key, account.GUID);
			await request.OnExecuteAsync();
			if (request.ExceptionConnected != null) throw request.ExceptionConnected;
			HeadObjectResponse response = (HeadObjectResponse)request.GetResponse();
			strServerEtag = response.ETag.Replace("\"", "");
			response.Close();
			return strServerEtag;
		}

		/// <summary>
		/// Recovery for a retried job does no work and reports Complete.
		/// </summary>
		protected override ProcEnd RetryProcessRecovery(Message msg)
		{
			return ProcEnd.Complete;
		}

		/// <summary>
		/// パスを指定してコンテンツをアップロードします
		/// </summary>
		public override async Task<ProcEnd> OnProcess(Message msg)
		{
			// Default result. Only the WebException handler in the upload loop assigns it before
			// the final return; every other path returns directly.
			ProcEnd result = ProcEnd.Err;
			DateTime beginTime = DateTime.Now;

			MethodBase mb = MethodBase.GetCurrentMethod();
			// Records are read fresh here, so clntobj carries whatever OldEtag the pre-check
			// stored, which RestorePreprocessingDbUpdate writes back on the give-up paths.
			Account account = DataHelper.GetAccountByGUID(msg.Guid);

			ClntObject clntobj = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
			SvrObject svrobj = DataHelper.GetSvrObjectByPathUpper(msg.Guid, msg.Path);

			//ローカルDBレコードが消えていればここで処理終了
			if (clntobj == null || svrobj == null)
			{
				Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessFileAlreadyDeleted, account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Resources.errMessFileAlreadyDeleted, msg.Path);
                RestorePreprocessingDbUpdate(account, clntobj);
                return ProcEnd.End;
            }

            // Size of the server copy. It is compared with the temp copy's length so that
            // unchanged content is not uploaded again.
            long? svrobjSize = svrobj.Size;

            // A record that has been marked deleted or in conflict since the pre-check ends the
            // job, and the pre-check's ETag change is rolled back.
            if (clntobj.DelFlg != (int)(FlgType.OFF) || clntobj.ConflictFlg != (int)(FlgType.OFF))
            {
                Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessFileAlreadyDeleted, account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Resources.errMessFileAlreadyDeleted, msg.Path);
                RestorePreprocessingDbUpdate(account, clntobj);
                return ProcEnd.End;
            }

            string key = clntobj.Key;            //object key
            string directory;
            string fname;
            Utils.SplitPath(key, out directory, out fname);
            if (directory.StartsWith("/"))
            {
                directory = directory.TrimStart(new char[] { '/' });
            }
            directory = directory + "/";

            // The upload reads from a temp copy for this path and account instead of the original,
            // so the hashed bytes and the sent bytes come from the same snapshot even if the
            // original keeps changing.
            string tempFullpath = Utils.GetTempFileNameForTempDirectory(msg.Path, account);

            // Temporary files end the job: the ETag change is rolled back and the in-progress flag
            // is cleared, and a failed flag reset is only logged.
            if (Utils.IsTempFileName(msg.Path))//一時ファイルならアップロードを中止する
            {
                Log.Write(mb, "\t一時ファイルです。処理を中止します。", null, "");
                RestorePreprocessingDbUpdate(account, clntobj);
                long resultId = DataHelper.UpdateProc(msg.Guid, clntobj.ID, (long)FlgType.OFF);
                if (0 > resultId)
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "(Utils.IsTempFileName(msg.Path))処理中フラグOFF失敗", account, msg.Path);
                }
                Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessTemporaryFile, account.ID, DateTime.Now, msg.Path, "");
                return ProcEnd.End;
            }

            // A missing file is checked again after one second, and only a file that is absent
            // both times ends the job, with the same rollback and flag reset as above.
            if (!File.Exists(msg.Path))
            {
                Thread.Sleep(1000);
                if (!File.Exists(msg.Path))
                {
					//ファイルが消えていたら処理終了
					RestorePreprocessingDbUpdate(account, clntobj);
					long resultId = DataHelper.UpdateProc(msg.Guid, clntobj.ID, (long)FlgType.OFF);
					if (0 > resultId)
					{
						Log.Write(MethodInfo.GetCurrentMethod(), "(!File.Exists)処理中フラグOFF失敗", account, msg.Path);
					}
					Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessFileNotExist, account.ID, DateTime.Now, msg.Path, "");
                    return ProcEnd.End;
                }
            }

            // The original file's write time is captured before copying. It is sent as the content
            // modification time and becomes msg.LastModified on success.
            DateTime msgPathLastWrite;
            try
            {
                FileInfo fi = new FileInfo(msg.Path);
                msgPathLastWrite = fi.LastWriteTime;
            }
            catch (Exception ex)
            {
                Log.Write(MethodInfo.GetCurrentMethod(), "msgPathLastWrite取得失敗", account, msg.Path);
                Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                return ProcEnd.Retry;
            }

			//★★★ ここからファイル操作 ★★★

            try
            {
                // File.Copy without overwrite throws if tempFullpath already exists, which lands
                // in the catch and retries. Setting Normal clears attributes copied from the
                // source, such as read-only, so the temp file can be deleted later.
                File.Copy(msg.Path, tempFullpath);
                File.SetAttributes(tempFullpath, FileAttributes.Normal);
            }
            catch (Exception ex)
            {
                // A partial copy is removed before retrying, and the next attempt makes a fresh
                // copy.
                if (File.Exists(tempFullpath))
                {
                    if (!Utils.SafeDeleteFile(tempFullpath))
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "(Exception)ファイル削除失敗", account, tempFullpath);
                    }
                }
                Log.Write(MethodInfo.GetCurrentMethod(), "File.Copy/SetAttributes失敗", account, msg.Path);
                Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                return ProcEnd.Retry;
            }

            string hash;
            string currentEtag;
            long ContentLength;
            // Hash, ETag and length all come from the temp copy, so they describe exactly the
            // bytes that will be sent. ContentMD5 later carries the same hash.
            try
            {
                FileInfo finfo = new FileInfo(tempFullpath);

                hash = Utils.CreateFileHash(tempFullpath);
                currentEtag = Utils.CreateEtag(hash);
                ContentLength = finfo.Length;            //ファイルサイズ
            }
            catch (Exception ex)
            {
                if (File.Exists(tempFullpath))
                {
                    if (!Utils.SafeDeleteFile(tempFullpath))
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "(ファイルのハッシュ計算/サイズ取得)ファイル削除失敗", account, tempFullpath);
                    }
                }
                Log.Write(MethodInfo.GetCurrentMethod(), "(ファイルのハッシュ計算/サイズ取得)失敗", account, msg.Path);
                Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                return ProcEnd.Retry;
            }

            //ファイルが変更されていない場合はアップロードを行わない
            if (svrobj != null && svrobj.Etag == currentEtag
                && svrobjSize == ContentLength)
            {
                // Content that matches the server copy in both ETag and size needs no upload. The
                // server's ETag and modification date are copied into msg so ExecuteAfterProcess
                // records the existing server state.
                if (!Utils.SafeDeleteFile(tempFullpath))
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "(ファイルが変化していない)ファイル削除失敗", account, tempFullpath);
                }
                msg.Etag = svrobj.Etag;
                msg.LastModified = Utils.DateTimeOf(svrobj.LastModifyDate);
                return ProcEnd.Complete;
            }

            // Files above 2147483646 bytes are not uploaded. This branch and the key-length branch
            // below both report the error and try RecoveryOnError, roll back the ETag only if
            // recovery succeeded, delete the temp copy, clear the in-progress flag and return End.
            if (ContentLength > 2147483646)
            {                 //サイズ配信不可
                Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessUploadSizeOver, account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Resources.errMessUploadSizeOver, msg.Path);
                if (RecoveryOnError(account, msg.Path, ErrorStatus.NONE))
                {
                    RestorePreprocessingDbUpdate(account, clntobj);
                }
                if (!Utils.SafeDeleteFile(tempFullpath))
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "(ContentLength > Const.HTTP_MAX_FILESIZE)ファイル削除失敗", account, tempFullpath);
                }

                long ressss = DataHelper.UpdateProc(msg.Guid, clntobj.ID, 0);
                if (0 > ressss)
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "(ContentLength > Const.HTTP_MAX_FILESIZE)処理中フラグOFF失敗", account, msg.Path);
                }
                return ProcEnd.End;
            }
            // Keys longer than 255 characters are rejected in the same way.
            if (key.Length > 255)
            {         //キー長さオーバー
                Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessTooLongKey, account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Resources.errMessTooLongKey, msg.Path);
                if (RecoveryOnError(account, msg.Path, ErrorStatus.NONE))
                {
                    RestorePreprocessingDbUpdate(account, clntobj);
                }
                if (!Utils.SafeDeleteFile(tempFullpath))
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "(key.Length > Const.HTTP_MAX_KEYLENGTH)ファイル削除失敗", account, tempFullpath);
                }

                long ressss = DataHelper.UpdateProc(msg.Guid, clntobj.ID, 0);
                if (0 > ressss)
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "(key.Length > Const.HTTP_MAX_KEYLENGTH)処理中フラグOFF失敗", account, msg.Path);
                }
                return ProcEnd.End;
            }

            bool ParentFolderCreateRequest = false;
            // The parent folder's server record is found by the client's DirectoryID. A missing
            // record, or UploadFlg 0, means the folder may not exist on the server yet.
            SvrObject dirsvrobj = DataHelper.GetSvrObjectByID(msg.Guid, (long)clntobj.DirectoryID);
            if (dirsvrobj == null)
            {//親の情報がない場合はアップロード失敗の可能性あり
                ParentFolderCreateRequest = true;
            }
            else
            {
                if (dirsvrobj.UploadFlg == 0)
                {//未アップロード状態
                    Log.WriteDebug(mb, "親フォルダが未アップロードです。確認を行います。");
                    ParentFolderCreateRequest = true;
                }
            }
            // Queues a folder-create job for the parent on the upload thread and retries this
            // change. Each later pass checks the parent again, so the file is sent only once the
            // parent's server record shows it uploaded.
            if (ParentFolderCreateRequest)
            {//親フォルダのアップロードを依頼
                string parentPath = Path.GetDirectoryName(msg.Path);

                CreateMessage pm = new CreateMessage();
                pm.ObjectType = ObjectType.FOLDER;
                pm.Path = parentPath;
                pm.Guid = msg.Guid;
                pm.Date = DateTime.Now;

                // An object ID of "0" is only logged; the create message is queued with it anyway.
                string objectIDForCreate = Utils.GetFileObjectID(parentPath);
                if ("0".Equals(objectIDForCreate))
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "objectID = " + "0", null, parentPath);
                }
                pm.ObjectID = objectIDForCreate;

                Static.Instance.Thread4Upload.Add(pm);

                return ProcEnd.Retry;
            }

            //ファイルリモート競合
            if (!svrobj.Etag.Equals(clntobj.OldEtag))
            {
                // The server record must still match the OldEtag stored by the pre-check. If it
                // does not, the server copy has moved on and the change is handled as a conflict;
                // the temp copy is not part of this branch's cleanup.
                string msgLog = string.Format("((SVR_OBJECT.ETAG[{0}] != CLNT_OBJECT.OLD_ETAG[{1}])のため競合を検出", svrobj.Etag, clntobj.OldEtag);
                Log.Write(MethodInfo.GetCurrentMethod(), msgLog, account, msg.Path);
                Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMsgUpdatedFileConflictDetected, account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Resources.errMsgUpdatedFileConflictDetected, msg.Path);
                if (RecoveryOnError(account, msg.Path, ErrorStatus.CONFLICT))
                {
                    RestorePreprocessingDbUpdate(account, clntobj);
                }
                long ressss = DataHelper.UpdateProc(msg.Guid, clntobj.ID, 0);
                if (0 > ressss)
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "(ContentLength > Const.HTTP_MAX_FILESIZE)処理中フラグOFF失敗", account, msg.Path);
                }
                return ProcEnd.End;
            }

            // Allows one extra pass through the loop after a certificate error. It is set once, so
            // a second certificate failure is handled like any other WebException.
            bool retry_flag = false;
            while (true)
            {
                bool keepTempCopy = false;
                try
                {
                    //アップロードリクエストの生成
                    PutObjectRequest req = new PutObjectRequest(
                        account.IsOtgCollaborate,
                        account.BucketName,
                        key,
                        account.GUID);
                    req.ContentMD5 = hash;

                    req.XDordetiaObjectType = DordetiaObjectType.FILE;

                    if (!String.IsNullOrEmpty(svrobj.Etag))
                    {
                        Log.WriteDebug(mb, string.Format("\t次サーババージョンからの更新ファイルを指定します。{0}", svrobj.Etag));
                        // Under HTTP rules, If-Match with the quoted server ETag makes the PUT
                        // conditional. If the server object changed since the last sync, the
                        // request is refused with a status such as 412 Precondition Failed, which
                        // the handler below treats as a conflict. With an empty server ETag the
                        // PUT is unconditional.
                        req.IfMatch = "\"" + svrobj.Etag + "\"";
                    }
                    req.XDordetiaContentLastModified = msgPathLastWrite;

                    // Disabling Expect: 100-continue sends the headers and body together instead
                    // of waiting for an interim 100 response first.
                    req.Request.ServicePoint.Expect100Continue = false;
                    req.ContentLength = ContentLength;

                    //ファイルサイズに応じてタイムアウト値を変える
                    req.SetTimeOut(GetTimeoutFromSize(ContentLength));

                    PutObjectResponse res = null;

                    // The temp copy is opened with FileShare.None, so no other process can open it
                    // while the body is streamed. The stream is disposed before the response ETag
                    // is checked.
                    using (FileStream fs = new FileStream(tempFullpath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        req.SetBodyStream(fs);
                        // Every failure, whether from the send or from the stored connection
                        // exception, is parked on req.ExceptionConnected and rethrown in finally.
                        // It therefore leaves the using block and reaches the WebException or
                        // general handlers below.
                        try
                        {
                            await req.OnExecuteAsync();
                            if (req.ExceptionConnected != null) { throw req.ExceptionConnected; } else { res = (PutObjectResponse)req.GetResponse(); }
                        }
                        catch (Exception ex)
                        {
                            req.ExceptionConnected = ex;
                        }
                        finally
                        {
                            if (req.ExceptionConnected != null) throw req.ExceptionConnected;
                        }
                    }

                    // The ETag returned by the server must equal the locally computed one. A
                    // mismatch is reported as a system error, the pre-check's ETag change is
                    // undone, the in-progress flag is cleared and the job fails.
                    if (currentEtag != res.ETag.Replace("\"", ""))
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "currentEtag != res.ETag", account, msg.Path);
                        //通知Sysメッセージ
                        ErrorData.SendError(Resources.errMessSystemError, msg.Path);
                        Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, msg.Path, "");
                        RestorePreprocessingDbUpdate(account, clntobj);
                        if (!Utils.SafeDeleteFile(tempFullpath))
                        {
                            Log.Write(MethodInfo.GetCurrentMethod(), "(currentEtag != res.ETag.Replace)ファイル削除失敗", account, tempFullpath);
                        }

                        long ressss = DataHelper.UpdateProc(msg.Guid, clntobj.ID, 0);
                        if (0 > ressss)
                        {
                            Log.Write(MethodInfo.GetCurrentMethod(), "(currentEtag != res.ETag.Replace)処理中フラグOFF失敗", account, msg.Path);
                        }
                        try { res.Close(); } catch { }
                        return ProcEnd.Err;
                    }

                    // These two values are what ExecuteAfterProcess writes into the server record.
                    msg.Etag = currentEtag;
                    msg.LastModified = req.XDordetiaContentLastModified;
                    if (!Utils.SafeDeleteFile(tempFullpath))
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "(msg.LastModified後)ファイル削除失敗", account, tempFullpath);
                    }
                    try { res.Close(); } catch { }
                    return ProcEnd.Complete;
                }
                catch (WebException ex)
                {
                    // A WebException whose message contains the certificate wording retries once.
                    // It does so only when the re-read account currently holds both a certificate
                    // password and a certificate file.
                    if (ex.Message.Contains("証明書") && retry_flag == false)
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "証明書エラー(retry)", account, msg.Path);
                        Account nowaccount = DataHelper.GetAccountByGUID(msg.Guid);
                        if (
                            nowaccount != null &&
                            !string.IsNullOrEmpty(nowaccount.CertificationPassword)
                            && !string.IsNullOrEmpty(nowaccount.CertificationFile)
                        ){
                            retry_flag = true;
                            keepTempCopy = true;
                            continue;
                        }
                    }
                    string msgError = "";
                    // errRes is null when the exception carries no HTTP response.
                    var errRes = ex.Response as HttpWebResponse;
                    var errResponse = new PutObjectResponse(ex);

                    if (errRes != null)
                    {
                        string requestid = errRes.Headers["x-dordetia-request-id"] == null ? string.Empty : errRes.Headers["x-dordetia-request-id"];
                        try { errRes.Close(); } catch { }
                    }
                    else
                    {
                        string requestid = string.Empty;
                        Log.Write(MethodInfo.GetCurrentMethod(), "_res == null:リクエストを投げているか要チェック", null, "");
                        // The first response-less failure records the retry count at which it
                        // happened. A later 409 or 412 at a higher retry count is then returned as
                        // Complete. For example, no response at RetryCounter 0 stores 0, and a 412
                        // at RetryCounter 1 returns Complete.
                        if (!msg.IsReceiveNullResponce)
                        {
                            msg.IsReceiveNullResponce = true;
                            msg.RetryConuntReceiveNullResponce = msg.RetryCounter;
                        }
                    }

                    // Network and retryable errors are first marked for Retry with the network
                    // error message, and the branches below then refine the result by status.
                    WebExceptionType type = Utils.CheckErrorTypeAndRetry(ex);
                    if (type == WebExceptionType.NetworkError || type == WebExceptionType.RetryError)
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(),
                            type == WebExceptionType.NetworkError ? "NetworkError" : "RetryError",
                            account, msg.Path);

                        msgError = Resources.errMessNetworkError;
                        result = ProcEnd.Retry;
                    }
                    // A network error deletes the temp copy immediately. A later attempt makes a
                    // new copy from the original file.
                    if (type == WebExceptionType.NetworkError)
                    {
                        //ネットワークエラーの場合に分かりやすくするので
                        msgError = Resources.errMessNetworkError;
                        result = ProcEnd.Retry;
                        //このエラーの場合は確実に処理中。ファイルを削除
                        if (!Utils.SafeDeleteFile(tempFullpath))
                        {
                            Log.Write(MethodInfo.GetCurrentMethod(), "(type == WebExceptionType.NetworkError)ファイル削除失敗", account, tempFullpath);
                        }
                    }
                    else if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        //変更の競合
                        if (errRes.StatusCode == HttpStatusCode.Conflict || errRes.StatusCode == HttpStatusCode.PreconditionFailed)
                        {
                            if (msg.IsReceiveNullResponce && msg.RetryConuntReceiveNullResponce < msg.RetryCounter)
                            {
                                Log.Write(MethodInfo.GetCurrentMethod(), "Nullレスポンス後の競合発生", account, msg.Path);
                                //レスポンスが返ってこなかったエラーの後に
                                //競合エラーが発生した場合は成功として処理する
                                return ProcEnd.Complete;
                            }
                        }
                        //オブジェクトロック(もしくは、ステージエラー、編集者以下)
                        if ((errRes.StatusCode == HttpStatusCode.Forbidden && errResponse.ErrorCode.Equals(ErrorCode.ObjectLocked.ToString()))
                            || (errRes.StatusCode == HttpStatusCode.PreconditionFailed
                            || errRes.StatusCode == HttpStatusCode.Conflict))
                        {
                            // Object-locked, 409 and 412 responses are all handled as conflicts.
                            // The exception's error text is shown and logged, the file goes
                            // through conflict recovery, and the job ends.
                            ErrorData.SendError(Utils.GetMessageFromWebException(ex), msg.Path);
                            Log.WriteOperation(Resources.OperationTypeChangeFile,
                                Resources.messResultFail,
                                Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, msg.Path, "");
                            if (RecoveryOnError(account, msg.Path, ErrorStatus.CONFLICT))
                            {
                                RestorePreprocessingDbUpdate(account, clntobj);
                            }
                            result = ProcEnd.End;
                        }
                        else if (
                            errRes.StatusCode == HttpStatusCode.Forbidden && errResponse.ErrorCode.Equals(ErrorCode.AccessDenied.ToString()))
                        {
                            // Access denied ends the job after ACCESSERROR recovery, which
                            // RecoveryOnError handles in its non-conflict branch by moving the
                            // file to the escape folder.
                            ErrorData.SendError(Resources.errMessAccessDenied, msg.Path);
                            Log.WriteOperation(Resources.OperationTypeChangeFile,
                                Resources.messResultFail,
                                Resources.errMessAccessDenied, account.ID, DateTime.Now, msg.Path, "");
                            if (RecoveryOnError(account, msg.Path, ErrorStatus.ACCESSERROR))
                            {
                                RestorePreprocessingDbUpdate(account, clntobj);
                            }
                            result = ProcEnd.End;
                        }
                        else
                        {
                            // Other protocol errors end the job. The user gets no notice for
                            // SignatureDoesNotMatch or PasswordExpired, but the failure is still
                            // logged.
                            if (!errResponse.ErrorCode.Equals(ErrorCode.SignatureDoesNotMatch.ToString()))
                            {
                                if (!errResponse.ErrorCode.Equals(ErrorCode.PasswordExpired.ToString()))
                                {
                                    ErrorData.SendError(Utils.GetMessageFromWebException(ex), msg.Path);
                                }
                            }
                            Log.WriteOperation(Resources.OperationTypeChangeFile,
                                Resources.messResultFail,
                                Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, msg.Path, "");
                            if (RecoveryOnError(account, msg.Path, ErrorStatus.NONE))
                            {
                                RestorePreprocessingDbUpdate(account, clntobj);
                            }
                            result = ProcEnd.End;
                        }
                    }
                    else
                    {
                        // Any other WebException status is treated as transient and retried.
                        Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                        msgError = Utils.GetMessageFromWebException(ex);
                        result = ProcEnd.Retry;
                    }

                    if (result == ProcEnd.Retry)
                    {
                        // Retries are capped by msg.RetryCounter. Counts 0 and 1 return Retry;
                        // from 2 the job reports the last error, runs recovery and ends.
                        if (msg.RetryCounter >= 2)
                        {
                            //通知
                            ErrorData.SendError(msgError, msg.Path);
                            Log.Write(MethodInfo.GetCurrentMethod(), "リトライ最大回数超過", account, msg.Path);
                            Log.WriteOperation(Resources.OperationTypeChangeFile,
                                Resources.messResultFail,
                                msgError, account.ID, DateTime.Now, msg.Path, "");
                            if (RecoveryOnError(account, msg.Path, ErrorStatus.NONE))
                            {
                                RestorePreprocessingDbUpdate(account, clntobj);
                            }
                            result = ProcEnd.End;
                        }
                    }
                    // Every WebException outcome leaves the loop here; only the certificate retry
                    // above continues it.
                    break;
                }
                catch (Exception ex)
                {//それ以外の例外はファイル変更しない
                    // Non-web exceptions, including those thrown while building the request, end
                    // the job after recovery without any retry.
                    Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail,
                        Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, msg.Path, "");
                    Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                    ErrorData.SendError(Utils.GetMessageFromWebException(ex), msg.Path);
                    if (RecoveryOnError(account, msg.Path, ErrorStatus.NONE))
                    {
                        RestorePreprocessingDbUpdate(account, clntobj);
                    }
                    return ProcEnd.End;
                }
                finally
                {
                    // Runs on every exit from the loop body, including returns and continue, so
                    // the temp copy never outlives one attempt; only a certificate retry keeps the
                    // copy for the next pass.
                    try
                    {
                        if (!keepTempCopy && File.Exists(tempFullpath))
                        {
                            if (!Utils.SafeDeleteFile(tempFullpath))
                            {
                                Log.Write(MethodInfo.GetCurrentMethod(), "(finally File.Exists)ファイル削除失敗", account, tempFullpath);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                    }
                }
            }
            // Reached only through the break in the WebException handler.
            return result;
        }

        /// <summary>
        /// ファイル更新処理直後のデータ更新です。
        /// </summary>
        public override ProcEnd ExecuteAfterProcess(Message msg)
        {
            // Writes the server-side record after a successful upload, using msg.Etag and
            // msg.LastModified set by OnProcess, with the server version and upload flag fixed at
            // 1.
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            // Same slash-separated relative key as in SaveJobData, with any leading slash trimmed.
            string upath = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace("\\", "/");

            if (upath.StartsWith("/")) upath = upath.TrimStart(new char[] { '/' });

            long serverVersion = 1;
            long UploadFlg = 1;
            try
            {
                // The length is read from the original file on disk, so the stored size is the
                // file's current size rather than the temp copy's.
                FileInfo info = new FileInfo(msg.Path);
                DateTime creationTime = info.LastAccessTime;
                if (0 > DataHelper.UpdateSvrFromWebPartFromPartData(msg.ClntObject.ID,
                        upath, 0, msg.LastModified, msg.Etag, info.Length, serverVersion,
                        UploadFlg, creationTime, msg.ExecuteDate, msg.Guid, (long)FlgType.ON))
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "(UpdateSvrFromWebPartFromPartData)DB更新失敗", account, msg.Path);
                    Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, msg.Path, "");
                    return ProcEnd.End;
                }
            }
            catch (Exception ex)
            {
                Log.Write(MethodInfo.GetCurrentMethod(), "サーバー更新・処理状態解除失敗", account, msg.Path);
                Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, msg.Path, "");
                return ProcEnd.End;
            }
            finally
            {
                // Shell refresh for the file and its folder runs on every exit, including a failed
                // update or an exception.
                FormUtils.SHChangeNotify(SHCNE_UPDATEITEM, msg.Path);
                FormUtils.SHChangeNotify(SHCNE_UPDATEDIR, Path.GetDirectoryName(msg.Path));
            }

            Log.WriteOperation(Resources.OperationTypeChangeFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path, "");
            return ProcEnd.Complete;
        }

        /// <summary>
        /// Fills the job record for this change: CHANGE type, upload direction, the local path, and
        /// the slash-separated key relative to the account folder.
        /// </summary>
        protected override void SaveJobData(Message msg, JobData jobdata)
        {
            jobdata.Type = (int)JobDataType.CHANGE;
            jobdata.Path = msg.Path;
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            jobdata.Key = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace("\\", "/");
            jobdata.OptionalData = "";
            jobdata.Direction = (int)JobDirection.Upload;
        }

        /// <summary>
        /// Undoes the pre-check's ETag update by writing the record's OldEtag back. It does nothing
        /// when the account or record is null, which covers the path in OnProcess where clntobj was
        /// not found.
        /// </summary>
        private void RestorePreprocessingDbUpdate(Account account, ClntObject clntObject)
        {
            if (account != null && clntObject != null)
            {
                DataHelper.UpdateEtagWithOldEtag(account.GUID, clntObject.ID, clntObject.OldEtag);
            }
        }

        /// <summary>
        /// Moves the local file out of the way after a failed upload and reports whether it was
        /// recreated. Conflict and object-locked statuses keep a conflict copy unless the file is
        /// locked; other statuses move the file to the escape folder. It returns true only when
        /// ReCreateFile succeeds, and callers roll back the ETag only then. The fallback paths
        /// clear the record's in-progress flag instead.
        /// </summary>
        private bool RecoveryOnError(Account account, string targetPath, ErrorStatus errorStatus)
        {
            bool isSuccess = false;

            if (errorStatus == ErrorStatus.CONFLICT || errorStatus == ErrorStatus.OBJECTLOCKED)
            {//競合

                // Only the in-progress flag is cleared here and false is returned, so the caller
                // does not roll back the ETag.
                if (IsFileLocked(account, targetPath))
                {//ファイルロックされているときは競合を防ぐため、ファイルを放置する（次のタイミングを狙う）
                    ClntObject targetClntObject = DataHelper.GetClntObjectByPathUpper(account.GUID, targetPath);
                    if (targetClntObject == null)
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "targetClntObject取得失敗", account, targetPath);
                        return isSuccess;
                    }
                    long resultId = DataHelper.UpdateProc(account.GUID, targetClntObject.ID, (long)FlgType.OFF);
                    if (0 > resultId)
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "(IsFileLocked)処理中フラグOFF失敗", account, targetPath);
                    }
                    return isSuccess;
                }

                //競合ファイルとして退避させる
                if (false == CreateConflictFile(account, targetPath))
                {
                    // If no conflict copy can be made, the file is copied to the escape folder
                    // instead. A failed copy is only logged, and the in-progress flag is cleared.
                    Log.Write(MethodInfo.GetCurrentMethod(), "競合ファイル作成失敗", account, targetPath);
                    if (false == CopyFileToEscapeFolder(account, targetPath))
                    {//退避フォルダへのコピー
                        Log.Write(MethodInfo.GetCurrentMethod(), "退避フォルダーへのコピー失敗", account, targetPath);
                    }
                    ClntObject targetClntObject = DataHelper.GetClntObjectByPathUpper(account.GUID, targetPath);
                    if (targetClntObject == null)
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "targetClntObject取得失敗", account, targetPath);
                        return isSuccess;
                    }
                    long resultId = DataHelper.UpdateProc(account.GUID, targetClntObject.ID, (long)FlgType.OFF);
                    if (0 > resultId)
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "(!CreateConflictFile)処理中フラグOFF失敗", account, targetPath);
                    }
                    return isSuccess;
                }

                // Once the conflict copy exists, the old-file cleanup for this path runs against
                // the temp folder before the file is recreated. A failed cleanup is only logged.
                if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, account.GUID, targetPath))
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "ファイルの安全な削除失敗", account, targetPath);
                }

                //ファイルを再生成し、バックグラウンド処理を抑止する
                isSuccess = ReCreateFile(account, targetPath);
            }
            else
            {//競合以外の失敗

                // Non-conflict failures try moving the file to the escape folder first. Only a
                // successful move leads to ReCreateFile; a failed move falls back to copying and
                // leaves the original in place.
                if (MoveFileToEscapeFolder(account, targetPath))
                {//退避フォルダーへ移動成功
                    //ファイルを再生成し、バックグラウンド処理を抑止する
                    isSuccess = ReCreateFile(account, targetPath);
                }
                else
                {//退避フォルダーへのコピー
                    Log.Write(MethodInfo.GetCurrentMethod(), "退避フォルダーへの移動失敗", account, targetPath);
                    if (false == CopyFileToEscapeFolder(account, targetPath))
                    {//退避フォルダーへのコピーに失敗
                        Log.Write(MethodInfo.GetCurrentMethod(), "退避フォルダーへのコピー失敗", account, targetPath);
                    }
                    ClntObject targetClntObject = DataHelper.GetClntObjectByPathUpper(account.GUID, targetPath);
                    if (targetClntObject == null)
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "targetClntObject取得失敗", account, targetPath);
                        return isSuccess;
                    }
                    long resultId = DataHelper.UpdateProc(account.GUID, targetClntObject.ID, (long)FlgType.OFF);
                    if (0 > resultId)
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "(!MoveFileToEscapeFolder)処理中フラグOFF失敗", account, targetPath);
                    }
                }
            }

            return isSuccess;
        }

        /// <summary>ファイルがロックされているかどうかをチェックする</summary>
        /// <param name="account">アカウント</param>
        /// <param name="filePath">ファイルの絶対パス</param>
        /// <returns>ファイルがロックされていればtrue</returns>
        public static bool IsFileLocked(Account account, string filePath)
        {
            FileStream stream = null;

            try
            {
                // Opening for read-write with FileShare.None fails while any other handle is open
                // on the file. Any exception counts as locked, so a missing file or denied access
                // also returns true.
                stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                //ファイルが開かれていなければここで終了
                return false;
            }
            catch (Exception ex)
            {
                Log.Write(MethodInfo.GetCurrentMethod(), "別のプロセスでファイルが使用されている可能性あり", account, filePath);
                Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                return true;
            }
            finally
            {
                // The stream exists only when the open succeeded, and it is closed so the check
                // itself does not keep holding the file.
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }
    }
}
