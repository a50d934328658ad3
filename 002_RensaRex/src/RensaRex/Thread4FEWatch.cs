/*
 * Collects file system events under an account's Dordetia folder, filters them, and folds each one
 * into a pending entry for the folder that holds the change, keyed by folder path. Each watcher
 * event is handled on a pool task that takes eventMutex before it touches tempMsgs or the shared
 * Static.Instance tables for creates, renames and deleted folders. A one-shot timer, re-armed
 * every second, sorts pending folders by last event time. It forwards to
 * Static.Instance.Thread4FEMng those quiet for longer than Config.WaitAfterFsEvent and accepted by
 * JudgeSalvage. Items created or changed directly in the root folder are moved to an escape folder
 * and reported as errors instead of being queued.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using Dordetia.Common;
using System.Threading;
using System.Threading.Tasks;

namespace RensaRex
{
	public class Thread4FEWatch : WorkerThread
	{
		private Account account;
		private FileSystemWatcher watcherFile;
		private FileSystemWatcher watcherFolder;
		private Timer timer;
		/// <summary>
		/// Guards tempMsgs across handler tasks, the timer callbacks, Contains and Add. A Mutex
		/// belongs to the thread that took it, so each WaitOne is released in a finally on that
		/// same thread.
		/// </summary>
		private Mutex eventMutex = new Mutex();
		/// <summary>
		/// Pending folders keyed by path and compared case-insensitively; a burst of events in one
		/// folder keeps a single entry whose Date each event pushes forward.
		/// </summary>
		private Dictionary<string, Message> tempMsgs = new Dictionary<string, Message>(StringComparer.CurrentCultureIgnoreCase);

		public Thread4FEWatch(Account _account)
		{
			account = _account;
			// Watches name and last-write changes of files across the whole tree; folder events
			// come from watcherFolder, so folder deletions reach fswOnDeletedFolder rather than
			// fswOnDeleted.
			watcherFile = new FileSystemWatcher(account.DordetiaFolder, "*.*");
			watcherFile.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
			watcherFile.Created += new FileSystemEventHandler(fswOnCreated);
			watcherFile.Changed += new FileSystemEventHandler(fswOnChanged);
			watcherFile.Deleted += new FileSystemEventHandler(fswOnDeleted);
			watcherFile.Renamed += new RenamedEventHandler(fswOnRenamed);

			watcherFile.IncludeSubdirectories = true;
			watcherFile.InternalBufferSize = 64 * 1024;
			watcherFile.EnableRaisingEvents = true;

			watcherFolder = new FileSystemWatcher(account.DordetiaFolder, "*.*");
			watcherFolder.NotifyFilter = NotifyFilters.DirectoryName;
			watcherFolder.Created += new FileSystemEventHandler(fswOnCreated);
			watcherFolder.Changed += new FileSystemEventHandler(fswOnChanged);
			watcherFolder.Deleted += new FileSystemEventHandler(fswOnDeletedFolder);
			watcherFolder.Renamed += new RenamedEventHandler(fswOnRenamed);

			watcherFolder.IncludeSubdirectories = true;
			watcherFolder.InternalBufferSize = 64 * 1024;
			watcherFolder.EnableRaisingEvents = true;

			// One-shot timer: the first tick comes after 1000 ms with no period, and Callback
			// disposes it and makes a new one, so ticks never overlap.
			timer = new Timer(Callback, null, 1000, Timeout.Infinite);
		}

		public override void Dispose()
		{
			// Stops the timer before turning off both watchers, then leaves the rest of disposal
			// to the base class.
			if (timer != null) timer.Dispose();

			watcherFile.EnableRaisingEvents = false;
			watcherFolder.EnableRaisingEvents = false;
			base.Dispose();
		}

		/// <summary>
		/// Reports whether a folder is pending, checked under eventMutex like every other access to
		/// tempMsgs.
		/// </summary>
		public bool Contains(string path)
		{
			eventMutex.WaitOne();
			try
			{
				return tempMsgs.ContainsKey(path);
			}
			finally
			{
				eventMutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Ticks once a second and forwards settled folders in ascending Date order. An entry stays
		/// in tempMsgs while it is too recent or JudgeSalvage refuses it, and is tried again on the
		/// next tick. Once accepted it is removed whether or not the folder still exists, so a
		/// folder that has vanished is dropped without being forwarded.
		/// </summary>
		private void Callback(object state)
		{
			eventMutex.WaitOne();
			try
			{
				timer.Dispose();

				// tempMsgs is read and changed under eventMutex, as the handler tasks do.
				if (tempMsgs.Count > 0)
				{
					Message[] msgs = new Message[tempMsgs.Count];
					tempMsgs.Values.CopyTo(msgs, 0);

					List<Message> sortMsgs = new List<Message>();
					sortMsgs.AddRange(msgs);
					sortMsgs.Sort(delegate(Message a, Message b) { return a.Date.CompareTo(b.Date); });
					msgs = sortMsgs.ToArray();
					for (int i = 0; i < msgs.Length; i++)
					{
						// Example: a file deleted at time t leaves Date = t + 1 s, so its folder
						// qualifies only when a tick sees the clock past t + 1 s +
						// WaitAfterFsEvent ms; any newer event in that folder restarts the wait.
						if ((DateTime.Now - msgs[i].Date).TotalMilliseconds > Config.WaitAfterFsEvent &&
							JudgeSalvage(account, msgs[i]))
						{
							if (Directory.Exists(msgs[i].Path))
							{
								Static.Instance.Thread4FEMng.Add(msgs[i]);
							}
							tempMsgs.Remove(msgs[i].Path);
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.WriteException(MethodInfo.GetCurrentMethod(), e);
			}
			finally
			{
				eventMutex.ReleaseMutex();
				// Re-armed in finally, so an exception or an empty table still leads to a next
				// tick.
				timer = new Timer(Callback, null, 1000, Timeout.Infinite);
			}
		}

		private void fswOnCreated(object sender, FileSystemEventArgs e)
		{
			// The work runs on a pool task so the watcher thread returns at once; the debug line
			// is written on a separate task and is not ordered with the rest.
			Task.Factory.StartNew(() =>
			{
				try
				{
					Task.Factory.StartNew(() =>
					{
						Log.WriteDebug(MethodInfo.GetCurrentMethod(), "fswOnCreated:" + e.FullPath);
					});

					// Every early return below still passes through the finally that releases the
					// mutex.
					eventMutex.WaitOne();

					string fullpath = Utils.GetLongPath(e.FullPath);

					// 対象外は ignore（パスを tempMsgs に積まない）
					if (fullpath.EndsWith("__dordetia__")) return;
					if (Utils.IsTempFileName(fullpath)) return;
					if (fullpath.ToLower().Contains(account.GUID.ToLower())) return;
					if (fullpath.Equals(account.DordetiaFolder, StringComparison.CurrentCultureIgnoreCase)) return;
					if (fullpath.Equals(Path.GetDirectoryName(account.DordetiaFolder), StringComparison.CurrentCultureIgnoreCase)) return;
					// Throws if the item is already gone; the catch logs the exception and the
					// event is dropped.
					FileAttributes fa = File.GetAttributes(fullpath);
					if (fa.HasFlag(FileAttributes.Hidden) || fa.HasFlag(FileAttributes.System)) return;

					// An item created directly in the root is moved to an escape folder under a
					// timestamped name with CONFLICT status and reported as access denied; nothing
					// is queued for it.
					if (account.DordetiaFolder.Equals(Path.GetDirectoryName(fullpath),
						StringComparison.CurrentCultureIgnoreCase))
					{
						if (Directory.Exists(fullpath))
						{
							Process process = new Process();
							string escapedPath = process.MoveFolderToEscapeFolder(fullpath, account.DordetiaFolder, Utils.DateTimeTextWithMillisecOf(DateTime.Now)
																				, account, ErrorStatus.CONFLICT);
							Log.WriteOperation(Properties.Resources.OperationTypeCreateFolder, Properties.Resources.messStart
								, "", account.ID, DateTime.Now, fullpath, "");

							if (string.IsNullOrEmpty(escapedPath))
							{
								Log.Write(MethodInfo.GetCurrentMethod(), "MoveFolderToEscapeFolder失敗", account, fullpath);
							}
							ErrorData.SendError(Properties.Resources.errMessAccessDenied, fullpath);
							Log.WriteOperation(Properties.Resources.OperationTypeCreateFolder, Properties.Resources.messResultFail
								, Properties.Resources.errMessAccessDenied, account.ID, DateTime.Now, fullpath, "");
						}
						if(File.Exists(fullpath))
						{
							Process proc = new Process();
							proc.MoveFileToEscapeFolder(fullpath, account.DordetiaFolder, Utils.DateTimeTextWithMillisecOf(DateTime.Now), account
															, ErrorStatus.CONFLICT);
							Log.WriteOperation(Properties.Resources.OperationTypeCreateFile, Properties.Resources.messStart
								, "", account.ID, DateTime.Now, fullpath, "");
							ErrorData.SendError(Properties.Resources.errMessAccessDenied, fullpath);
							Log.WriteOperation(Properties.Resources.OperationTypeCreateFile, Properties.Resources.messResultFail
								, Properties.Resources.errMessAccessDenied, account.ID, DateTime.Now, fullpath, "");
						}

						return;
					}

					string nm = Path.GetFileName(fullpath);
					// A folder with this name was deleted moments ago and its timer has not fired
					// yet; clearing both entries stops fswOnDeletedFolder from recording it in
					// DeletedFolders and queuing its parent.
					if (Static.Instance.DireDeleted4Created.ContainsKey(nm))
					{
						string s;
						if (Static.Instance.DireDeletedTemp.ContainsKey(nm))
						{
							Static.Instance.DireDeletedTemp.TryRemove(nm, out s);
						}
						Static.Instance.DireDeleted4Created.TryRemove(nm, out s);
					}

					var createMsg = new RawCreateMessage
					{
						Guid = account.GUID,
						Path = fullpath,
						ObjectID = Utils.GetFileObjectID(fullpath),
						Date = DateTime.Now
					};
					if ("0".Equals(createMsg.ObjectID))
					{
						Log.Write(MethodInfo.GetCurrentMethod(), "objectID = 0", account, fullpath);
					}

					// Creates is keyed by the file object ID; an existing record is replaced only
					// when it is older than Ts4FE or names another path, compared
					// case-insensitively through ToUpper.
					if (!Static.Instance.Creates.ContainsKey(createMsg.ObjectID.ToString()))
					{
						Static.Instance.Creates.Add(createMsg.ObjectID.ToString(), createMsg);
					}
					else
					{
						var prev = Static.Instance.Creates[createMsg.ObjectID.ToString()];
						if (prev.Date < DateTime.Now - Static.Instance.Ts4FE || prev.Path.ToUpper() != fullpath.ToUpper())
						{
							Static.Instance.Creates.Remove(createMsg.ObjectID.ToString());
							Static.Instance.Creates.Add(createMsg.ObjectID.ToString(), createMsg);
						}
					}

					// 親ディレクトリを tempMsgs に積む/更新する
					string parent = Path.GetDirectoryName(fullpath);
					// The parent is queued rather than the created item, and its Date is refreshed
					// if it is already pending.
					if (Directory.Exists(parent))
					{
						if (!tempMsgs.ContainsKey(parent))
						{
							var m = new Message { Guid = account.GUID, Path = parent, Date = DateTime.Now };
							tempMsgs.Add(parent, m);
						}
						else
						{
							tempMsgs[parent].Date = DateTime.Now;
						}
					}
				}
				catch (Exception exp)
				{
					Log.WriteException(MethodInfo.GetCurrentMethod(), exp);
				}
				finally
				{
					eventMutex.ReleaseMutex();
				}
			});
		}

		private void fswOnChanged(object sender, FileSystemEventArgs e)
		{
			Task.Factory.StartNew(() =>
			{
				try
				{
					Task.Factory.StartNew(() =>
					{
						Log.WriteDebug(MethodInfo.GetCurrentMethod(), "fswOnChanged:" + e.FullPath);
					});
					eventMutex.WaitOne();

					string fullpath = Utils.GetLongPath(e.FullPath);

					// Acts only when the path is an existing file; any other Changed event is
					// ignored.
					if (File.Exists(fullpath))
					{
						string dirPath = Path.GetDirectoryName(fullpath);

						// Walks up from the file's folder and stops at the root or at any path no
						// longer than it; a missing ancestor drops the event. Example: with root
						// C:\R, file C:\R\a\b\f.txt checks C:\R\a\b, then C:\R\a, then stops at
						// C:\R.
						for (string folderPath = dirPath;
							!folderPath.Equals(account.DordetiaFolder, StringComparison.CurrentCultureIgnoreCase) &&
							folderPath.Length > account.DordetiaFolder.Length;
							folderPath = Path.GetDirectoryName(folderPath))
						{
							if (!Directory.Exists(folderPath))
							{
								return;
							}
						}

						// 対象外は ignore（パスを tempMsgs に積まない）
						if (fullpath.EndsWith("__dordetia__")) return;
						if (Utils.IsTempFileName(fullpath)) return;
						if (fullpath.ToLower().Contains(account.GUID.ToLower())) return;

						// A file changed directly in the root is escaped and reported as in
						// fswOnCreated and is not queued.
						if (account.DordetiaFolder.Equals(Path.GetDirectoryName(fullpath),
							StringComparison.CurrentCultureIgnoreCase))
						{
							Process proc = new Process();
							proc.MoveFileToEscapeFolder(fullpath, account.DordetiaFolder, Utils.DateTimeTextWithMillisecOf(DateTime.Now), account
														, ErrorStatus.CONFLICT);
							Log.WriteOperation(Properties.Resources.OperationTypeChangeFile, Properties.Resources.messStart
								, "", account.ID, DateTime.Now, fullpath, "");
							ErrorData.SendError(Properties.Resources.errMessAccessDenied, fullpath);
							Log.WriteOperation(Properties.Resources.OperationTypeChangeFile, Properties.Resources.messResultFail
								, Properties.Resources.errMessAccessDenied, account.ID, DateTime.Now, fullpath, "");

							return;
						}

						if (!tempMsgs.ContainsKey(dirPath))
						{
							Message m = new Message
							{
								Guid = account.GUID,
								Path = dirPath,
								Date = DateTime.Now
							};
							tempMsgs.Add(dirPath, m);
						}
						else
						{
							tempMsgs[dirPath].Date = DateTime.Now;
						}
					}
				}
				catch (Exception exp)
				{
					Log.WriteException(MethodInfo.GetCurrentMethod(), exp);
				}
				finally
				{
					eventMutex.ReleaseMutex();
				}
			});
		}

		/// <summary>
		/// Handles deletions reported by watcherFile; unlike fswOnCreated there is no attribute
		/// check, because the item no longer exists.
		/// </summary>
		private void fswOnDeleted(object sender, FileSystemEventArgs e)
		{
			Task.Factory.StartNew(() =>
			{
				try
				{
					Task.Factory.StartNew(() =>
					{
						Log.WriteDebug(MethodInfo.GetCurrentMethod(), "fswOnDeleted:" + e.FullPath);
					});
					eventMutex.WaitOne();

					string fullpath = Utils.GetLongPath(e.FullPath);

					// 対象外は ignore（パスを tempMsgs に積まない）
					if (fullpath.EndsWith("__dordetia__")) return;
					if (Utils.IsTempFileName(fullpath)) return;
					if (fullpath.ToLower().Contains(account.GUID.ToLower())) return;
					if (fullpath.Equals(account.DordetiaFolder, StringComparison.CurrentCultureIgnoreCase)) return;
					if (fullpath.Equals(Path.GetDirectoryName(account.DordetiaFolder), StringComparison.CurrentCultureIgnoreCase)) return;

					string parent = Path.GetDirectoryName(fullpath);
					if (!tempMsgs.ContainsKey(parent))
					{
						// Date is set one second ahead, so the folder waits an extra second before
						// Callback can forward it.
						Message m = new Message
						{
							Guid = account.GUID,
							Path = parent,
							Date = DateTime.Now.AddSeconds(1)
						};
						tempMsgs.Add(parent, m);
					}
					else
					{
						tempMsgs[parent].Date = DateTime.Now.AddSeconds(1);
					}
				}
				catch (Exception exp)
				{
					Log.WriteException(MethodInfo.GetCurrentMethod(), exp);
				}
				finally
				{
					eventMutex.ReleaseMutex();
				}
			});
		}

		/// <summary>
		/// Holds back the decision on a deleted folder for 10 ms so that a matching create can
		/// cancel it. The name goes into DireDeleted4Created and DireDeletedTemp with the path as
		/// the watcher reported it. If fswOnCreated sees a folder of the same name first, it
		/// removes both entries and the timer callback does nothing.
		/// </summary>
		private void fswOnDeletedFolder(object sender, FileSystemEventArgs e)
		{
			Task.Factory.StartNew(() =>
			{
				try
				{
					Task.Factory.StartNew(() =>
					{
						Log.WriteDebug(MethodInfo.GetCurrentMethod(), "fswOnDeletedFolder:" + e.FullPath);
					});

					eventMutex.WaitOne();

					string fullpath = Utils.GetLongPath(e.FullPath);

					// 対象外は ignore（パスを tempMsgs に積まず副作用も持たない）
					if (fullpath.EndsWith("__dordetia__")) return;
					if (fullpath.ToLower().Contains(account.GUID.ToLower())) return;
					if (fullpath.Equals(account.DordetiaFolder, StringComparison.CurrentCultureIgnoreCase)) return;
					if (fullpath.Equals(Path.GetDirectoryName(account.DordetiaFolder), StringComparison.CurrentCultureIgnoreCase)) return;

					// 親ディレクトリの tempMsgs 追加（Timer 内側で行う）
					string fullPath = e.FullPath;
					// The lookup tables use the name and path from e.FullPath, while
					// DeletedFolders and the queued parent use the long-path form held in
					// fullpath.
					string name = Path.GetFileName(fullPath);

					// If an entry for this name already exists, the earlier path is kept.
					if (!Static.Instance.DireDeleted4Created.ContainsKey(name))
					{
						Static.Instance.DireDeleted4Created.TryAdd(name, fullPath);
					}
					if (!Static.Instance.DireDeletedTemp.ContainsKey(name))
					{
						Static.Instance.DireDeletedTemp.TryAdd(name, fullPath);
					}

					Timer timerOnDeleted = null;
					TimerCallback timerCallback = (state) =>
					{
						try
						{
							// Removes the name only while it still maps to this deletion's path,
							// so an entry written by another deletion of a same-named folder
							// survives.
							if (Static.Instance.DireDeleted4Created.ContainsKey(name) &&
								Static.Instance.DireDeleted4Created[name] == fullPath)
							{
								string s;
								Static.Instance.DireDeleted4Created.TryRemove(name, out s);
							}
							// If DireDeletedTemp still holds the name, no create has cancelled it,
							// so the deletion counts as real: the folder is added to
							// DeletedFolders and its parent is queued one second ahead.
							if (Static.Instance.DireDeletedTemp.ContainsKey(name))
							{
								string s;
								Static.Instance.DireDeletedTemp.TryRemove(name, out s);

								if (!Static.Instance.DeletedFolders.ContainsKey(fullpath) &&
									!Static.Instance.DeletedFolders.TryAdd(fullpath, fullpath))
								{
									Log.Write(MethodInfo.GetCurrentMethod(), "DeletedFolders追加失敗", account, fullpath);
								}

								// This runs on the timer thread, so it takes eventMutex itself.
								string dir = Path.GetDirectoryName(fullpath);
								eventMutex.WaitOne();
								try
								{
									if (!tempMsgs.ContainsKey(dir))
									{
										Message m = new Message
										{
											Guid = account.GUID,
											Path = dir,
											Date = DateTime.Now.AddSeconds(1)
										};
										tempMsgs.Add(dir, m);
									}
									else
									{
										tempMsgs[dir].Date = DateTime.Now.AddSeconds(1);
									}
								}
								finally
								{
									eventMutex.ReleaseMutex();
								}
							}
							// Each deleted folder gets its own one-shot timer, which its callback
							// disposes here once the work is done.
							timerOnDeleted.Dispose();
						}
						catch (Exception exp)
						{
							Log.WriteException(MethodInfo.GetCurrentMethod(), exp);
						}
					};
					timerOnDeleted = new Timer(timerCallback, null, 10, Timeout.Infinite);
				}
				catch (Exception exp)
				{
					Log.WriteException(MethodInfo.GetCurrentMethod(), exp);
				}
				finally
				{
					eventMutex.ReleaseMutex();
				}
			});
		}

		/// <summary>
		/// Records the rename in RenameDistinations under the new path and in RenameSources under
		/// the old path, both holding the same message, then queues the new path's parent.
		/// </summary>
		private void fswOnRenamed(object sender, RenamedEventArgs e)
		{
			Task.Factory.StartNew(() =>
			{
				try
				{
					Task.Factory.StartNew(() =>
					{
						Log.WriteDebug(MethodInfo.GetCurrentMethod(), "fswOnRenamed:" + e.FullPath + ":" + e.OldFullPath);
					});

					eventMutex.WaitOne();

					string fullpath = Utils.GetLongPath(e.FullPath);
					string oldpath = Utils.GetLongPath(e.OldFullPath);

					// 対象外は ignore（tempMsgs に積まず副作用も持たない）
					if (fullpath.EndsWith("__dordetia__")) return;
					if (oldpath.EndsWith("__dordetia__")) return;
					if (fullpath.ToLower().Contains(account.GUID.ToLower())) return;

					// The object type is decided by what exists at the new path when the task
					// runs.
					RenameMessage msg = new RenameMessage
					{
						Guid = account.GUID,
						SourcePath = oldpath,
						DistinationPath = fullpath,
						ObjectType = Directory.Exists(fullpath) ? ObjectType.FOLDER : ObjectType.FILE,
						Date = DateTime.Now,
						IsInProgress = false,
						ObjectID = Utils.GetFileObjectID(fullpath)
					};

					if ("0".Equals(msg.ObjectID))
					{
						Log.Write(MethodInfo.GetCurrentMethod(), "objectID = 0", account, fullpath);
					}

					if (!Static.Instance.RenameDistinations.ContainsKey(fullpath))
					{
						Static.Instance.RenameDistinations.Add(fullpath, msg);
					}
					else
					{
						// An existing record for this path is replaced only once it is older than
						// Ts4FE, so repeated renames within that span keep the first message.
						if (Static.Instance.RenameDistinations[fullpath].Date < DateTime.Now - Static.Instance.Ts4FE)
						{
							Static.Instance.RenameDistinations.Remove(fullpath);
							Static.Instance.RenameDistinations.Add(fullpath, msg);
						}
					}
					if (!Static.Instance.RenameSources.ContainsKey(oldpath))
					{
						Static.Instance.RenameSources.Add(oldpath, msg);
					}
					else
					{
						if (Static.Instance.RenameSources[oldpath].Date < DateTime.Now - Static.Instance.Ts4FE)
						{
							Static.Instance.RenameSources.Remove(oldpath);
							Static.Instance.RenameSources.Add(oldpath, msg);
						}
					}

					string dirPath = Path.GetDirectoryName(fullpath);
					if (!tempMsgs.ContainsKey(dirPath))
					{
						Message m = new Message
						{
							Guid = account.GUID,
							Path = dirPath,
							Date = DateTime.Now
						};
						tempMsgs.Add(dirPath, m);
					}
					else
					{
						tempMsgs[dirPath].Date = DateTime.Now;
					}
				}
				catch (Exception exp)
				{
					Log.WriteException(MethodInfo.GetCurrentMethod(), exp);
				}
				finally
				{
					eventMutex.ReleaseMutex();
				}
			});
		}

		/// <summary>
		/// Queues a folder from outside the watcher under eventMutex. An existing entry only has
		/// its Date refreshed, and the passed message is dropped.
		/// </summary>
		public new void Add(string s, Message msg)
		{
			eventMutex.WaitOne();
			try
			{
				if (!tempMsgs.ContainsKey(msg.Path))
				{
					tempMsgs.Add(msg.Path, msg);
				}
				else
				{
					tempMsgs[msg.Path].Date = DateTime.Now;
				}
			}
			catch (Exception exp)
			{
				Log.WriteException(MethodInfo.GetCurrentMethod(), exp);
			}
			finally
			{
				eventMutex.ReleaseMutex();
			}
		}

        /// <summary>
        /// Decides whether a pending folder may be forwarded now; false leaves it in tempMsgs for a
        /// later tick. It refuses while the folder, or a sync path its path starts with, is being
        /// synced, and while IsSyncEnableInner is false. It also refuses while the folder itself,
        /// an ancestor or a descendant is in a running rename or copy, and each refusal is logged
        /// with its reason.
        /// </summary>
        private bool JudgeSalvage(Account account, Message msg)
		{
			if (Static.Instance.NowSyncPaths.ContainsKey(msg.Path))
			{
				Log.Write(MethodInfo.GetCurrentMethod(), "同期中(NowSyncPaths)", null, msg.Path);
				return false;
			}
			// 親 sync path の下や sync path 自体が変化したイベントは対象外。
			foreach (string syncPath in Static.Instance.NowAllSyncPaths.Keys)
			{
				// A plain string prefix test, so any folder under a sync path is refused.
				if (msg.Path.Equals(syncPath) || msg.Path.StartsWith(syncPath))
				{
					Log.Write(MethodInfo.GetCurrentMethod(), "上位が同期中:" + syncPath, account, msg.Path);
					return false;
				}
			}
			if (!Static.Instance.IsSyncEnableInner)
			{
				Log.Write(MethodInfo.GetCurrentMethod(), "同期中(IsSyncEnableInner)", null, msg.Path);
				return false;
			}
			// If the path itself is in one of these tables, the prefix checks are skipped and the
			// lines after the block log which table held it.
			if (
				!Static.Instance.NowSalvagePaths.ContainsKey(msg.Path) &&
				!Static.Instance.ExecRenameDistinations.ContainsKey(msg.Path) &&
				!Static.Instance.ExecRenameSources.ContainsKey(msg.Path) &&
				!Static.Instance.Copies.ContainsKey(msg.Path))
			{
				foreach (string s in Static.Instance.ExecRenameDistinations.Keys)
				{
					if (msg.Path.StartsWith(s))
					{
						Log.Write(MethodInfo.GetCurrentMethod(), "上位がリネーム処理中:" + s, account, msg.Path);
						return false;
					}
					if (s.StartsWith(msg.Path))
					{
						Log.Write(MethodInfo.GetCurrentMethod(), "下位がリネーム処理中:" + s, account, msg.Path);
						return false;
					}
				}
				foreach (string s in Static.Instance.ExecRenameSources.Keys)
				{
					if (msg.Path.StartsWith(s))
					{
						Log.Write(MethodInfo.GetCurrentMethod(), "上位がリネーム処理中:" + s, account, msg.Path);
						return false;
					}
					if (s.StartsWith(msg.Path))
					{
						Log.Write(MethodInfo.GetCurrentMethod(), "下位がリネーム処理中:" + s, account, msg.Path);
						return false;
					}
				}
				foreach (string s in Static.Instance.Copies.Keys)
				{
					// Each Copies key is combined with the root and reduced to its folder, then
					// compared both ways. Example: key a\f.txt gives root\a, which refuses
					// root\a\b below it and the root above it.
					string p = Path.GetDirectoryName(Path.Combine(account.DordetiaFolder, s));
					if (msg.Path.StartsWith(p))
					{
						Log.Write(MethodInfo.GetCurrentMethod(), "上位がコピー中:" + s, account, msg.Path);
						return false;
					}
					if (p.StartsWith(msg.Path))
					{
						Log.Write(MethodInfo.GetCurrentMethod(), "下位がコピー中:" + s, account, msg.Path);
						return false;
					}
				}
				return true;
            }

			if (Static.Instance.NowSalvagePaths.ContainsKey(msg.Path)) Log.Write(MethodInfo.GetCurrentMethod(), "取りこぼし中(NowSalvagePaths)", account, msg.Path);
			else if (Static.Instance.ExecRenameDistinations.ContainsKey(msg.Path)) Log.Write(MethodInfo.GetCurrentMethod(), "移動、リネーム中(ExecRenameDistinations)", account, msg.Path);
			else if (Static.Instance.ExecRenameSources.ContainsKey(msg.Path)) Log.Write(MethodInfo.GetCurrentMethod(), "移動、リネーム中(ExecRenameSources)", account, msg.Path);
			else if (Static.Instance.Copies.ContainsKey(msg.Path)) Log.Write(MethodInfo.GetCurrentMethod(), "コピー中(Copies)", account, msg.Path);
			return false;
		}
    }
}
