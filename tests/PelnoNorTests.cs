using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Xunit;
using C = DordetiaCommon;
using P = PelnoNor;

namespace Tests
{
	/// <summary>007 シェル拡張: 登録、RensaRex へ送る要求のバイト列、コピーフックとオーバーレイの判定</summary>
	public class PelnoNorTests : IDisposable
	{
		const string SETTINGS = @"software\IXLARIO CORPORATION\RensaRexClient";
		const uint IDYES = 6, IDNO = 7;

		readonly string cabinet = TestEnv.NewTempDir();
		readonly string outside = TestEnv.NewTempDir();
		readonly Guid account = Guid.NewGuid();
		readonly string escape;
		readonly int slot;
		readonly int oldAccountNumber;

		/// <summary>アカウント 1 件 (レジストリの枠、desktop.ini、退避領域) と、その中のフォルダを作る</summary>
		public PelnoNorTests()
		{
			TestEnv.Init();
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SETTINGS))
			{
				oldAccountNumber = Convert.ToInt32(key.GetValue("AccountNumber", 0));
				slot = oldAccountNumber + 1;
				key.SetValue("AccountNumber", slot);
				using (RegistryKey a = key.CreateSubKey(string.Format("Account{0:D5}", slot)))
					a.SetValue("GUID", account.ToString());
			}
			escape = Path.Combine(cabinet, "{" + account + "}");
			Directory.CreateDirectory(escape);
			File.WriteAllText(Path.Combine(cabinet, "desktop.ini"),
				"[.ShellClassInfo] \r\n[PelnoNor]\r\nCabinet = " + cabinet + "\r\nAccount = {" + account + "}\r\n");
			foreach (string name in new[] { "docs", "cab", "ro" })
				Directory.CreateDirectory(Path.Combine(cabinet, name));
		}

		public void Dispose()
		{
			P.Utils.InProcessReceiver = null;
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SETTINGS))
			{
				key.DeleteSubKeyTree(string.Format("Account{0:D5}", slot), false);
				key.SetValue("AccountNumber", oldAccountNumber);
			}
			Directory.Delete(cabinet, true);
			Directory.Delete(outside, true);
		}

		/// <summary>"@" で始まる名前をキャビネットフォルダ・退避領域・外のフォルダの中のパスにする</summary>
		string PathOf(string name)
		{
			if (name == null) return null;
			string[] parts = name.Split('/');
			string top = parts[0] == "@cabinet" ? cabinet : parts[0] == "@escape" ? escape : outside;
			return Path.Combine(new[] { top }.Concat(parts.Skip(1)).ToArray());
		}

		/// <summary>
		/// RensaRex の代わりに Info 要求に答える受け口: 003 の要求を Read し、属性を 003 の応答の Write で共有メモリに書く。
		/// 表に無いパスは未登録 (メタデータなし)。
		/// </summary>
		void AnswerInfo(Dictionary<string, C.AttributeType> attributes)
		{
			P.Utils.InProcessReceiver = message =>
			{
				var header = new C.RequestMessageHeader();
				byte[] all = header.Read(message);
				Assert.Equal(C.ProcessCode.Info, header.ProcessCode);
				Assert.Equal(account, header.Guid);
				var request = new C.InfoRequestMessage { Header = header };
				request.Read(all.Skip(header.HeaderLength).ToArray());
				var response = new C.InfoResponseMessage();
				foreach (string path in request.PathList)
				{
					C.AttributeType attribute;
					if (!attributes.TryGetValue(path, out attribute)) attribute = C.AttributeType.NoMetaData;
					response.Parameters.Add(new C.InfoResponseParameter(attribute, 0, DateTime.Now, path));
				}
				response.Write(header.MemoryName);
			};
		}

		/// <summary>regasm のように各クラスの登録 (解除) 関数をそのクラスで呼ぶ</summary>
		static void CallRegistrationFunctions(Type attribute)
		{
			foreach (Type type in typeof(P.Utils).Assembly.GetExportedTypes())
				foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly).Where(m => m.IsDefined(attribute, false)))
					method.Invoke(null, new object[] { type });
		}

		[Fact]
		public void RegistrationFunctionsWriteAndRemoveTheShellEntries()
		{
			string overlays = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\";
			var entries = new[] {
				Tuple.Create(Registry.ClassesRoot, @"CLSID\{7cef5053-b64d-4f38-a43a-78a79b167d00}", "PelnoNor.DordetiaShellFolderImpl class"),
				Tuple.Create(Registry.ClassesRoot, @".lnk\shellex\ContextMenuHandlers\{29a541a0-6b28-4dc5-954a-7677f01362d4}", "PelnoNor.LinkFileContextMenuExt Class"),
				Tuple.Create(Registry.ClassesRoot, @"Directory\shellex\CopyHookHandlers\RensaRexClientCopyHookExt", "{a5c1f915-9ac7-4164-8dc5-08dbc154a013}"),
				Tuple.Create(Registry.LocalMachine, overlays + "Dordetia1Virtual", "{b8fa9e43-38e6-4654-8a13-ff905ad22ce6}"),
				Tuple.Create(Registry.LocalMachine, overlays + "Dordetia2Auto", "{5ff3fd88-bd1a-4a2c-9b56-43b69eef8069}"),
				Tuple.Create(Registry.LocalMachine, overlays + "Dordetia3Processing", "{ab307a6a-226d-4022-b852-f2d0a6d5e538}"),
				Tuple.Create(Registry.LocalMachine, overlays + "Dordetia4Unregistered", "{6f7ed7e1-91a3-4918-b67d-b253d79e061f}"),
			};

			CallRegistrationFunctions(typeof(ComRegisterFunctionAttribute));
			foreach (var entry in entries)
				Assert.Equal(entry.Item3, Value(entry.Item1, entry.Item2, null));
			Assert.NotNull(Value(Registry.ClassesRoot, @"CLSID\{7cef5053-b64d-4f38-a43a-78a79b167d00}\ShellFolder", "Attributes"));

			CallRegistrationFunctions(typeof(ComUnregisterFunctionAttribute));
			foreach (var entry in entries)
				Assert.Null(Value(entry.Item1, entry.Item2, null));
		}

		static object Value(RegistryKey root, string key, string name)
		{
			using (RegistryKey k = root.OpenSubKey(key))
				return k?.GetValue(name);
		}

		/// <summary>ヘッダを 003 の RequestMessageHeader.Read で、本体を 003 の要求の Read で読む</summary>
		T ReadBack<T>(P.DordetiaMessageRequestBodyBase message, C.ProcessCode code, Guid memory) where T : C.DordetiaMessageRequestBodyBase, new()
		{
			message.Header = new P.RequestMessageHeader { Version = 100, ProcessCode = code, Guid = account, DataNum = message.DataNum, DataLength = 1, MemoryName = memory };
			var header = new C.RequestMessageHeader();
			byte[] all = header.Read(message.Write());
			Assert.Equal(100, header.Version);
			Assert.Equal(code, header.ProcessCode);
			Assert.Equal(account, header.Guid);
			Assert.Equal(message.DataNum, header.DataNum);
			Assert.Equal(memory, header.MemoryName);
			var body = new T { Header = header };
			body.Read(all.Skip(header.HeaderLength).ToArray());
			return body;
		}

		[Fact]
		public void RequestsWrittenByTheExtensionAreReadBackByTheMainProgram()
		{
			Guid memory = Guid.NewGuid();
			string a = @"C:\キャビネット\a.txt", b = @"C:\cab\b";

			var info = ReadBack<C.InfoRequestMessage>(new P.EnumRequestMessage { PathList = { a, b } }, C.ProcessCode.Info, memory);
			Assert.Equal(new[] { a, b }, info.PathList);

			var refresh = ReadBack<C.RefreshRequestMessage>(new P.RefreshRequestMessage { IsFullSync = true, IsSyncAll = false, PathList = { b } }, C.ProcessCode.Refresh, memory);
			Assert.True(refresh.IsFullSync);
			Assert.False(refresh.IsSyncAll);
			Assert.Equal(new[] { b }, refresh.PathList);

			var change = ReadBack<C.ChangeRequestMessage>(new P.ChangeRequestMessage
			{
				ChangeParam = {
					new P.ChangeParameter { Attribute = (int)C.AttributeType.Auto, IsRecuresive = 1, Path = b },
					new P.ChangeParameter { Attribute = (int)C.AttributeType.None, IsRecuresive = 0, Path = a },
				}
			}, C.ProcessCode.Change, memory);
			Assert.Equal(new[] { (int)C.AttributeType.Auto, (int)C.AttributeType.None }, change.Parameters.Select(p =>(int)p.Attribute));
			Assert.Equal(new[] { true, false }, change.Parameters.Select(p => p.IsRecursive));
			Assert.Equal(new[] { b, a }, change.Parameters.Select(p => p.Path));

			var download = ReadBack<C.DirectDownloadRequestMessage>(new P.DirectDownloadRequestMessage { IsLock = true, IsExecute = false, DownloadPath = a }, C.ProcessCode.DirectDownload, memory);
			Assert.True(download.LockOperation);
			Assert.False(download.IsExecute);
			Assert.Equal(a, download.DownloadPath);

			var copy = ReadBack<C.CopyRequestMessage>(new P.CopyRequestMessage { SourcePath = a, DestinationPath = b }, C.ProcessCode.Copy, memory);
			Assert.Equal(a, copy.SourcePath);
			Assert.Equal(b, copy.DistinationPath);

			var version = ReadBack<C.QueryObjectVersionRequestMessage>(new P.QueryObjectVersionRequestMessage { Path = a }, C.ProcessCode.QueryObjectVersion, memory);
			Assert.Equal(a, version.Path);
		}

		[Theory]
		// コピー: キャビネットフォルダ自身・キャビネット (格納済) は不可、読み取り専用の元は可
		[InlineData(2u, "@cabinet", "@out/c", IDNO)]
		[InlineData(2u, "@cabinet/cab", "@out/c", IDNO)]
		[InlineData(2u, "@cabinet/ro", "@out/c", IDYES)]
		// 移動: 読み取り専用の元は不可
		[InlineData(1u, "@cabinet/ro", "@out/c", IDNO)]
		[InlineData(1u, "@cabinet/docs", "@out/c", IDYES)]
		// 先: キャビネットフォルダの直下・退避領域・読み取り専用フォルダの中は不可
		[InlineData(2u, "@out", "@cabinet/x", IDNO)]
		[InlineData(2u, "@out", "@escape/x", IDNO)]
		[InlineData(2u, "@out", "@cabinet/ro/x", IDNO)]
		[InlineData(2u, "@out", "@cabinet/docs/x", IDYES)]
		// 削除: キャビネットフォルダ自身・退避領域は不可、退避領域の中は確認なしで可
		[InlineData(3u, "@cabinet", null, IDNO)]
		[InlineData(3u, "@escape", null, IDNO)]
		[InlineData(3u, "@escape/old", null, IDYES)]
		// 名前の変更: サーバーに無い (メタデータなし) 項目はダイアログなしで可、読み取り専用は不可
		[InlineData(4u, "@cabinet/docs/new", "@cabinet/docs/new2", IDYES)]
		[InlineData(4u, "@cabinet/ro", "@cabinet/ro2", IDNO)]
		public void CopyHookDecidesFromTheInfoReply(uint wFunc, string src, string dst, uint expected)
		{
			AnswerInfo(new Dictionary<string, C.AttributeType> {
				{ cabinet, C.AttributeType.None },
				{ Path.Combine(cabinet, "docs"), C.AttributeType.None },
				{ Path.Combine(cabinet, "cab"), C.AttributeType.Cabinet },
				{ Path.Combine(cabinet, "ro"), C.AttributeType.ReadOnly },
			});
			Assert.Equal(expected, new P.CopyHookExt().CopyCallback(IntPtr.Zero, wFunc, 0, PathOf(src), 0x10, PathOf(dst), 0));
		}

		[Fact]
		public void ACopyHookCalledForAReadOnlyItemThenDeletesAnEscapeItemWithoutAsking()
		{
			// Explorer は同じコピーフックを項目ごとに呼ぶ: 前の項目の読み取り専用は退避領域の中の項目に残らない
			AnswerInfo(new Dictionary<string, C.AttributeType> { { Path.Combine(cabinet, "ro"), C.AttributeType.ReadOnly } });
			var hook = new P.CopyHookExt();
			Assert.Equal(IDNO, hook.CopyCallback(IntPtr.Zero, 1u, 0, PathOf("@cabinet/ro"), 0x10, PathOf("@out/c"), 0));
			Assert.Equal(IDYES, hook.CopyCallback(IntPtr.Zero, 3u, 0, PathOf("@escape/old"), 0x10, null, 0));
		}

		[Theory]
		[InlineData("@cabinet/docs/a.txt", C.AttributeType.None, P.eName.VIRTUAL)]
		[InlineData("@cabinet/docs/a.txt", C.AttributeType.Auto | C.AttributeType.Downloaded, P.eName.AUTO)]
		[InlineData("@cabinet/docs/a.txt", C.AttributeType.Auto | C.AttributeType.Processing, P.eName.PROCESSING)]
		[InlineData("@cabinet/docs/a.txt", C.AttributeType.NoMetaData, P.eName.UNREGISTERED)]
		[InlineData("@cabinet", C.AttributeType.None, null)]
		[InlineData("@escape/a.txt", C.AttributeType.None, null)]
		[InlineData("@out/a.txt", C.AttributeType.None, null)]
		public void OverlayIsChosenFromTheState(string name, C.AttributeType state, P.eName? expected)
		{
			string path = PathOf(name);
			AnswerInfo(new Dictionary<string, C.AttributeType> { { path, state } });
			var overlays = new P.IShellIconOverlayIdentifier[] { new P.Dordetia1Virtual(), new P.Dordetia2Auto(), new P.Dordetia3Processing(), new P.Dordetia4Unregistered() };
			var members = overlays.Select((overlay, i) => new { i, hr = overlay.IsMemberOf(path, 0) }).Where(m => m.hr == 0).Select(m =>(P.eName)m.i);
			Assert.Equal(expected.ToString(), string.Join(",", members));
		}

		[Fact]
		public void ServerCheckIsOfferedForAFolderButNotForAFile()
		{
			File.WriteAllText(PathOf("@cabinet/docs/a.txt"), "a");
			Assert.Equal("False,False", ServerCheckDisabled("@cabinet/docs"));
			Assert.Equal("True,True", ServerCheckDisabled("@cabinet/docs/a.txt"));
		}

		/// <summary>Explorer のように選んだ項目でコンテキストメニューを作り、サーバーチェックの 2 項目が使えない (MFS_DISABLED) かを返す</summary>
		string ServerCheckDisabled(string name)
		{
			var menu = new P.LinkFileContextMenuExt();
			menu.Initialize(IntPtr.Zero, new System.Windows.Forms.DataObject(System.Windows.Forms.DataFormats.FileDrop, new[] { PathOf(name) }), IntPtr.Zero);
			menu.QueryContextMenu(IntPtr.Zero, 0, 1000, 1100, 0);
			var items = (List<P.DordetiaMenuItem>)typeof(P.FileContextMenuExt).GetField("menuItems", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu);
			return string.Join(",", items.Where(i => i.Id == (uint)P.DordetiaMenuIcon.ServerCheck || i.Id == (uint)P.DordetiaMenuIcon.ServerCheckAll).Select(i => i.Disabled));
		}
	}
}
