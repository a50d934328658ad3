namespace PelnoNor
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// Download request carrying one path.
	/// </summary>
	public class DownloadRequestMessage : DordetiaMessageRequestBodyBase
	{
		public string DownloadPath { get; set; }

		public override int DataNum
		{
			get
			{
				return 2;
			}
		}

		public override int DataLength
		{
			get
			{
				// UTF-16 bytes plus 2. A null DownloadPath makes GetByteCount throw
				// ArgumentNullException.
				return 0 + (Encoding.Unicode.GetByteCount(this.DownloadPath) + 2);
			}
		}

		public DownloadRequestMessage()
		{
		}

		public DownloadRequestMessage(DordetiaMessageHeaderBase header, string downloadPath) : base(header)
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
				// The body is exactly one encoded path following the header.
				byte[] bytes = base.EncodePathParameter(this.DownloadPath);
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
