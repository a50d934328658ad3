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
		}
	}
}
