using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using Dordetia.Common;
using Dordetia.DB;
using RensaRex;
using Xunit;

namespace Tests
{
	/// <summary>002 のDB層 (Dordetia.DB.DataHelper) を、処理クラスが呼ぶ形で、同梱のスキーマから作った新しいDBに対して試す</summary>
	public class RensaRexDbTests : IDisposable
	{
		/// <summary>Mono の ProgramData\IXLARIO CORPORATION\RensaRexClient (DataHelper が DB を開く場所)</summary>
		internal static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXLARIO CORPORATION", "RensaRexClient");

		readonly string guid = Guid.NewGuid().ToString();
		readonly string cabinet = TestEnv.NewTempDir();
		readonly Account account;

		public RensaRexDbTests()
		{
			TestEnv.Init();
			CreateDb(guid + "_object.db", "object.sql");
			CreateDb(guid + "_account.db", "account.sql",
				"INSERT INTO ACCOUNT (USER_ID, SID, GUID, PASSWORD, DORDETIA_DIR, BUCKET_NAME, LOGIN_FLG) VALUES ('user1', 'root', @p0, 'key', @p1, 'user1', 1)",
				guid, cabinet);
			account = DataHelper.GetAccountByGUID(guid);
		}

		public void Dispose()
		{
			SQLiteConnection.ClearAllPools();
			foreach (string f in Directory.GetFiles(DataDir, guid + "_*"))
				File.Delete(f);
			Directory.Delete(cabinet, true);
		}

		/// <summary>002 の同梱スキーマ (002_RensaRex/src/Dordetia/DB/*.sql) で DB を作る (アカウントの DB の置き場所 DataDir はインストーラーが作るフォルダ。無ければ作る)</summary>
		internal static void CreateDb(string file, string schema, string sql = null, params object[] values)
		{
			Directory.CreateDirectory(DataDir);
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "002_RensaRex")))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			using (var con = new SQLiteConnection("data source=\"" + Path.Combine(DataDir, file) + "\""))
			{
				con.Open();
				using (var cmd = con.CreateCommand())
				{
					cmd.CommandText = File.ReadAllText(Path.Combine(dir, "002_RensaRex", "src", "Dordetia", "DB", schema));
					cmd.ExecuteNonQuery();
					if (sql == null)
						return;
					cmd.CommandText = sql;
					for (int i = 0; i < values.Length; i++)
						cmd.Parameters.AddWithValue("@p" + i, values[i]);
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>Process.InsertFolderData / InsertFileData と同じ呼び方で行を作る</summary>
		long Insert(string relative, ObjectType type, long autoFlg = 0)
		{
			string path = Path.Combine(cabinet, relative);
			string key = relative + (type == ObjectType.FOLDER ? "/" : "");
			DateTime now = DateTime.Now;
			return DataHelper.InsertObjectData(path, key, type, now, now, now, type == ObjectType.FILE ? "e1" : "", 0, autoFlg, "0", 0, guid);
		}

		ClntObject Clnt(string relative)
		{
			return DataHelper.GetClntObjectByPathUpper(guid, Path.Combine(cabinet, relative));
		}

		[Fact]
		public void FolderAndFilesAreRecordedAndARenamedFolderTakesItsChildren()
		{
			long docs = Insert("docs", ObjectType.FOLDER, 1);
			Insert(Path.Combine("docs", "a.txt"), ObjectType.FILE);
			long sub = Insert(Path.Combine("docs", "sub"), ObjectType.FOLDER);
			Insert(Path.Combine("docs", "sub", "b.txt"), ObjectType.FILE);

			Assert.True(docs > 0);
			Assert.Equal((int?)docs, Clnt(Path.Combine("docs", "a.txt")).DirectoryID);
			Assert.Equal((int?)sub, Clnt(Path.Combine("docs", "sub", "b.txt")).DirectoryID);
			VwObject vw = DataHelper.GetVWObjectByPathUpper(guid, Path.Combine(cabinet, "docs", "a.txt"));
			Assert.Equal("docs/a.txt", vw.SvrKey);
			Assert.Equal(4, DataHelper.GetVwObjects(guid).Count);

			// MoveFolderProcess と同じく、フォルダの新しいパスとキーで記録し直す
			DateTime now = DateTime.Now;
			long renamed = DataHelper.RenameFolderData(account, Path.Combine(cabinet, "docs"), Path.Combine(cabinet, "papers"), "papers/",
				now, now, now, "", 0, 1, false, "0", guid);
			Assert.True(renamed > 0);

			ClntObject folder = Clnt("papers");
			foreach (string child in new[] { Path.Combine("papers", "a.txt"), Path.Combine("papers", "sub"), Path.Combine("papers", "sub", "b.txt") })
			{
				ClntObject c = Clnt(child);
				Assert.NotNull(c);
				Assert.Equal(Path.Combine(cabinet, child), c.Path);
				Assert.Equal(Path.Combine(cabinet, child).ToUpper(), c.PathUpper);
				Assert.Equal(0, c.DelFlg);
			}
			Assert.Equal((int?)folder.ID, Clnt(Path.Combine("papers", "a.txt")).DirectoryID);
			Assert.Equal((int?)Clnt(Path.Combine("papers", "sub")).ID, Clnt(Path.Combine("papers", "sub", "b.txt")).DirectoryID);
			Assert.Equal("papers/sub/b.txt", Clnt(Path.Combine("papers", "sub", "b.txt")).Key);
			Assert.Equal("papers/sub/", Clnt(Path.Combine("papers", "sub")).Key);
			// 古いパスの行は削除済みで処理中になる
			Assert.Equal(1, Clnt("docs").DelFlg);
			Assert.Equal(1, Clnt(Path.Combine("docs", "sub", "b.txt")).DelFlg);
			Assert.Equal(1, Clnt(Path.Combine("docs", "sub", "b.txt")).ProcFlg);
		}

		[Fact]
		public void DeletedRowsArePurgedWithTheirServerRowsAndOthersStay()
		{
			Insert("docs", ObjectType.FOLDER);
			Insert(Path.Combine("docs", "a.txt"), ObjectType.FILE);
			long keep = Insert("keep.txt", ObjectType.FILE);
			long gone = Insert("gone.txt", ObjectType.FILE);

			// DeleteFolderProcess / DeleteFileProcess の後と同じ印
			Assert.True(DataHelper.UpdateDeleteFlgForFolder(account, "docs/") > 0);
			Assert.True(DataHelper.UpdateDeleteFlg(account, gone) > 0);
			Assert.Equal(1, Clnt(Path.Combine("docs", "a.txt")).DelFlg);
			Assert.Equal(1, DataHelper.GetSvrObjectByPathUpper(guid, Path.Combine(cabinet, "gone.txt")).DelFlg);

			DataHelper.DeleteAllSequenceOfDelFlg(guid);

			Assert.Null(Clnt("docs"));
			Assert.Null(Clnt(Path.Combine("docs", "a.txt")));
			Assert.Null(DataHelper.GetSvrObjectByPathUpper(guid, Path.Combine(cabinet, "gone.txt")));
			Assert.Equal((int)keep, DataHelper.GetVwObjects(guid).Single().Value.ID);

			// 削除済みを戻せば消されない
			long again = Insert("again.txt", ObjectType.FILE);
			DataHelper.UpdateDeleteFlg(account, again);
			DataHelper.UpdateDeleteFlg(account, again, 0);
			DataHelper.DeleteAllSequenceOfDelFlg(guid);
			Assert.Equal(0, Clnt("again.txt").DelFlg);
		}

		[Fact]
		public void FlagsAreStoredAndReadBack()
		{
			long id = Insert("a.txt", ObjectType.FILE);
			ClntObject fresh = Clnt("a.txt");
			// 作成直後: 処理中、ダウンロード区分 2、他は 0
			Assert.Equal(1, fresh.ProcFlg);
			Assert.Equal(2, fresh.DownloadFlg);
			Assert.Equal(0, fresh.LockFlg);
			Assert.Equal(0, fresh.UnmanagedFlg);

			DataHelper.UpdateProc(guid, id, (long)FlgType.OFF);
			DataHelper.UpdateLock(guid, id, DordetiaLockStatus.Locked);
			DataHelper.UpdateConflictFlg(guid, Path.Combine(cabinet, "a.txt"), 1);
			DataHelper.UpdateUnmanagedFile(id, true, guid);
			ClntObject c = Clnt("a.txt");
			Assert.Equal(0, c.ProcFlg);
			Assert.Equal(1, c.LockFlg);
			Assert.Equal(1, c.ConflictFlg);
			Assert.Equal(1, c.UnmanagedFlg);
			Assert.Equal((int)id, DataHelper.GetLockedObjects(guid).Single().Value.ID);

			DataHelper.UpdateProc(guid, id, (long)FlgType.ON);
			Assert.Equal(1L, DataHelper.ProcFlgAllOff(guid));
			Assert.Equal(0, Clnt("a.txt").ProcFlg);

			// UpdateSvrFromWebPart は処理中フラグと通信結果を戻す (0 を NULL にしない)
			DataHelper.UpdateProc(guid, id, (long)FlgType.ON);
			Assert.Equal(1, DataHelper.UpdateSvrFromWebPart((int)id, "a.txt", 0, DateTime.Now, "e2", 5, 1, 1, DateTime.Now, DateTime.Now, guid));
			VwObject vw = DataHelper.GetVwObjectByID(guid, id);
			Assert.Equal(0, vw.ProcFlg);
			Assert.Equal((int?)0, vw.CommRet);
			Assert.Equal("e2", vw.SvrEtag);
			Assert.Equal(1, vw.UploadFlg);
		}

		[Fact]
		public void JobDataSavedByTheProcessesIsReadBack()
		{
			long id = Insert("a.txt", ObjectType.FILE);
			MethodInfo save = typeof(RensaRex.Process).GetMethod("SaveJobData", BindingFlags.NonPublic | BindingFlags.Instance);
			var upload = new JobData { ObjectID = (int)id, CreateDate = Utils.DateTimeTextOf(DateTime.Now) };
			save.Invoke(new CreateFileProcess(), new object[] { new CreateMessage { Guid = guid, Path = Path.Combine(cabinet, "a.txt") }, upload });
			var download = new JobData { ObjectID = (int)id };
			save.Invoke(new AutoDownloadProcess(), new object[] { new DownloadMessage { Guid = guid, Path = Path.Combine(cabinet, "a.txt") }, download });

			long uploadId = DataHelper.InsertJobData(upload, guid);
			Assert.True(uploadId > 0);
			Assert.True(DataHelper.InsertJobData(download, guid) > uploadId);

			JobData read = DataHelper.GetJobData(guid)[uploadId.ToString()];
			Assert.Equal((int)JobDataType.CREATE, read.Type);
			Assert.Equal((int)JobDirection.Upload, read.Direction);
			Assert.Equal("a.txt", read.Key);
			Assert.Equal(Path.Combine(cabinet, "a.txt"), read.Path);
			Assert.Equal(2, DataHelper.GetJobDataByObjectID(guid, (int)id).Count);
			Assert.Equal(1, DataHelper.GetUploadCount(guid));
			Assert.Equal(1, DataHelper.GetDownloadCount(guid));

			DataHelper.DeleteJobDataByID(uploadId, guid);
			Assert.Equal((int)JobDataType.DOWNLOAD, DataHelper.GetJobData(guid).Single().Value.Type);
			Assert.Equal(0, DataHelper.GetUploadCount(guid));
		}
	}
}
