namespace PelnoNor
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// Request listing paths to send. The body is every path encoded one after another, following
	/// the header.
	/// </summary>
	public class FileSendRequestMessage : DordetiaMessageRequestBodyBase
	{
		private List<string> pathList;

		public List<string> PathList
		{
			get
			{
				return this.pathList;
			}
			set
			{
				this.pathList = value;
			}
		}

		public override int DataNum
		{
			get
			{
				// A list set to null through the constructor or setter makes this throw
				// NullReferenceException.
				return this.pathList.Count;
			}
		}

		public override int DataLength
		{
			get
			{
				int num = 0;
				foreach (string path in this.pathList)
				{
					// UTF-16 bytes plus 2 for a terminator. For example, "C:\a" gives 8 + 2 = 10.
					num += Encoding.Unicode.GetByteCount(path) + 2;
				}
				return num;
			}
		}

		public FileSendRequestMessage()
		{
			this.pathList = new List<string>();
		}

		public FileSendRequestMessage(DordetiaMessageHeaderBase header, List<string> pathList) : base(header)
		{
			this.pathList = pathList;
		}

		public override string Write()
		{
			string result;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				byte[] first = this.header.Write();
				byte[] buffer = null;
				foreach (string path in this.pathList)
				{
					byte[] bytes = base.EncodePathParameter(path);
					memoryStream.Write(bytes, 0, bytes.Length);
				}
				// An empty list yields an empty body, so the message is the header alone.
				buffer = memoryStream.ToArray();
				List<byte> message = new List<byte>(first.Length + buffer.Length);
				message.AddRange(first);
				message.AddRange(buffer);
				// The header bytes come first and the body follows. The whole message is Base64
				// text.
				string text = Convert.ToBase64String(message.ToArray());
				result = text;
			}
			return result;
		}
	}
}
