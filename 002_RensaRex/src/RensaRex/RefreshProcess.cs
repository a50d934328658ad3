/*
 * Brings one account's local sync tree in line with the server bucket, as a Download-type process
 * that runs in three stages: before, execute and after. ExecuteBeforeProcess decides whether the
 * path needs work and attaches its client record to the message. OnProcess then picks one of two
 * routes from the message flags and the stored sync dates: a paged full listing (GetListFromList2)
 * or a replay of the server change log (GetListFromLog2). Both routes write server rows into the
 * local database, queue automatic downloads and move removed objects aside through DeleteObject.
 * ExecuteAfterProcess stores the new sync dates, recreates desktop.ini and the escape folder, and
 * may queue change messages so the watcher picks up missed edits. Shared state lives in
 * Static.Instance: sync flags, paths under full sync, rename and copy tables, and the watcher and
 * download queues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Dordetia.Common;
using Dordetia.DB;

namespace RensaRex
{
	/// <summary>
	/// The message passed to each override is cast to RefreshMessage for its flags, so every
	/// message handed to this process must be a RefreshMessage.
	/// </summary>
	public class RefreshProcess : Process
	{
		public RefreshProcess()
		{
			// Every refresh is registered under the Download process type.
			this.ptype = ProcessType.Download;
		}
		/// <summary>
		/// プロセスの実行可否を確認
		/// </summary>
		public override ProcEnd ExecuteBeforeProcess(Message msg)
		{
			// An unknown account GUID stops the process with Err before any path check.
			Account account = DataHelper.GetAccountByGUID(msg.Guid);
			if (account == null)
			{
				return ProcEnd.Err;
			}
			// The account root is always processed. It returns before the client-record lookup, so
			// msg.ClntObject keeps whatever the caller set.
			if (msg.Path.Equals(account.DordetiaFolder, StringComparison.CurrentCultureIgnoreCase))
			{
				return ProcEnd.Complete;
			}
			// The record is attached to the message so that OnProcess and ExecuteAfterProcess can
			// read and update the same object's sync dates.
			ClntObject clntobj = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
			if (clntobj != null)
			{
				msg.ClntObject = clntobj;
				// Any ProcFlg other than OFF ends the refresh without work. Outside a salvage run
				// the temporary sync marker file is also removed, and a failed delete is only
				// logged.
				if (clntobj.ProcFlg != (int)FlgType.OFF)
				{
					if (!((RefreshMessage)msg).IsExecSalvage && !DeleteSyncMessageFile())
					{
						Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(clntobj.ProcFlg != (int)FlgType.OFF)SyncFile削除失敗", account, msg.Path);
					}
					return ProcEnd.End;
				}
				else if (clntobj.DelFlg == (int)FlgType.ON)
				{
					if (!((RefreshMessage)msg).IsExecSalvage && !DeleteSyncMessageFile())
					{
						Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(clntobj.DelFlg == (int)FlgType.ON)SyncFile削除失敗", account, msg.Path);
					}
					return ProcEnd.End;
				}
				// Complete is returned only for a record that exists, has ProcFlg OFF and is not
				// deleted.
				return ProcEnd.Complete;
			}
			// A path with no client record is logged and ended, after the same marker-file
			// cleanup.
			Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(clntobj == null)", account, msg.Path);
			if (!((RefreshMessage)msg).IsExecSalvage && !DeleteSyncMessageFile())
			{
				Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(else)SyncFile削除失敗", account, msg.Path);
			}
			return ProcEnd.End;
		}
		/// <summary>
		/// サーバーとの通信をし、内部でExecuteAfterを呼ぶ
		/// </summary>
		public override async Task<ProcEnd> Execute2Server(Message msg)
		{
			// No separate server step exists: the whole server exchange happens in OnProcess.
			return await OnProcess(msg);
		}

		/// <summary>
		/// プロセスの実行
		/// </summary>
		public override async Task<ProcEnd> OnProcess(Message msg)
		{
			// pe stays Err unless a listing branch finishes (Complete) or a network failure sets
			// Retry or End.
			ProcEnd pe = ProcEnd.Err;
			DateTime preProcessingDate = DateTime.Now;
			MethodBase mb = System.Reflection.MethodBase.GetCurrentMethod();
			Account account = DataHelper.GetAccountByGUID(msg.Guid);
			ClntObject clntobj = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
			SvrObject svrobj = DataHelper.GetSvrObjectByPathUpper(msg.Guid, msg.Path);
			try
			{
				// Allows exactly one extra pass of the loop after a certificate error, and only
				// when the account has both a certificate file and a password.
				bool retry_flag = false;
				// Every path through the body ends in break, except the single certificate retry,
				// which uses continue.
				while (true)
				{
					try
					{
						// Without a client record the key stays empty, and GetListFromList2 and
						// GetListFromLog2 receive an empty key.
						string key = "";
						if (clntobj != null)
						{
							key = clntobj.Key;
						}

						// 除外対象のキャビネット一覧を取得
						NotSyncCabinet[] notSyncCabinets = new NotSyncCabinet[] { };
						try
						{
							// A failed read of the excluded-cabinet list is ignored. The empty
							// array is kept, so nothing is excluded.
							notSyncCabinets = DataHelper.GetNotSyncCabinet(account.GUID);
                        }
                        catch
                        {
                        }


						// The root is always listed in full from the top. IsFullSync picks
						// delimiter "" (the whole tree, paired with the whole-tree local set in
						// GetListFromList2) or "/" (direct children only).
						if (msg.Path.Equals(account.DordetiaFolder, StringComparison.CurrentCultureIgnoreCase))
						{
							if (((RefreshMessage)msg).IsFullSync)
							{
								Log.WriteOperation(Properties.Resources.OperationTypeSync,
													Properties.Resources.messStart,
													"Full All",
													account.ID,
													DateTime.Now,
													msg.Path);
								await GetListFromList2(account, notSyncCabinets, "", "", msg);

							}
							else
							{
								Log.WriteOperation(Properties.Resources.OperationTypeSync,
													Properties.Resources.messStart,
													"Full Only",
													account.ID,
													DateTime.Now,
													msg.Path);
								await GetListFromList2(account, notSyncCabinets, "", "/", msg);
							}
						}
						else if (((RefreshMessage)msg).IsSyncAll)
						{
							if (((RefreshMessage)msg).IsFullSync)
							{
								Log.WriteOperation(Properties.Resources.OperationTypeSync,
													Properties.Resources.messStart,
													"Full All",
													account.ID,
													DateTime.Now,
													msg.Path);
								await GetListFromList2(account, notSyncCabinets, key, "", msg);

							}
							else
							{
								Log.WriteOperation(Properties.Resources.OperationTypeSync,
													Properties.Resources.messStart,
													"Full Only",
													account.ID,
													DateTime.Now,
													msg.Path);
								await GetListFromList2(account, notSyncCabinets, key, "/", msg);
							}
						}
						else if (!string.IsNullOrEmpty(((RefreshMessage)msg).SyncPath))
						{
							Log.WriteOperation(Properties.Resources.OperationTypeSync,
												Properties.Resources.messStart,
												"Recent",
												account.ID,
												DateTime.Now,
												msg.Path);
							await GetListFromList2(account, notSyncCabinets, key, "/", msg);
						}
						else if ((clntobj != null
									&& !string.IsNullOrEmpty(clntobj.LastSyncDate)
									&& Utils.DateTimeOf(clntobj.LastSyncDate).AddDays(7) > DateTime.Now
									&& !((RefreshMessage)msg).IsAutoDownload)
									|| (clntobj != null
									&& !string.IsNullOrEmpty(clntobj.LastSyncDate)
									&& Utils.DateTimeOf(clntobj.LastSyncDate).AddDays(7) > DateTime.Now
									&& ((RefreshMessage)msg).IsAutoDownload
									&& (clntobj == null || string.IsNullOrEmpty(clntobj.LastAutoSyncDate)))
									|| (clntobj != null
									&& !string.IsNullOrEmpty(clntobj.LastSyncDate)
									&& Utils.DateTimeOf(clntobj.LastSyncDate).AddDays(7) > DateTime.Now
									&& ((RefreshMessage)msg).IsAutoDownload
									&& clntobj != null
									&& !string.IsNullOrEmpty(clntobj.LastAutoSyncDate)
									&& !(Utils.DateTimeOf(clntobj.LastAutoSyncDate).AddDays(7) > DateTime.Now))
									|| (((RefreshMessage)msg).IsAutoDownload
									&& clntobj != null
									&& !string.IsNullOrEmpty(clntobj.LastAutoSyncDate)
									&& Utils.DateTimeOf(clntobj.LastAutoSyncDate).AddDays(7) > DateTime.Now))
						{
							Log.WriteOperation(Properties.Resources.OperationTypeSync,
												Properties.Resources.messStart,
												"Delta " + (((RefreshMessage)msg).IsFullSync ? "All" : "Only"),
												account.ID,
												DateTime.Now,
												msg.Path);
							// An auto-download with a recent LastAutoSyncDate replays from that
							// date. Every other case replays from LastSyncDate.
							if (((RefreshMessage)msg).IsAutoDownload
								&& !string.IsNullOrEmpty(clntobj.LastAutoSyncDate)
								&& Utils.DateTimeOf(clntobj.LastAutoSyncDate).AddDays(7) > DateTime.Now)
							{
								await GetListFromLog2(account, notSyncCabinets, key, msg, clntobj.LastAutoSyncDate);
								// GetListFromLog2 has just written the new watermark into
								// msg.ClntObject.LastSyncDate, so this copy moves the auto date
								// forward to the same point.
								msg.ClntObject.LastAutoSyncDate = msg.ClntObject.LastSyncDate;
							}
							else if (((RefreshMessage)msg).IsAutoDownload)
							{
								await GetListFromLog2(account, notSyncCabinets, key, msg, clntobj.LastSyncDate);
								msg.ClntObject.LastAutoSyncDate = msg.ClntObject.LastSyncDate;
							}
							else
							{
								await GetListFromLog2(account, notSyncCabinets, key, msg, clntobj.LastSyncDate);
							}
						}
						else if (((RefreshMessage)msg).IsFullSync)
						{
							Log.WriteOperation(Properties.Resources.OperationTypeSync,
												Properties.Resources.messStart,
												"Full All",
												account.ID,
												DateTime.Now,
												msg.Path);
							await GetListFromList2(account, notSyncCabinets, key, "", msg);
							// For auto-downloads the auto date follows the LastSyncDate that
							// GetListFromList2 just wrote.
							if (((RefreshMessage)msg).IsAutoDownload)
							{
								msg.ClntObject.LastAutoSyncDate = msg.ClntObject.LastSyncDate;
							}
						}
						else
						{
							Log.WriteOperation(Properties.Resources.OperationTypeSync,
												Properties.Resources.messStart,
												"Full Only",
												account.ID,
												DateTime.Now,
												msg.Path);
							await GetListFromList2(account, notSyncCabinets, key, "/", msg);
							if (((RefreshMessage)msg).IsAutoDownload)
							{
								msg.ClntObject.LastAutoSyncDate = msg.ClntObject.LastSyncDate;
							}
						}
						// Complete is reached only when the chosen listing returns without
						// throwing.
						pe = ProcEnd.Complete;
						break;
					}
					catch (System.Net.WebException e)
					{
						// A WebException whose message contains the certificate word reruns the
						// whole branch once. The account is re-read so that current certificate
						// settings are checked.
						if (e.Message.Contains("証明書") && !retry_flag)
						{
							Account acc = DataHelper.GetAccountByGUID(msg.Guid);
							if (acc != null)
							{
								if (!string.IsNullOrEmpty(acc.CertificationPassword) &&
									!string.IsNullOrEmpty(acc.CertificationFile))
								{
									retry_flag = true;
									continue;
								}
							}
						}
						// Only NetworkError yields Retry. RetryCounter is read here but not
						// changed. Example: counter 0 or 1 returns Retry; counter 2 or more logs
						// the failure, shows an error unless running in the background, and
						// returns End.
						WebExceptionType wfType = Utils.CheckErrorTypeAndRetry(e);
						if (wfType == WebExceptionType.NetworkError)
						{
							if (wfType == WebExceptionType.NetworkError || wfType == WebExceptionType.RetryError)
							{
								pe = ProcEnd.Retry;
							}
							if (msg.RetryCounter >= 2)
							{
								Log.Write(MethodBase.GetCurrentMethod(),
									"リトライ最大回数超過", account, msg.Path);
								Log.WriteOperation(Properties.Resources.OperationTypeSync,
													Properties.Resources.messResultFail,
													Properties.Resources.errMessNetworkError,
													account.ID,
													DateTime.Now,
													msg.Path);
								if (!((RefreshMessage)msg).IsBuckGround)
								{
									ErrorData.SendError(Properties.Resources.errMessNetworkError, msg.Path);
								}
								pe = ProcEnd.End;
							}
						}
						else
						{
							Log.WriteOperation(Properties.Resources.OperationTypeSync,
												Properties.Resources.messResultFail,
												Utils.GetMessageFromWebException(e),
												account.ID,
												DateTime.Now,
												msg.Path);
							if (!((RefreshMessage)msg).IsBuckGround)
							{
								ErrorData.SendError(Utils.GetMessageFromWebException(e), msg.Path);
							}
						}
						// The exception is logged on every WebException path and the loop is left.
						Log.WriteException(mb, e);
						break;
					}
					catch (Exception e)
					{
						Log.WriteException(mb, e);
						Log.WriteOperation(Properties.Resources.OperationTypeSync,
											Properties.Resources.messResultFail,
											Utils.GetMessageFromWebException(e),
											account.ID, DateTime.Now, msg.Path);
						if (!((RefreshMessage)msg).IsBuckGround)
						{
							ErrorData.SendError(Utils.GetMessageFromWebException(e), msg.Path);
						}
						break;
					}
				}
			}
			catch (Exception e)
			{
				Log.WriteException(mb, e);
				Log.WriteOperation(Properties.Resources.OperationTypeSync,
									Properties.Resources.messResultFail,
									Utils.GetMessageFromWebException(e),
									account.ID, DateTime.Now, msg.Path);
				if (!((RefreshMessage)msg).IsBuckGround)
				{
					ErrorData.SendError(Utils.GetMessageFromWebException(e), msg.Path);
				}
			}
			finally
			{
				// Whatever the outcome, the temporary sync marker file is deleted when it exists,
				// except in a salvage run. A failed delete is only logged.
				if (File.Exists(Path.Combine(Path.GetTempPath(), "DordetiaSync.__dordetia__")) && !((RefreshMessage)msg).IsExecSalvage && !Utils.SafeDeleteFile(Path.Combine(Path.GetTempPath(), "DordetiaSync.__dordetia__")))
				{
					Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(finally)ファイル削除失敗", account, Path.Combine(Path.GetTempPath(), "DordetiaSync.__dordetia__"));
				}
			}
			return pe;
		}

		/// <summary>
		/// プロセスの実行終了処理
		/// 結果を使用する場合は、内部で処理
		/// </summary>
		public override ProcEnd ExecuteAfterProcess(Message msg)
		{
			// Nothing is logged or changed when the account cannot be found.
			Account account = DataHelper.GetAccountByGUID(msg.Guid);
			if (account == null)
			{
				return ProcEnd.Err;
			}
			// Success is logged first. Later steps can still return Err when the date update
			// affects no rows.
			Log.WriteOperation(Properties.Resources.OperationTypeSync,
								Properties.Resources.messResultSuccess,
								"",
								account.ID,
								DateTime.Now,
								msg.Path);

			//desktop.iniファイル再作成
			try
			{
				// desktop.ini is rebuilt only when missing. The server row's type chooses how.
				// With no row, only the account root can be rebuilt; any type other than folder or
				// cabinet is just logged.
				if ((!File.Exists(Path.Combine(msg.Path, "desktop.ini"))))
				{
					Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "desktop.ini再作成", account, msg.Path);
					SvrObject svrobj = DataHelper.GetSvrObjectByPathUpper(msg.Guid, msg.Path);
					if (svrobj == null)
					{
						if (account.DordetiaFolder.Equals(msg.Path, StringComparison.CurrentCultureIgnoreCase))
						{
							if (!Utils.RecreateDordetiaFolderDesktopIniFile(account.DordetiaFolder, account.GUID))
							{
								Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "RecreateDordetiaFolderDesktopIniFile失敗", account, msg.Path);
							}
						}
						else
						{
							Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "desktop.ini再作成処理失敗(svrobj == null)", account, msg.Path);
						}
					}
					else if (svrobj.Type == (int)DordetiaObjectType.FOLDER)
					{
						Utils.CreateDesktopIniFile(msg.Path, DordetiaObjectType.FOLDER, account);
					}
					else if (svrobj.Type == (int)DordetiaObjectType.CABINET)
					{
						Utils.CreateDesktopIniFile(msg.Path, DordetiaObjectType.CABINET, account);
					}
					else
					{
						Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "desktop.ini再作成処理失敗:svrobj.Type ==" + svrobj.Type.ToString(), account, msg.Path);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "desktop.ini再作成処理失敗", account, msg.Path);
				Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
			}

			//退避フォルダー再作成
			try
			{
				// The escape folder exists only under the account root, so it is checked only for
				// the root path and recreated when missing.
				if (account.DordetiaFolder.Equals(msg.Path, StringComparison.CurrentCultureIgnoreCase))
				{
					if (!System.IO.Directory.Exists(Utils.GetEscapeFolderName(account.DordetiaFolder, account.GUID)))
					{
						Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "退避フォルダー再作成", account, msg.Path);
						if (!Utils.RecreateEscapeFolder(account.DordetiaFolder, account.GUID))
						{
							Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "RecreateEscapeFolder失敗", account, msg.Path);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "退避フォルダー作成処理失敗", account, msg.Path);
				Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
			}

			// Sync dates are stored only when a client record was attached. A full sync updates by
			// path and then the auto date if one is set; otherwise the single record is updated by
			// ID.
			if (msg.ClntObject != null)
			{
				long ret_v;
				if (((RefreshMessage)msg).IsFullSync)
				{
					ret_v = DataHelper.UpdateLastSyncsByPath(account, msg.Path, Utils.DateTimeOf(msg.ClntObject.LastSyncDate));
					if (!string.IsNullOrEmpty(msg.ClntObject.LastAutoSyncDate))
					{
						ret_v = DataHelper.UpdateLastAutoSyncsByPath(account, msg.Path, Utils.DateTimeOf(msg.ClntObject.LastAutoSyncDate));
					}
				}
				else
				{
					ret_v = DataHelper.UpdateLastSync(msg.Guid,
													  msg.ClntObject.ID,
													  Utils.DateTimeOf(msg.ClntObject.LastSyncDate));
				}
				// In a full sync with an auto date, ret_v holds the auto-date result. Example: the
				// last-sync update returns 3 and the auto update returns 0, so Err is returned.
				if (ret_v < 1)
				{
					return ProcEnd.Err;
				}
			}
			// A watcher is created per account on first use, because JudgeSalvage and the queuing
			// loop below index Thread4FEWatchs[account.GUID] directly.
			if (!Static.Instance.Thread4FEWatchs.ContainsKey(account.GUID))
			{
				Thread4FEWatch tNew = new Thread4FEWatch(account);
				Static.Instance.Thread4FEWatchs.Add(account.GUID, tNew);
			}

			// Salvage runs only when the message asks for it and JudgeSalvage finds nothing in
			// progress on or around the path.
			if (((RefreshMessage)msg).IsExecSalvage && this.JudgeSalvage(account, msg))
			{
				Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "フォルダのChangeメッセージを送ることで取りこぼしを拾う", null, null);
				try
				{
					// フル同期は配下のフォルダすべてから(フォルダごとに1階層を調べる)
					List<string> folders = new List<string>();
					// The path itself always gets a message. A full sync also adds every
					// subdirectory, found recursively, each under its own folder key with the
					// current time.
					folders.Add(msg.Path);
					if (((RefreshMessage)msg).IsFullSync)
					{
						folders.AddRange(Directory.GetDirectories(msg.Path, "*", SearchOption.AllDirectories));
					}
					foreach (string folder in folders)
					{
						Message newMsg = new Message();
						newMsg.Guid = account.GUID;
						newMsg.Path = folder;
						newMsg.Date = DateTime.Now;
						Static.Instance.Thread4FEWatchs[account.GUID].Add(folder, newMsg);
					}
				}
				catch (Exception ex)
				{
					Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "取りこぼし失敗", account, msg.Path);
					Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
				}
			}

			return ProcEnd.Complete;
		}

		/// <summary>
		/// Returns true only when no watcher entry, recent rename, running rename, copy or
		/// enclosing full sync touches msg.Path. Rename-table entries dated before now minus Ts4FE
		/// are ignored. A later one blocks the path.
		/// </summary>
		private bool JudgeSalvage(Account account, Message msg)
		{
			bool ret = true;
			try
			{
				// The nested checks test the exact path first. Falling out of any level leads to
				// the diagnostic block further down, which returns false.
				if (!Static.Instance.Thread4FEWatchs[account.GUID].Contains(msg.Path))
				{
					if (!Static.Instance.RenameDistinations.ContainsKey(msg.Path) || Static.Instance.RenameDistinations[msg.Path].Date < DateTime.Now - Static.Instance.Ts4FE)
					{
						if (!Static.Instance.ExecRenameDistinations.ContainsKey(msg.Path))
						{
							if (!Static.Instance.RenameSources.ContainsKey(msg.Path) || Static.Instance.RenameSources[msg.Path].Date < DateTime.Now - Static.Instance.Ts4FE)
							{
								if (!Static.Instance.ExecRenameSources.ContainsKey(msg.Path))
								{
									if (!Static.Instance.Copies.ContainsKey(msg.Path))
									{
										// Running renames block in both directions, through a
										// plain string prefix test: an ancestor of the path, or a
										// descendant of it.
										foreach (string tDic in Static.Instance.ExecRenameDistinations.Keys)
										{
											if (msg.Path.StartsWith(tDic))
											{
												Log.Write(MethodBase.GetCurrentMethod(), "上位がリネーム処理中:" + tDic, account, msg.Path);
												return false;
											}
											if (tDic.StartsWith(msg.Path))
											{
												Log.Write(MethodBase.GetCurrentMethod(), "下位がリネーム処理中:" + tDic, account, msg.Path);
												return false;
											}
										}
										foreach (string tDic in Static.Instance.ExecRenameSources.Keys)
										{
											if (msg.Path.StartsWith(tDic))
											{
												Log.Write(MethodBase.GetCurrentMethod(), "上位がリネーム処理中:" + tDic, account, msg.Path);
												return false;
											}
											if (tDic.StartsWith(msg.Path))
											{
												Log.Write(MethodBase.GetCurrentMethod(), "下位がリネーム処理中:" + tDic, account, msg.Path);
												return false;
											}
										}
										// Recorded rename destinations and sources block an
										// ancestor or descendant only while their date is within
										// Ts4FE of now.
										foreach (string tDic in Static.Instance.RenameDistinations.Keys)
										{
											if (msg.Path.StartsWith(tDic))
											{
												if (!(Static.Instance.RenameDistinations[tDic].Date < DateTime.Now - Static.Instance.Ts4FE))
												{
													Log.Write(MethodBase.GetCurrentMethod(), "上位がリネーム中(先):" + tDic, account, msg.Path);
													return false;
												}
											}
											if (tDic.StartsWith(msg.Path))
											{
												if (!(Static.Instance.RenameDistinations[tDic].Date < DateTime.Now - Static.Instance.Ts4FE))
												{
													Log.Write(MethodBase.GetCurrentMethod(), "下位がリネーム中:" + tDic, account, msg.Path);
													return false;
												}
											}
										}
										foreach (string tDic in Static.Instance.RenameSources.Keys)
										{
											if (msg.Path.StartsWith(tDic))
											{
												if (!(Static.Instance.RenameSources[tDic].Date < DateTime.Now - Static.Instance.Ts4FE))
												{
													Log.Write(MethodBase.GetCurrentMethod(), "上位がリネーム中(元):" + tDic, account, msg.Path);
													return false;
												}
											}
											if (tDic.StartsWith(msg.Path))
											{
												if (!(Static.Instance.RenameSources[tDic].Date < DateTime.Now - Static.Instance.Ts4FE))
												{
													Log.Write(MethodBase.GetCurrentMethod(), "下位がリネーム中(元):" + tDic, account, msg.Path);
													return false;
												}
											}
										}
										// Copy keys are relative to the account root. The copy
										// target's parent folder is compared. Example: key
										// Cab\F\x.txt gives root\Cab\F, which blocks root\Cab and
										// root\Cab\F\Sub.
										foreach (string tDic in Static.Instance.Copies.Keys)
										{
											string targetFolder = Path.GetDirectoryName(Path.Combine(account.DordetiaFolder, tDic));
											if (msg.Path.StartsWith(targetFolder))
											{
												Log.Write(MethodBase.GetCurrentMethod(), "上位がコピー中:" + tDic, account, msg.Path);
												return false;
											}
											if (targetFolder.StartsWith(msg.Path))
											{
												Log.Write(MethodBase.GetCurrentMethod(), "下位がコピー中:" + tDic, account, msg.Path);
												return false;
											}
										}
										// A full sync running on an ancestor blocks the path. An
										// entry for this exact path does not.
										foreach (string tDic in Static.Instance.NowAllSyncPaths.Keys)
										{
											if (!msg.Path.Equals(tDic))
											{
												if (msg.Path.StartsWith(tDic))
												{
													Log.Write(MethodBase.GetCurrentMethod(), "上位が同期中:" + tDic, account, msg.Path);
													return false;
												}
											}
										}
										// ret is never changed, so every passing path returns true
										// here.
										return ret;
									}
								}
							}
						}
					}
				}
				// Logs the first exact-path condition that failed, checked in the same order as
				// above. The result is always false.
				if (Static.Instance.Thread4FEWatchs[account.GUID].Contains(msg.Path))
				{
					Log.Write(MethodBase.GetCurrentMethod(), "取りこぼし処理中(Thread4FEWatchs)", account, msg.Path);
				}
				else if (Static.Instance.RenameDistinations.ContainsKey(msg.Path) && !(Static.Instance.RenameDistinations[msg.Path].Date < DateTime.Now - Static.Instance.Ts4FE))
				{
					Log.Write(MethodBase.GetCurrentMethod(), "移動、リネーム中(RenameDistinations)", account, msg.Path);
				}
				else if (Static.Instance.ExecRenameDistinations.ContainsKey(msg.Path))
				{
					Log.Write(MethodBase.GetCurrentMethod(), "移動、リネーム中(ExecRenameDistinations)", account, msg.Path);
				}
				else if (Static.Instance.RenameSources.ContainsKey(msg.Path) && !(Static.Instance.RenameSources[msg.Path].Date < DateTime.Now - Static.Instance.Ts4FE))
				{
					Log.Write(MethodBase.GetCurrentMethod(), "移動、リネーム中(RenameSources)", account, msg.Path);
				}
				else if (Static.Instance.ExecRenameSources.ContainsKey(msg.Path))
				{
					Log.Write(MethodBase.GetCurrentMethod(), "移動、リネーム中(ExecRenameSources)", account, msg.Path);
				}
				else if (Static.Instance.Copies.ContainsKey(msg.Path))
				{
					Log.Write(MethodBase.GetCurrentMethod(), "コピー中(Copies)", account, msg.Path);
				}
				return false;
			}
			catch (Exception ex)
			{
				Log.Write(MethodBase.GetCurrentMethod(), "例外発生", account, msg.Path);
				Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				return false;
			}
		}


		/// <summary>
		/// clntobj must not be null. A file is moved aside before its record is flagged as deleted,
		/// so a failed move leaves the record untouched. A file already missing on disk is only
		/// flagged.
		/// </summary>
		public void DeleteObject(Account account, ClntObject clntobj)
		{
			if (clntobj.FolderFlg == (int)FlgType.OFF)
			{
				if (File.Exists(clntobj.Path))
				{
					FileInfoData fInfo;
					try
					{
						fInfo = new FileInfoData(new System.IO.FileInfo(clntobj.Path));
					}
					catch (Exception e)
					{
						Log.Write(MethodBase.GetCurrentMethod(), "ファイル情報取得失敗", account, clntobj.Path);
						Log.WriteException(MethodBase.GetCurrentMethod(), e);
						return;
					}
					if (!RefreshProcess.MoveFileToDeleteOrEscape(Static.Instance.TempFolder, account.DordetiaFolder, account, fInfo))//退避
					{
						Log.Write(MethodBase.GetCurrentMethod(), "MoveFileToDeleteOrEscape失敗", account, clntobj.Path);
						return;
					}
				}
				// Only a negative result counts as failure. Zero affected rows is accepted.
				if (0 > DataHelper.UpdateDeleteFlg(account, clntobj.ID))
				{
					Log.Write(MethodBase.GetCurrentMethod(), "UpdateDeleteFlg失敗", account, clntobj.Path);
					return;
				}
			}
			else
			{
				// Folders follow the same order, but the later flag update is keyed by clntobj.Key
				// and its result is not checked.
				if (System.IO.Directory.Exists(clntobj.Path))
				{
					try
					{
						DirectoryInfo dInfo = new DirectoryInfo(clntobj.Path);
						if (!RefreshProcess.MoveFolderToDeleteOrEscape(Static.Instance.TempFolder, account.DordetiaFolder, account, dInfo))//退避
						{
							Log.Write(MethodBase.GetCurrentMethod(), "MoveFolderToDeleteOrEscape失敗", account, clntobj.Path);
							return;
						}
					}
					catch (Exception e)
					{
						Log.Write(MethodBase.GetCurrentMethod(), "MoveFolderToDeleteOrEscape失敗", account, clntobj.Path);
						Log.WriteException(MethodBase.GetCurrentMethod(), e);
						return;
					}
				}

				DataHelper.UpdateDeleteFlgForFolder(account, clntobj.Key);
			}
		}

		#region Utilities
		/// <summary>
		/// Readonly属性の制御
		/// </summary>
		/// <param name="fullPath">対象ファイルのフルパス</param>
		/// <param name="readOnly">読み取り専用ならtrue、読み取り専用解除したい場合はfalse</param>
		protected static void ConfigureReadonlyAttribute(string fullPath, bool readOnly)
		{
			// Returns early when the file is already in the requested state, so no write happens.
			// Example: Archive|ReadOnly (0x21) with readOnly false becomes Archive (0x20).
			FileAttributes attributes = System.IO.File.GetAttributes(fullPath);

			bool isReadonly = (attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
			if (readOnly == isReadonly)
			{
				return;
			}

			// ビット演算で属性を付加/削除
			if (readOnly && !isReadonly)
			{
				attributes |= System.IO.FileAttributes.ReadOnly;
			}
			else if (!readOnly & isReadonly)
			{
				attributes &= ~System.IO.FileAttributes.ReadOnly;
			}

			// 属性を設定する
			System.IO.File.SetAttributes(fullPath, attributes);
		}
		#endregion

		/// <summary>
		/// One listing entry with its name, path and server content. Equality and hashing use Name
		/// only, so two pairs with the same name but different paths count as equal in sets and
		/// dictionaries.
		/// </summary>
		protected class FileAttrPair
		{
			private long objectId;
			private bool isServer;

			/// <summary>
			/// content must not be null, because its ETag is read at construction.
			/// </summary>
			public FileAttrPair(string name, string path, bool directory, bool removed, GetBucketResponse.Contents content, DateTime lastModifyDate)
			{
				this.Name = name;
				this.Path = path;
				this.IsDirectory = directory;
				this.IsRemoved = removed;
				this.ETag = content.ETag;
				this.Content = content;
				this.LastModifyDate = lastModifyDate;
			}

			public string Name { get; set; }
			public string Path { get; set; }
			public bool IsDirectory { get; set; }
			public bool IsRemoved { get; set; }
			public string ETag { get; set; }
			public GetBucketResponse.Contents Content { get; set; }
			public DateTime LastModifyDate { get; set; }
			public long ObjectId { get; set; }
			public bool IsServer { get; set; }

			public override bool Equals(object obj)
			{
				if (!(obj is FileAttrPair))
					return false;

				return ((FileAttrPair)obj).Name == this.Name;
			}

			public override string ToString()
			{
				return this.Name;
			}

			public override int GetHashCode()
			{
				return this.Name.GetHashCode();
			}

			/// <summary>
			/// Writes the private objectId and isServer fields, not the ObjectId and IsServer
			/// properties, which keep their own values.
			/// </summary>
			public void SetCompareResult(long objectId, bool isServer)
			{
				this.objectId = objectId;
				this.isServer = isServer;
			}

			/// <summary>
			/// True for any lock with a non-empty owner ID. The owner is not compared with the
			/// account. This is the same lock test used when building server rows.
			/// </summary>
			public bool isLockedByOwn()
			{
				if (Content.Lock.Status == DordetiaLockStatus.Locked &&
						Content.Lock.Owner.ID.Length != 0)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}
		/// <summary>
		/// Pages through the bucket listing under key, compares each entry with its stored server
		/// row and writes changed rows in batches. Afterwards it deletes local objects the listing
		/// never mentioned and stores a new watermark in message.ClntObject.LastSyncDate.
		/// </summary>
		private async Task<ProcEnd> GetListFromList2(Account account, NotSyncCabinet[] notSyncCabinets, string key, string delimiter, Message message)
		{
			bool isTrunc = false;
			string marker = string.Empty;
			// Starts as every local record in scope. Each listed key removes its match, and
			// whatever is left after all pages is deleted locally. With a SyncPath it stays empty,
			// so nothing is deleted.
			Dictionary<string, ClntObject> clntObjects2ToDel = new Dictionary<string, ClntObject>();

			// Cleared for the whole listing and restored in the finally block, even after an
			// exception.
			Static.Instance.IsSyncEnableInner = false;
			// Starts at now. It is replaced by the response date when one is present, then raised
			// to the newest LastModified seen.
			DateTime lastSyncDateNew = DateTime.Now;

			// Registers the path in NowAllSyncPaths, where JudgeSalvage looks for enclosing full
			// syncs. The finally block removes it.
			if (((RefreshMessage)message).IsFullSync)
				AddAllSyncPaths(message);
			try
			{
				// An empty key means the whole account root, otherwise everything under
				// message.Path. An empty delimiter takes every descendant, "/" only direct
				// children.
				if (string.IsNullOrEmpty(((RefreshMessage)message).SyncPath))
				{
					if (string.IsNullOrEmpty(key))
					{
						if (string.IsNullOrEmpty(delimiter))
						{
							clntObjects2ToDel = DataHelper.GetClntObjectsUnderDordetiaFolder(account);
						}
						else
						{
							clntObjects2ToDel = DataHelper.GetSubClntObjectsUnderDordetiaFolder(account);
						}
					}
					else
					{
						if (string.IsNullOrEmpty(delimiter))
						{
							clntObjects2ToDel = DataHelper.GetClntObjectsByPathUpper(account, message.Path);
						}
						else
						{
							clntObjects2ToDel = DataHelper.GetSubClntObjectsByPathUpper(account, message.Path);
						}
					}
				}
				// marker is the last key handled. The first request asks for 50 entries and every
				// request after a truncated page asks for 10000.
				do
				{
					var bReq = new GetBucketRequest(
						account.IsOtgCollaborate,
						account.BucketName,
						marker,
						delimiter,
						(isTrunc ? 10000 : 50),
						key,
						null,
						account.GUID
					);
					await bReq.OnExecuteAsync();
					// Connection failures are rethrown so that OnProcess can classify and retry
					// them.
					if (bReq.ExceptionConnected != null)
					{
						throw bReq.ExceptionConnected;
					}

					GetBucketResponse req = null;
					try
					{
						req = (GetBucketResponse)bReq.GetResponse();
						Dictionary<string, SvrObject> row = new Dictionary<string, SvrObject>();
						int icnt = req.ContentsList.Count;
						SortedSet<string> cnPaths = new SortedSet<string>();
						int cnt = 0;
						if (!string.IsNullOrEmpty(req.DateText))
						{
							lastSyncDateNew = req.Date;
						}

						foreach (GetBucketResponse.Contents cnt_contents in req.ContentsList)
						{
							Static.Instance.IsSyncing = true;
							if (lastSyncDateNew < cnt_contents.LastModified)
								lastSyncDateNew = cnt_contents.LastModified;
							++cnt;
							// The marker advances on every entry, excluded ones included, so
							// paging continues past them.
							marker = cnt_contents.Key;
							// Excluded cabinets match by case-insensitive prefix. Entries skipped
							// here, and those skipped for reserved names or desktop.ini, are not
							// removed from clntObjects2ToDel.
							IEnumerable<NotSyncCabinet> nokori = notSyncCabinets.Where(n => cnt_contents.Key.ToLower().StartsWith(n.Path.ToLower())).Select(n => n);
							if (nokori == null || nokori.Count() == 0)
							{
								if (!Utils.HasReservedNames(cnt_contents.Key.ToUpper()))
								{
									if (!cnt_contents.Key.ToLower().EndsWith("desktop.ini"))
									{
										foreach (string clnt_key in clntObjects2ToDel.Keys)
										{
											// Converts the server key to the local key form.
											// Example: Cab/Dir/ becomes cab\dir, which is compared
											// case-insensitively with each local key.
											if (clnt_key.ToLower() == cnt_contents.Key.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar).ToLower())
											{
												clntObjects2ToDel.Remove(clnt_key);
												break;
											}
										}
										string path = Path.Combine(account.DordetiaFolder, cnt_contents.Key.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar)).ToUpper();
										// With a SyncPath, only the entry whose full upper-cased
										// path equals it is compared and written.
										if (string.IsNullOrEmpty(((RefreshMessage)message).SyncPath) || ((RefreshMessage)message).SyncPath.ToUpper().Equals(path))
										{
											bool isUnchanged = false;
											SvrObject svrobj = DataHelper.GetSvrObjectByPathUpper(
												account.GUID,
												Path.Combine(account.DordetiaFolder, cnt_contents.Key.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar)).ToUpper());
											// A missing row, or one flagged as deleted, counts as
											// changed and is rewritten.
											if (svrobj != null)
											{
												if (svrobj.DelFlg != (int)FlgType.ON)
												{
													// The key comparison is case-sensitive. A row found
													// by upper-cased path but stored under a different
													// key has its local object deleted, and it is
													// rebuilt as a new row without an ID.
													if (svrobj.Key == cnt_contents.Key)
													{
														int svr = 0, cln = 0;
														bool bACL = false, bVer = false, bDate = false, bEtag = false;
														int permission = 0;
														// Both sides use read=1 and write=2. Example: server
														// read-only (1) against stored read+write (3) is a
														// mismatch, and the stored ACL is updated only for
														// folders.
														if (cnt_contents.Grant.PermissionList.Contains(DordetiaPermissionType.READ))
														{
															++permission;
														}
														if (cnt_contents.Grant.PermissionList.Contains(DordetiaPermissionType.WRITE))
														{
															permission += 2;
														}
														if (svrobj.CanRead == (int)FlgType.ON)
														{
															++svr;
														}
														if (svrobj.CanWrite == (int)FlgType.ON)
														{
															svr += 2;
														}

														if (permission == svr)
														{
															bACL = true;
														}
														else
														{
															if (svrobj.Type == (int)DordetiaObjectType.FOLDER)
																DataHelper.UpdateACL(
																	svrobj.Key,
																	cnt_contents.Grant.PermissionList.Contains(DordetiaPermissionType.WRITE),
																	cnt_contents.Grant.PermissionList.Contains(DordetiaPermissionType.READ),
																	account.GUID);
														}
														// Drops the server time's milliseconds before
														// comparing. Example: 10:00:00.750 becomes 10:00:00,
														// so a stored 10:00:00 counts as current.
														if (Utils.DateTimeOf(svrobj.LastModifyDate) >= cnt_contents.ContentLastModified.AddMilliseconds(cnt_contents.ContentLastModified.Millisecond * -1))
														{
															bVer = true;
														}
														// bDate holds lock agreement: locked on the server
														// with LockFlg ON, or unlocked with LockFlg OFF.
														if (cnt_contents.Lock.Status == DordetiaLockStatus.Locked &&
															cnt_contents.Lock.Owner.ID.Length != 0)
														{
															if (svrobj.LockFlg == (int)FlgType.ON)
															{
																bDate = true;
															}
														}
														else
														{
															if (svrobj.LockFlg == (int)FlgType.OFF)
															{
																bDate = true;
															}
														}
														if (svrobj.Etag == cnt_contents.ETag)
														{
															bEtag = true;
														}
														// Skipped only when ACL, version, lock and ETag all
														// agree.
														if (bACL && bVer && bDate && bEtag)
														{
															isUnchanged = true;
														}
													}
													else
													{
														ClntObject obj = DataHelper.GetClntObjectByID(account.GUID, svrobj.ID);
														DeleteObject(account, obj);
														svrobj = null;
													}
												}
											}
											if (!isUnchanged)
											{
												// Rebuilds the full row from the listing entry. An
												// existing ID is kept so the batch targets the same
												// record.
												SvrObject data = new SvrObject();
												data.PathUpper = Path.Combine(account.DordetiaFolder, cnt_contents.Key.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar)).ToUpper();
												data.Key = cnt_contents.Key;
												switch (cnt_contents.ObjectType)
												{
													case DordetiaObjectType.FILE:
														data.Type = (int)DordetiaObjectType.FILE;
														break;
													case DordetiaObjectType.FOLDER:
														data.Type = (int)DordetiaObjectType.FOLDER;
														break;
													case DordetiaObjectType.CABINET:
														data.Type = (int)DordetiaObjectType.CABINET;
														break;
												}
												data.LastModifyDate = Utils.DateTimeTextOf(cnt_contents.ContentLastModified);
												data.Etag = cnt_contents.ETag;
												data.Size = cnt_contents.Size;
												data.DelFlg = 0;
												if (cnt_contents.Lock.Status == DordetiaLockStatus.Locked &&
													cnt_contents.Lock.Owner.ID.Length != 0)
													data.LockFlg = 1;
												else
													data.LockFlg = 0;
												if (cnt_contents.Grant.PermissionList.Contains(DordetiaPermissionType.READ))
													data.CanRead = 1;
												else
													data.CanRead = 0;
												if (cnt_contents.Grant.PermissionList.Contains(DordetiaPermissionType.WRITE))
													data.CanWrite = 1;
												else
													data.CanWrite = 0;
												if (svrobj != null)
													data.ID = svrobj.ID;

												row.Add(data.Key, data);
											}
										}
									}
								}
							}
							// isTrunc here reflects the previous page. On the first page each
							// changed row is written at once. Later pages write every 50 rows and
							// at page end. Example: 120 changed rows are written at 50, 100, and
							// 20 more at the end of the page.
							if (isTrunc == true)
							{
								if (cnt == icnt || row.Count == 50)
								{
									// The batch returns the local paths that need recreating, and
									// each is refreshed by its client record. The shell is told
									// the folder changed, and each written row is checked for
									// auto-download.
									DataHelper.SetObjectForSyncBatch(account, Static.Instance.TempFolder, row, out cnPaths);
									FormUtils.SHChangeNotify(0, message.Path);
									foreach (string strPath in cnPaths)
									{
										ClntObject clntobj = DataHelper.GetClntObjectByPathUpper(account.GUID, strPath);
										DataHelper.UpdateObjectAfterSyncRecreate(account.GUID, clntobj.ID, strPath);
									}
									cnPaths.Clear();

									foreach (SvrObject a in row.Values)
									{
										VwObject vwObj = DataHelper.GetVWObjectByPathUpper(account.GUID, a.PathUpper);
										CheckAndAutodownload(account, vwObj);
									}

									row.Clear();
								}
							}
							else
							{
								if (row.Count == 1)
								{
									DataHelper.SetObjectForSyncBatch(account, Static.Instance.TempFolder, row, out cnPaths);
									FormUtils.SHChangeNotify(0, message.Path);
									foreach (string strPath in cnPaths)
									{
										ClntObject clntobj = DataHelper.GetClntObjectByPathUpper(account.GUID, strPath);
										DataHelper.UpdateObjectAfterSyncRecreate(account.GUID, clntobj.ID, strPath);
									}
									cnPaths.Clear();

									foreach (SvrObject a in row.Values)
									{
										VwObject vwObj = DataHelper.GetVWObjectByPathUpper(account.GUID, a.PathUpper);
										CheckAndAutodownload(account, vwObj);
									}

									row.Clear();
								}
							}
						}
						// The response's truncation flag drives both whether the loop continues
						// and which batch mode the next page uses.
						isTrunc = req.IsTruncated;
					}
					finally
					{
						// The response is always closed, and errors while closing are ignored.
						if (req != null)
						{
							try
							{
								req.Close();
							}
							catch
							{
							}
						}
					}
				} while (isTrunc);

				// Records in process or already deleted are kept. Each deletion is wrapped in a
				// control entry under a fresh ID. When DeleteObject throws, DeleteControlFolder is
				// skipped and the entry remains.
				foreach (ClntObject clntobj in clntObjects2ToDel.Values)
				{
					if (clntobj.ProcFlg != (int)FlgType.ON && clntobj.DelFlg != (int)FlgType.ON)
					{
						try
						{
							string ctrlid = System.Guid.NewGuid().ToString();
							DataHelper.InsertControlFolder(account.GUID, ctrlid, clntobj, ProcessingAtAppStrat.SYNC, (int)FlgType.ON);
							DeleteObject(account, clntobj);
							DataHelper.DeleteControlFolder(account.GUID, ctrlid, clntobj);
						}
						catch (Exception e)
						{
							Log.Write(MethodBase.GetCurrentMethod(), "例外発生によりオブジェクト削除ができませんでした。", account, clntobj.Path);
							Log.WriteException(MethodBase.GetCurrentMethod(), e);
						}
					}
				}
			}
			finally
			{
				// Flags are restored even after an exception, and IsSyncing is cleared no matter
				// who set it.
				Static.Instance.IsSyncEnableInner = true;
				Static.Instance.IsSyncing = false;

				if (((RefreshMessage)message).IsFullSync)
					DelAllSyncPaths(message);
			}
			// The watermark is written only when the listing finished without throwing.
			if (message.ClntObject != null)
			{
				message.ClntObject.LastSyncDate = Utils.DateTimeTextOf(lastSyncDateNew);
			}
			return ProcEnd.Complete;
		}

		/// <summary>
		/// Replays the server change log since lastSyncDate, page by page. It keeps the latest
		/// entry per key, orders the entries by operation time text and applies each as a create,
		/// rename/move, remove or ACL change. A group change ends paging and triggers a full
		/// listing.
		/// </summary>
		private async Task<ProcEnd> GetListFromLog2(Account account, NotSyncCabinet[] notSyncCabinets, string key, Message msg, string lastSyncDate)
		{
			bool isTrunc = false;
			string markerId = string.Empty;
			DateTime? modifySinceTo = null;
			bool isReSync = false;
			Static.Instance.IsSyncEnableInner = false;

			// The watermark is now minus 2 minutes, but never earlier than lastSyncDate plus 1 s.
			// Example: last sync 10:00:00 and now 10:01:00 give 10:00:01. The response's
			// modifiedSinceTo overrides it.
			DateTime lastSyncDateNew = DateTime.Now;
			lastSyncDateNew = lastSyncDateNew.AddMinutes(-2);
			if (lastSyncDateNew < Utils.DateTimeOf(lastSyncDate))
			{
				lastSyncDateNew = Utils.DateTimeOf(lastSyncDate);
				lastSyncDateNew = lastSyncDateNew.AddSeconds(1);
			}

			if (((RefreshMessage)msg).IsFullSync)
				AddAllSyncPaths(msg);
			try
			{
				do
				{
					// After a GROUP_CHANGE no further pages are fetched.
					if (isReSync) break;

					// The start date stays at lastSyncDate for every page. Paging moves by
					// markerId, and the server's modifiedSinceTo is echoed back on later pages.
					var bReq = new GetBucketLogRequest(
							account.IsOtgCollaborate,
							account.BucketName,
							key,
							((RefreshMessage)msg).IsFullSync ? "BELOW" : "UNDER",
							10000,
							Utils.DateTimeOf(lastSyncDate),
							markerId,
							account.GUID,
							modifySinceTo
					);
					await bReq.OnExecuteAsync();
					if (bReq.ExceptionConnected != null)
					{
						throw bReq.ExceptionConnected;
					}
					GetBucketLogResponse req = null;
					try
					{
						req = (GetBucketLogResponse)bReq.GetResponse();

						if (!string.IsNullOrEmpty(req.modifiedSinceToText))
						{
							modifySinceTo = req.modifiedSinceTo;
							lastSyncDateNew = req.modifiedSinceTo;
						}

						Dictionary<string, GetBucketLogResponse.Log> logLists = new Dictionary<string, GetBucketLogResponse.Log>();
						foreach (GetBucketLogResponse.Log log in req.LogList)
						{
							// Moves and renames key on destination plus source, so they do not
							// collide with plain operations on the same destination. Entries with
							// an empty key all share one GROUP_CHANGE slot.
							string keyWork = string.IsNullOrEmpty(log.Key) ? "GROUP_CHANGE" : log.Key;
							if (!string.IsNullOrEmpty(log.SrcKey))
							{
								keyWork += log.SrcKey;
							}
							// An older entry for the same key is skipped; an equal-time or newer
							// one, later in the log, replaces the stored one.
							if (logLists.ContainsKey(keyWork))
							{
								if (log.OperationTime >= logLists[keyWork].OperationTime)
								{
									logLists.Remove(keyWork);
								}
								else
								{
									continue;
								}
							}
							logLists.Add(keyWork, log);
						}

						Dictionary<string, GetBucketLogResponse.Log> logLists2 = new Dictionary<string, GetBucketLogResponse.Log>();
						foreach (GetBucketLogResponse.Log log in logLists.Values)
						{
							string log_key = "";
							string log_name = "";
							// Entries older than or equal to the parent folder's own last sync are
							// skipped. Example: Cab/Dir/x.txt looks up Cab/Dir/. The source parent
							// of a move or rename is checked the same way below.
							Utils.SplitPath(log.Key, out log_key, out log_name);
							if (string.IsNullOrEmpty(log_key) == false)
							{
								if (log_key.EndsWith("/") == false)
								{
									log_key = log_key + "/";
								}
							}
							SvrObject _SvrObject = DataHelper.GetSvrObjectByKey(account.GUID, log_key);
							if (_SvrObject != null)
							{
								ClntObject _ClntObject = DataHelper.GetClntObjectByID(account.GUID, _SvrObject.ID);
								if (string.IsNullOrEmpty(_ClntObject.LastSyncDate) == false)
								{
									if (log.OperationTime <= Utils.DateTimeOf(_ClntObject.LastSyncDate))
									{
										// req.modifiedSinceTo で進めるが、ありえるので
										// 処理省略
										continue;
									}
								}

							}

							if (string.IsNullOrEmpty(log.SrcKey) == false)
							{
								Utils.SplitPath(log.SrcKey, out log_key, out log_name);
								if (string.IsNullOrEmpty(log_key) == false)
								{
									if (log_key.EndsWith("/") == false)
									{
										log_key = log_key + "/";
									}
								}
								_SvrObject = DataHelper.GetSvrObjectByKey(account.GUID, log_key);
								if (_SvrObject != null)
								{
									ClntObject _ClntObject = DataHelper.GetClntObjectByID(account.GUID, _SvrObject.ID);
									if (string.IsNullOrEmpty(_ClntObject.LastSyncDate) == false)
									{
										if (log.OperationTime <= Utils.DateTimeOf(_ClntObject.LastSyncDate))
										{
											// req.modifiedSinceTo で進めるが、ありえるので
											// 処理省略
											continue;
										}
									}

								}
							}




							// logLists2 is sorted by key string, so time text decides the
							// processing order. A duplicate time gets 1 appended up to 100 times;
							// after that the entry is not added.
							if (logLists2.ContainsKey(log.OperationTimeText))
							{
								// 例外なくエントリに加えたいので、同じキーがあったら文字列に1を加えながら
								// 次を合わせて此処へ来る
								string w_cnt = log.OperationTimeText;

								for (int i = 1; i <= 100; ++i)
								{
									w_cnt += "1";
									if (logLists2.ContainsKey(w_cnt) == false)
									{
										logLists2.Add(w_cnt, log);
										break;
									}
								}
							}
							else
							{
								logLists2.Add(log.OperationTimeText, log);
							}
						}

						var wLogList = from x in logLists2 orderby x.Key select x;
						foreach (KeyValuePair<string, GetBucketLogResponse.Log> pair in wLogList)
						{
							Static.Instance.IsSyncing = true;
							GetBucketLogResponse.Log log = pair.Value;
							// markerId advances on every entry, including those skipped below.
							markerId = log.LogId;
							if (!string.IsNullOrEmpty(log.Key))
							{
								// Under an excluded cabinet, only a MOVE is kept, and it is
								// rewritten as a REMOVE of its source key. A move into an excluded
								// cabinet therefore removes the local copy.
								IEnumerable<NotSyncCabinet> nokori = notSyncCabinets.Where(n => log.Key.ToLower().StartsWith(n.Path.ToLower())).Select(n => n);
								if (nokori != null && nokori.Count() > 0)//除外キャビネット配下
								{
									if (!log.OperationType.ToUpper().Equals("MOVE"))//除外キャビネットへの操作はスルー
									{
										continue;
									}
									log.Key = log.SrcKey;
									log.OperationType = "REMOVE";
								}

								// A rename whose reverse also appears in the page is skipped.
								// Example: a→b and b→a both drop out, leaving the local state as
								// it was.
								if (log.OperationType.ToUpper().Equals("RENAME"))
								{
									bool isPinpon = false;
									foreach (GetBucketLogResponse.Log logChk in logLists.Values)
									{
										if (logChk.OperationType.ToUpper().Equals("RENAME"))
										{
											if (logChk.SrcKey == log.Key)
											{
												if (logChk.Key == log.SrcKey)
												{
													isPinpon = true;
													break;
												}
											}
										}
									}
									if (isPinpon)
									{
										continue;
									}
								}

								if (log.OperationType.ToUpper().Equals("MOVE"))
								{
									bool isPinpon = false;
									foreach (GetBucketLogResponse.Log logChk in logLists.Values)
									{
										if (logChk.OperationType.ToUpper().Equals("MOVE"))
										{
											if (logChk.SrcKey == log.Key)
											{
												if (logChk.Key == log.SrcKey)
												{
													isPinpon = true;
													break;
												}
											}
										}
									}
									Log.Write(MethodBase.GetCurrentMethod(), "isPinpon:" + isPinpon.ToString(), account, log.SrcKey);
									if (isPinpon)
									{
										continue;
									}
								}
							}
							try
							{
								SvrObject svrObject = null;
								ClntObject clntobj = null;
								Dictionary<string, SvrObject> dc = new Dictionary<string, SvrObject>();
								SortedSet<string> cnPaths = new SortedSet<string>();
								VwObject kakuninVw = null;
								string opeType = log.OperationType.ToUpper();

								// A version restore with a different source, or a MODIFY that
								// carries a source, is handled as a RENAME.
								if (opeType.Equals("RESTORE_VERSION")
									&& log.SrcKey != string.Empty
									&& !log.Key.Equals(log.SrcKey))
								{
									opeType = "RENAME";
								}
								if (opeType.Equals("MODIFY")
									&& log.SrcKey != string.Empty)
								{
									opeType = "RENAME";
								}

								switch (opeType)
								{
									case "CREATE":
									case "MODIFY":
									case "RESTORE_FILE":
									case "RESTORE_VERSION":
										// A new cabinet without read or write access is not
										// created locally.
										if (opeType == "CREATE" && log.ObjectType == "CABINET")
										{
											int aclchk = await GetACL(account, log.Key);
											if (aclchk == 0)
											{
												break;
											}
										}
										// An existing row is revived by clearing DelFlg, otherwise
										// a new row is made. Either way it is written as a batch
										// of one.
										svrObject = DataHelper.GetSvrObjectByKey(account.GUID, log.Key);
										if (svrObject != null)
										{
											svrObject.DelFlg = 0;
											SetDataRow(account.GUID, svrObject, log);
											dc.Add(svrObject.Key, svrObject);
											DataHelper.SetObjectForSyncBatch(account, Static.Instance.TempFolder, dc, out cnPaths);
										}
										else
										{
											svrObject = new SvrObject();
											SetDataRow(account.GUID, svrObject, log);
											dc.Add(svrObject.Key, svrObject);
											DataHelper.SetObjectForSyncBatch(account, Static.Instance.TempFolder, dc, out cnPaths);
										}
										foreach (string strPath in cnPaths)
										{
											clntobj = DataHelper.GetClntObjectByPathUpper(account.GUID, strPath);
											DataHelper.UpdateObjectAfterSyncRecreate(account.GUID, clntobj.ID, strPath);
										}
										FormUtils.SHChangeNotify(0, msg.Path);
										kakuninVw = DataHelper.GetVWObjectByPathUpper(
													account.GUID,
													Path.Combine(account.DordetiaFolder, log.Key.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar)));
										CheckAndAutodownload(account, kakuninVw);
										break;
									// The local object at the source is removed first if its row
									// is active. The destination is then written like a create,
									// after the cabinet access check.
									case "RENAME":
									case "MOVE":
										svrObject = DataHelper.GetSvrObjectByKey(account.GUID, log.SrcKey);
										if (svrObject != null)
										{
											Log.Write(MethodBase.GetCurrentMethod(), "svrObject.DelFlg:" + svrObject.DelFlg, null, "");
										}
										if (svrObject != null && svrObject.DelFlg == (int)FlgType.OFF)
										{
											clntobj = DataHelper.GetClntObjectByID(account.GUID, svrObject.ID);
											if (clntobj != null)
											{
												DeleteObject(account, clntobj);
											}
										}
										if (log.ObjectType == "CABINET")
										{
											int aclchk = await GetACL(account, log.Key);
											if (aclchk == 0)
											{
												break;
											}
										}
										svrObject = DataHelper.GetSvrObjectByKey(account.GUID, log.Key);
										if (svrObject != null)
										{
											svrObject.DelFlg = 0;
											SetDataRow(account.GUID, svrObject, log);
											dc.Add(svrObject.Key, svrObject);
											DataHelper.SetObjectForSyncBatch(account, Static.Instance.TempFolder, dc, out cnPaths);
										}
										else
										{
											svrObject = new SvrObject();
											SetDataRow(account.GUID, svrObject, log);
											dc.Add(svrObject.Key, svrObject);
											DataHelper.SetObjectForSyncBatch(account, Static.Instance.TempFolder, dc, out cnPaths);
										}
										foreach (string strPath in cnPaths)
										{
											clntobj = DataHelper.GetClntObjectByPathUpper(account.GUID, strPath);
											DataHelper.UpdateObjectAfterSyncRecreate(account.GUID, clntobj.ID, strPath);
										}
										FormUtils.SHChangeNotify(0, msg.Path);
										kakuninVw = DataHelper.GetVWObjectByPathUpper(
													account.GUID,
													Path.Combine(account.DordetiaFolder, log.Key.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar)));
										CheckAndAutodownload(account, kakuninVw);
										break;
									// Only an active row is deleted, inside a control entry like
									// the deletions in GetListFromList2.
									case "REMOVE":
										svrObject = DataHelper.GetSvrObjectByKey(account.GUID, log.Key);
										if (svrObject != null && svrObject.DelFlg == (int)FlgType.OFF)
										{
											clntobj = DataHelper.GetClntObjectByID(account.GUID, svrObject.ID);
											try
											{
												string ctrlid = System.Guid.NewGuid().ToString();
												DataHelper.InsertControlFolder(account.GUID, ctrlid, clntobj, ProcessingAtAppStrat.SYNC, (int)FlgType.ON);
												DeleteObject(account, clntobj);
												DataHelper.DeleteControlFolder(account.GUID, ctrlid, clntobj);
											}
											catch (Exception e)
											{
												Log.Write(MethodBase.GetCurrentMethod(), "例外発生によりオブジェクト削除ができませんでした。", account, clntobj.Path);
												Log.WriteException(MethodBase.GetCurrentMethod(), e);
											}
											FormUtils.SHChangeNotify(0, msg.Path);
										}
										break;
									// Only cabinets are handled. Access 0 removes the local
									// cabinet. An active row gets its ACL bits updated, and a
									// missing or deleted row is rebuilt from the grant.
									case "ACL_CHANGE":
										if (log.ObjectType == "CABINET")
										{
											int aclchk = await GetACL(account, log.Key);
											if (aclchk == 0)
											{
												svrObject = DataHelper.GetSvrObjectByKey(account.GUID, log.Key);
												if (svrObject != null && svrObject.DelFlg == (int)FlgType.OFF)
												{
													clntobj = DataHelper.GetClntObjectByID(account.GUID, svrObject.ID);
													try
													{
														string ctrlid = System.Guid.NewGuid().ToString();
														DataHelper.InsertControlFolder(account.GUID, ctrlid, clntobj, ProcessingAtAppStrat.SYNC, (int)FlgType.ON);
														DeleteObject(account, clntobj);
														DataHelper.DeleteControlFolder(account.GUID, ctrlid, clntobj);
													}
													catch (Exception e)
													{
														Log.Write(MethodBase.GetCurrentMethod(), "例外発生によりオブジェクト削除ができませんでした。", account, clntobj.Path);
														Log.WriteException(MethodBase.GetCurrentMethod(), e);
													}
												}
											}
											else
											{
												svrObject = DataHelper.GetSvrObjectByKey(account.GUID, log.Key);
												if (svrObject != null && svrObject.DelFlg == (int)FlgType.OFF)
												{
													DataHelper.UpdateACL(
														log.Key,
														(aclchk & 2) == 2,
														(aclchk & 1) == 1,
														account.GUID);
												}
												else
												{
													if (svrObject == null)
													{
														svrObject = new SvrObject();
													}
													SetDataRow4Cabinet(account, svrObject, log, aclchk);
													dc.Add(svrObject.Key, svrObject);
													DataHelper.SetObjectForSyncBatch(account, Static.Instance.TempFolder, dc, out cnPaths);
													foreach (string strPath in cnPaths)
													{
														clntobj = DataHelper.GetClntObjectByPathUpper(account.GUID, strPath);
														DataHelper.UpdateObjectAfterSyncRecreate(account.GUID, clntobj.ID, strPath);
													}
												}
											}
											FormUtils.SHChangeNotify(0, msg.Path);
										}
										break;
									// The rest of the current page is still processed. Paging
									// stops at the next loop check, and a full listing follows.
									case "GROUP_CHANGE":
										isReSync = true;
										break;
									default:
										break;
								}
							}
							catch (Exception e)
							{
								Log.WriteException(MethodBase.GetCurrentMethod(), e);
							}
						}
						isTrunc = req.IsTruncated;
					}
					finally
					{
						if (req != null)
						{
							try
							{
								req.Close();
							}
							catch
							{
							}
						}
					}
				} while (isTrunc);
				if (isReSync)
				{
					// Relists with the same delimiter choice as OnProcess. That listing writes its
					// own watermark, which the one set at the end of this method then replaces.
					// Its finally block also removes this path from NowAllSyncPaths early.
					await GetListFromList2(account, notSyncCabinets, key, ((RefreshMessage)msg).IsFullSync ? "" : "/", msg);
				}
			}
			finally
			{
				Static.Instance.IsSyncEnableInner = true;
				Static.Instance.IsSyncing = false;

				if (((RefreshMessage)msg).IsFullSync)
					DelAllSyncPaths(msg);
			}
			if (msg.ClntObject != null)
			{
				msg.ClntObject.LastSyncDate = Utils.DateTimeTextOf(lastSyncDateNew);
			}
			return ProcEnd.Complete;
		}
		/// <summary>
		/// Fills a server row from a log entry. An unknown ObjectType leaves Type unchanged. A Size
		/// that is not a valid Int32 throws, and the per-entry catch in GetListFromLog2 handles it.
		/// </summary>
		private void SetDataRow(string guid, SvrObject row, GetBucketLogResponse.Log log)
		{
			Account account = DataHelper.GetAccountByGUID(guid);
			row.PathUpper = Path.Combine(account.DordetiaFolder, log.Key.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar)).ToUpper();
			row.Key = log.Key;
			switch (log.ObjectType.ToUpper())
			{
				case "FILE":
					row.Type = (int)DordetiaObjectType.FILE;
					break;
				case "FOLDER":
					row.Type = (int)DordetiaObjectType.FOLDER;
					break;
				case "CABINET":
					row.Type = (int)DordetiaObjectType.CABINET;
					break;
			}
			row.LastModifyDate = Utils.DateTimeTextOf(log.ContentLastModified);
			row.Etag = log.ETag;
			if (!string.IsNullOrEmpty(log.Size))
			{
				row.Size = Int32.Parse(log.Size);
			}
			row.DelFlg = 0;

			if (log.OperationType.ToUpper() == "REMOVE")
			{
				row.DelFlg = (int)FlgType.ON;
			}
			else
			{
				row.DelFlg = (int)FlgType.OFF;
			}
			// LockFlg is cleared only for removed rows. Otherwise it keeps the row's existing
			// value.
			if (row.DelFlg == (int)FlgType.ON)
			{
				row.LockFlg = 0;
			}

			string parent;
			string filename;
			// Permissions are inherited from the parent folder row. Example: Cab/Dir/x.txt looks
			// up Cab/Dir/. A missing parent means no access.
			Utils.SplitPath(log.Key, out parent, out filename);
			if (parent.StartsWith("/"))
			{
				parent = parent.TrimStart('/');
			}
			parent = parent + "/";
			SvrObject vw = DataHelper.GetSvrObjectByKey(guid, parent);
			if (vw != null && vw.CanRead != null && vw.CanRead == (int)FlgType.ON)
			{
				row.CanRead = (int)FlgType.ON;
			}
			else
			{
				row.CanRead = (int)FlgType.OFF;
			}
			if (vw != null && vw.CanWrite != null && vw.CanWrite == (int)FlgType.ON)
			{
				row.CanWrite = (int)FlgType.ON;
			}
			else
			{
				row.CanWrite = (int)FlgType.OFF;
			}

			// A row with neither read nor write access is stored as deleted.
			if (row.CanRead == (int)FlgType.OFF &&
				row.CanWrite == (int)FlgType.OFF)
			{
				row.DelFlg = (int)FlgType.ON;
			}
		}
		/// <summary>
		/// grant uses read=1 and write=2. Example: 1 gives read only, 3 gives both, and 0 stores
		/// the cabinet as deleted.
		/// </summary>
		private void SetDataRow4Cabinet(Account account, SvrObject row, GetBucketLogResponse.Log log, int grant)
		{
			row.PathUpper = Path.Combine(account.DordetiaFolder, log.Key.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar)).ToUpper();
			row.Key = log.Key;
			row.Type = (int)DordetiaObjectType.CABINET;
			row.LastModifyDate = Utils.DateTimeTextOf(log.ContentLastModified);
			row.Etag = log.ETag;
			row.Size = 0;
			row.DelFlg = 0;
			row.LockFlg = 0;
			row.CanRead = (grant & 1) == 1 ? (int)FlgType.ON : (int)FlgType.OFF;
			row.CanWrite = (grant & 2) == 2 ? (int)FlgType.ON : (int)FlgType.OFF;
			if (row.CanRead == (int)FlgType.OFF &&
				row.CanWrite == (int)FlgType.OFF)
			{
				row.DelFlg = (int)FlgType.ON;
			}
		}

		/// <summary>
		/// Queues an automatic download only for a file marked auto and upload whose client and
		/// server ETags differ. An ETag that is null on either side also counts as different.
		/// </summary>
		private void CheckAndAutodownload(Account account, VwObject vwObject)
		{
			if (vwObject == null)
			{
				return;
			}
			if (vwObject.FolderFlg != (int)FlgType.OFF)
			{
				return;
			}
			if (vwObject.AutoFlg != (int)FlgType.ON)
			{
				return;
			}
			if (vwObject.UploadFlg != (int)FlgType.ON)
			{
				return;
			}
			if (vwObject.ClntEtag != null && vwObject.SvrEtag != null && vwObject.ClntEtag == vwObject.SvrEtag)
			{
				return;
			}

			DownloadMessage downloadMessage = new DownloadMessage();
			downloadMessage.Guid = account.GUID;
			downloadMessage.Path = vwObject.Path;
			downloadMessage.DownloadType = DownloadType.AUTO;
			downloadMessage.TemporaryPath = Utils.CreateDownloadTemporaryPath(vwObject.Path);
			downloadMessage.Date = DateTime.Now;
			Static.Instance.Thread4Download.Add(downloadMessage);
		}

		/// <summary>
		/// Returns 0 (no access), 1 (read), 2 (write) or 3 (both). An AccessDenied error returns 0,
		/// and any other failure is thrown to the caller.
		/// </summary>
		private async Task<int> GetACL(Account account, string key)
		{
			int grant = 0;

			var _aclReq = new GetObjectAclRequest(
				account.IsOtgCollaborate,
				account.BucketName,
				key,
				account.GUID);
			await _aclReq.OnExecuteAsync();
			if (_aclReq.ExceptionConnected != null)
			{
				if (_aclReq.ExceptionConnected is StreamReadWebException)
				{
					if (((StreamReadWebException)_aclReq.ExceptionConnected).DordetiaErrorCode == Dordetia.Common.ErrorCode.AccessDenied.ToString())
					{
						return grant;
					}
				}
				throw _aclReq.ExceptionConnected;
			}
			else
			{
				GetObjectAclResponse aclres = (GetObjectAclResponse)_aclReq.GetResponse();
				aclres.Close();
				if (aclres.GrantValue.PermissionList.Contains(DordetiaPermissionType.READ))
					grant += 1;
				if (aclres.GrantValue.PermissionList.Contains(DordetiaPermissionType.WRITE))
					grant += 2;
			}
			return grant;
		}

		#region Delete Sync Message :Thread4Process専用
		/// <summary>
		/// SyncMessageファイル削除
		/// </summary>
		/// <returns></returns>
		private bool DeleteSyncMessageFile()
		{
			string syncFile = Path.Combine(Path.GetTempPath(), "DordetiaSync.__dordetia__");
			if (File.Exists(syncFile))
			{
				return Utils.SafeDeleteFile(syncFile);
			}
			return true;
		}
		#endregion

		/// <summary>
		/// The first registration for a path wins. A later message for the same path leaves the
		/// existing entry in place.
		/// </summary>
		private void AddAllSyncPaths(Message msg)
		{
			if (!Static.Instance.NowAllSyncPaths.ContainsKey(msg.Path))
				Static.Instance.NowAllSyncPaths.TryAdd(msg.Path, msg);
		}

		/// <summary>
		/// Removes the path whichever message registered it.
		/// </summary>
		private void DelAllSyncPaths(Message msg)
		{
			if (Static.Instance.NowAllSyncPaths.ContainsKey(msg.Path))
			{
				Message dummy;
				Static.Instance.NowAllSyncPaths.TryRemove(msg.Path, out dummy);
			}
		}
	}
}
