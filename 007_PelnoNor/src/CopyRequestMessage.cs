namespace PelnoNor
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// Copy request. The body is the source path, then the destination path, and that order is
	/// fixed.
	/// </summary>
	public class CopyRequestMessage : DordetiaMessageRequestBodyBase
	{
		public string SourcePath { get; set; }

		public string DestinationPath { get; set; }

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
				// Each path counts as its UTF-16 bytes plus 2. For example, "a" and "b" give 4 + 4
				// = 8.
				return 0 + (Encoding.Unicode.GetByteCount(this.SourcePath) + 2) + (Encoding.Unicode.GetByteCount(this.DestinationPath) + 2);
			}
		}

		public CopyRequestMessage()
		{
		}

		public CopyRequestMessage(DordetiaMessageHeaderBase header, string sourcePath, string destinationPath) : base(header)
		{
			this.SourcePath = sourcePath;
			this.DestinationPath = destinationPath;
		}

		public override string Write()
		{
			string result;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				byte[] first = this.header.Write();
				byte[] buffer = null;
				// The source is written first. Swapping the two writes would reverse the copy.
				byte[] bytes = base.EncodePathParameter(this.SourcePath);
				memoryStream.Write(bytes, 0, bytes.Length);
				bytes = base.EncodePathParameter(this.DestinationPath);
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
