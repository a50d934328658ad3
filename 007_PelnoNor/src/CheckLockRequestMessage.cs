namespace PelnoNor
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// Lock check for a single path.
	/// </summary>
	public class CheckLockRequestMessage : DordetiaMessageRequestBodyBase
	{
		public string Path { get; set; }

		public override int DataNum
		{
			get
			{
				return 1;
			}
		}

		public override int DataLength
		{
			get
			{
				// UTF-16 bytes of Path plus 2. A null Path makes GetByteCount throw
				// ArgumentNullException.
				return 0 + (Encoding.Unicode.GetByteCount(this.Path) + 2);
			}
		}

		public CheckLockRequestMessage()
		{
		}

		public CheckLockRequestMessage(DordetiaMessageHeaderBase header, string path) : base(header)
		{
			this.Path = path;
		}

		public override string Write()
		{
			string result;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				byte[] first = this.header.Write();
				byte[] buffer = null;
				// The body is exactly one encoded path following the header.
				byte[] bytes = base.EncodePathParameter(this.Path);
				memoryStream.Write(bytes, 0, bytes.Length);
				buffer = memoryStream.ToArray();
				List<byte> message = new List<byte>(first.Length + buffer.Length);
				message.AddRange(first);
				message.AddRange(buffer);
				string text = Convert.ToBase64String(message.ToArray());
				result = text;
			}
			return result;
		}
	}
}
