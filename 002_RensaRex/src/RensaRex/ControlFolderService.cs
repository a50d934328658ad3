/*
 * Applies per-account folder control records. At startup it queues a full refresh for folders
 * marked SYNC. During salvage it decides whether a delete under a controlled folder is skipped.
 * Both read the records through DataHelper.GetControlFolders, keyed by account GUID.
 */
using Dordetia.Common;
using Dordetia.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace RensaRex
{
	public static class ControlFolderService
	{
		/// <summary>
		/// アプリケーション起動時の制御フォルダー処理時の処理を実行します
		/// </summary>
		public static void ExecuteProcessingAtAppStrat()
		{
			// Runs on a thread-pool task and returns at once, so callers do not wait for the
			// queueing to finish.
			Task.Run(() =>
			{
				try
				{
					// An exception for one account is logged and the loop moves on to the next
					// account.
					foreach (var acc in Static.Instance.Accounts)
					{
						try
						{
							//-- アカウントに紐づく制御テーブルを取得
							var cfdics = DataHelper.GetControlFolders(acc.Value.GUID);
							if (cfdics.Count <= 0)
							{
								continue;
							}

							//-- 同期処理とするオブジェクトのパスのリスト（重複しないようにするため）
							List<string> sync_path_list = new List<string>();

							//-- 取得した制御テーブルを元に処理キューに格納
							foreach (var cfd in cfdics)
							{
								//-- 起動時同期（同期から先に処理）
								if (cfd.Value.ProcessingAtAppStrat == ProcessingAtAppStrat.SYNC)
								{
									// Exact, case-sensitive match, so each path is queued at most
									// once per account; a repeat is logged.
									if (!sync_path_list.Contains(cfd.Value.Path))
									{
										sync_path_list.Add(cfd.Value.Path);
									}
									else
									{
										Log.Write(MethodBase.GetCurrentMethod(), $"フォルダー制御テーブルのフォルダーパスが重複したことにより同期処理を除外しました。" +
																				 $"[GUID:{cfd.Value.Guid}][パス:{cfd.Value.Path}]", acc.Value);
									}
								}
								//-- その他
								else
								{
									Log.Write(MethodBase.GetCurrentMethod(), $"ProcessingAtAppStratの設定内容が誤っています。" +
																			 $"[パス:{cfd.Value.Path}][処理:{cfd.Value.ProcessingAtAppStrat}]");
								}
							}

							//-- 起動時同期処理
							foreach (var path in sync_path_list)
							{
								var clntObject = DataHelper.GetClntObjectByPathUpper(acc.Value.GUID, path);

								//-- 関連するオブジェクトを削除
								var rp = new RefreshProcess();
								// Each path's related objects and its SYNC control record are
								// deleted before the refresh is queued.
								rp.DeleteObject(acc.Value, clntObject);

								//-- 制御フォルダテーブルのレコードを削除
								DataHelper.DeleteControlFolderByPath(acc.Value.GUID, clntObject, ProcessingAtAppStrat.SYNC);

								var msg = new RefreshMessage();
								// The refresh targets the parent: path C:\Root\A\B queues
								// C:\Root\A.
								msg.Path = Path.GetDirectoryName(path);//-- 親フォルダー
								msg.Guid = acc.Value.GUID;
								msg.Date = DateTime.Now;
								msg.IsFullSync = true;
								msg.IsSyncAll = true;
								msg.IsBuckGround = false;//-- フォアグラウンドプロセス
								msg.IsExecSalvage = true; //-- 取りこぼしレコードに対して、削除が必要。
								msg.IsAutoDownload = false;//-- DL済みファイルは見に行かない
								Static.Instance.Thread4Exp.Add(msg);

								Log.Write(MethodBase.GetCurrentMethod(), $"フォルダー制御テーブルの情報により同期処理をキューイングしました。[パス:{path}]", acc.Value);
							}
						}
						catch (Exception ex)
						{
							Log.WriteException(MethodBase.GetCurrentMethod(), ex);
							continue;
						}
					}
				}
				catch (Exception ex)
				{
					Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				}
			});
		}


		/// <summary>
		/// フォルダー制御テーブルを確認して、削除要求をスキップするかを判定する
		/// </summary>
		/// <param name="accountGuid"></param>
		/// <param name="delPath"></param>
		/// <returns></returns>
		public static bool IsDeleteSalvage(string accountGuid, string delPath)
		{
			try
			{
				//-- アカウントに紐づく制御テーブルを取得
				var cfdics = DataHelper.GetControlFolders(accountGuid);
				if (cfdics.Count <= 0)
				{
					return false;
				}

				foreach (var cfd in cfdics)
				{
					// Appending a backslash makes the prefix test match whole folder names:
					// C:\Root\A\x.txt\ starts with C:\Root\A\, but C:\Root\AB\x.txt\ does not; the
					// folder itself also matches.
					string delpath4cmp = delPath + "\\";
					string cfpath4cmp = cfd.Value.Path + "\\";
					if (delpath4cmp.StartsWith(cfpath4cmp, StringComparison.OrdinalIgnoreCase))
					{
						// Only a flag value of exactly 1 skips the delete; the first matching
						// record with it decides.
						if (cfd.Value.IsDelSkipAtSalvage == 1)
						{
							Log.Write(MethodBase.GetCurrentMethod(), $"取りこぼし処理時に削除要求をスキップする" +
																	 $"[フォルダー制御パス:{cfd.Key}][当該削除パス:{delPath}]");
							return true;
						}
					}
				}

				//-- 削除をスキップするケースには当てはまらない
				return false;
			}
			catch (Exception ex)
			{
				Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				Log.Write(MethodBase.GetCurrentMethod(), $"例外が発生したので取りこぼし処理時に削除要求をスキップする" +
														 $"[アカウントGUID:{accountGuid}][当該削除パス:{delPath}]");
				// On an error the delete is skipped rather than performed.
				return true;
			}
		}

	}
}
