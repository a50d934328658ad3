namespace PelnoNor
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// Direct download request. The body is the IsLock byte, then the IsExecute byte, then the
	/// encoded path.
	/// </summary>
	public class DirectDownloadRequestMessage : DordetiaMessageRequestBodyBase
	{
		public bool IsLock { get; set; }

		public string DownloadPath { get; set; }

		public bool IsExecute { get; set; }

		public override int DataNum
		{
			get
			{
				return 3;
			}
		}

		public override int DataLength
		{
			get
			{
				// The leading 1 counts a single flag byte, while two flag bytes are written.
				return 1 + (Encoding.Unicode.GetByteCount(this.DownloadPath) + 2);
			}
		}

		public DirectDownloadRequestMessage()
		{
		}

		public DirectDownloadRequestMessage(DordetiaMessageHeaderBase header, string downloadPath) : base(header)
		{
			this.DownloadPath = downloadPath;
		}

		public override string Write()
		{
			string result;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				byte[] first = this.header.Write();
				byte[] buffer = null;
				byte[] chunk = null;
				// 1 when locking and 0 otherwise, since new byte[1] is zero-filled.
				chunk = this.IsLock ? new byte[] { 1 } : new byte[1];
				memoryStream.Write(chunk, 0, chunk.Length);
				// The IsExecute byte must follow the IsLock byte and come before the path.
				chunk = this.IsExecute ? new byte[] { 1 } : new byte[1];
				memoryStream.Write(chunk, 0, chunk.Length);
				chunk = base.EncodePathParameter(this.DownloadPath);
				memoryStream.Write(chunk, 0, chunk.Length);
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
