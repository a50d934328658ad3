using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using DordetiaCommon;
using Xunit;

namespace Tests
{
	/// <summary>003 のメッセージ: シェル拡張が送るバイト列を本体プログラム側で読み、応答を共有メモリに書く</summary>
	public class DordetiaCommonTests
	{
		/// <summary>送信側と同じ並びでヘッダ (48 バイト) と本体を組み立て、Base64 にする</summary>
		static string Request(ProcessCode code, Guid account, int dataNum, Guid memoryName, byte[] body)
		{
			var ms = new MemoryStream();
			ms.Write(BitConverter.GetBytes(100), 0, 4);
			ms.Write(BitConverter.GetBytes((int)code), 0, 4);
			ms.Write(account.ToByteArray(), 0, 16);
			ms.Write(BitConverter.GetBytes(dataNum), 0, 4);
			ms.Write(BitConverter.GetBytes(1), 0, 4);
			ms.Write(memoryName.ToByteArray(), 0, 16);
			ms.Write(body, 0, body.Length);
			return Convert.ToBase64String(ms.ToArray());
		}

		static byte[] Paths(params string[] paths)
		{
			return Encoding.Unicode.GetBytes(string.Concat(paths.Select(p => p + "\0")));
		}

		[Fact]
		public void HeaderAndLockBodyAreReadBack()
		{
			Guid account = Guid.NewGuid(), memory = Guid.NewGuid();
			var header = new RequestMessageHeader();
			byte[] all = header.Read(Request(ProcessCode.Lock, account, 2, memory, Paths(@"C:\cab\a.txt", @"C:\cab\b.txt")));

			Assert.Equal(100, header.Version);
			Assert.Equal(ProcessCode.Lock, header.ProcessCode);
			Assert.Equal(account, header.Guid);
			Assert.Equal(2, header.DataNum);
			Assert.Equal(memory, header.MemoryName);

			var body = new LockRequestMessage { Header = header };
			body.Read(all.Skip(header.HeaderLength).ToArray());
			Assert.Equal(new[] { @"C:\cab\a.txt", @"C:\cab\b.txt" }, body.Parameters.Select(p => p.Path));
		}

		[Fact]
		public void CopyBodyReadsSourceAndDestination()
		{
			var header = new RequestMessageHeader();
			byte[] all = header.Read(Request(ProcessCode.Copy, Guid.NewGuid(), 1, Guid.NewGuid(), Paths(@"C:\x\f.txt", @"C:\cab\d")));
			var body = new CopyRequestMessage { Header = header };
			body.Read(all.Skip(header.HeaderLength).ToArray());
			Assert.Equal(@"C:\x\f.txt", body.SourcePath);
			Assert.Equal(@"C:\cab\d", body.DistinationPath);
		}

		[Fact]
		public void BodiesWrittenHereAreReadBackAndAsLongAsTheirLength()
		{
			var change = new ChangeRequestMessage(new RequestMessageHeader(), new[] {
				new ChangeRequestParameter { Attribute = AttributeType.Auto, IsRecursive = true, Path = @"C:\cab\d" },
				new ChangeRequestParameter { Attribute = AttributeType.Cabinet, IsRecursive = false, Path = @"C:\cab\e.txt" } }.ToList());
			byte[] body = Convert.FromBase64String(change.Write());
			Assert.Equal(body.Length, change.DataLength);
			var read = new ChangeRequestMessage { Header = new RequestMessageHeader { DataLength = body.Length } };
			read.Read(body);
			Assert.Equal(new[] { @"C:\cab\d", @"C:\cab\e.txt" }, read.Parameters.Select(p => p.Path));
			Assert.Equal(new[] { true, false }, read.Parameters.Select(p => p.IsRecursive));
			Assert.Equal(AttributeType.Cabinet, read.Parameters[1].Attribute);

			var paths = new[] { @"C:\cab\a.txt", @"C:\cab\b.txt" };
			var lockBody = new LockRequestMessage(new RequestMessageHeader(), paths.Select(x => new LockRequestParameter { Path = x }).ToList());
			Assert.Equal(Convert.FromBase64String(lockBody.Write()).Length, lockBody.DataLength);
			var unlockBody = new UnlockRequestMessage(new RequestMessageHeader(), paths.Select(x => new UnlockRequestParameter { Path = x }).ToList());
			Assert.Equal(Convert.FromBase64String(unlockBody.Write()).Length, unlockBody.DataLength);
		}

		[Fact]
		public void ShortHeaderIsRefused()
		{
			Assert.Throws<ApplicationException>(() => new RequestMessageHeader().Read(Convert.ToBase64String(new byte[47])));
		}

		[Fact]
		public void ResponseIsWrittenToTheNamedMap()
		{
			Guid memory = Guid.NewGuid();
			using (var map = MemoryMappedFile.CreateOrOpen(memory.ToString(), 1000))
			{
				new CheckServerLockResponseMessage(new RequestMessageHeader(), LockStatus.OtherLocked, "user1").Write(memory);
				using (var reader = new StreamReader(map.CreateViewStream()))
				{
					string[] lines = reader.ReadToEnd().TrimEnd('\0').Split(new[] { Environment.NewLine }, StringSplitOptions.None);
					Assert.Equal("2", lines[0]);
					Assert.Equal("user1", lines[1]);
				}
			}

			// 本体プログラムが書く応答はどれも、書いた行をそのまま読み戻せ、その長さが DataLength になる
			DateTime time = new DateTime(2026, 12, 17, 10, 30, 0);
			foreach (DordetiaMessageResponseBodyBase reply in new DordetiaMessageResponseBodyBase[] {
				new QueryObjectSearchResponseMessage(new ResponseMessageHeader(), "http://h/検索", "n", "v", "d", "/", "true", "e"),
				new QueryObjectTrashResponseMessage(new ResponseMessageHeader(), "http://h/ごみ箱", "n", "v", "d", "/", "true", "e"),
				new QueryObjectVersionResponseMessage(new ResponseMessageHeader(), "http://h/版", "n", "v", "d", "/", "true", "e"),
				new CheckServerLockResponseMessage(new ResponseMessageHeader(), LockStatus.OtherLocked, "ユーザー"),
				new DirectDownloadResponseMessage { Size = 5000000000 },
				new DownloadResponseMessage { Size = 12 },
				new FolderStatusResponseMessage(new ResponseMessageHeader(), new FolderStatusResponseParameter(10, 2, 1, 3)),
				new EnumResponseMessage(new ResponseMessageHeader(), new[] { @"C:\cab\a.txt", @"C:\cab\フォルダ" }.Select(x => new EnumResponseParameter { Attribute = AttributeType.Lock | AttributeType.Downloaded, FileSize = 7, LastModified = time, Path = x }).ToList()),
				new InfoResponseMessage(new ResponseMessageHeader(), new[] { new InfoResponseParameter { Attribute = AttributeType.Cabinet, FileSize = 8, LastModified = time, Path = @"C:\cab\b.txt" } }.ToList()),
				new RefreshResponseMessage(new ResponseMessageHeader(), new[] { @"C:\cab\c.txt", @"C:\cab\d" }.Select(x => new RefreshResponseParameter { Attribute = AttributeType.Auto, FileSize = 9, LastModified = time, Path = x }).ToList()) })
			{
				memory = Guid.NewGuid();
				using (var map = MemoryMappedFile.CreateOrOpen(memory.ToString(), 1000))
				{
					reply.Write(memory);
					byte[] buf = new byte[1000];
					using (var view = map.CreateViewStream())
					{
						view.Read(buf, 0, buf.Length);
					}
					Assert.Equal(Array.IndexOf(buf, (byte)0), reply.DataLength);
					var read = (DordetiaMessageResponseBodyBase)Activator.CreateInstance(reply.GetType());
					read.Header = new ResponseMessageHeader { DataLength = reply.DataLength };
					read.Read(buf);
					Assert.Equal(Values(reply), Values(read));
				}
			}
		}

		/// <summary>応答の値 (一覧は各項目の値) を並べた文字列</summary>
		static string Values(object o)
		{
			if (o is string || o.GetType().IsPrimitive || o is Enum || o is DateTime)
			{
				return o.ToString();
			}
			if (o is System.Collections.IEnumerable)
			{
				return string.Join(";", ((System.Collections.IEnumerable)o).Cast<object>().Select(Values));
			}
			return string.Join(",", o.GetType().GetProperties().Where(p => p.DeclaringType == o.GetType()).Select(p => Values(p.GetValue(o))));
		}
	}
}
