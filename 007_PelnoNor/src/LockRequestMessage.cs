namespace PelnoNor
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// Lock request. The body is every path encoded in list order, following the header.
	/// </summary>
	public class LockRequestMessage : DordetiaMessageRequestBodyBase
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
				// This throws NullReferenceException if pathList was set to null.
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
					// UTF-16 bytes plus 2 per path. For example, "C:\a" gives 8 + 2 = 10.
					num += Encoding.Unicode.GetByteCount(path) + 2;
				}
				return num;
			}
		}

		public LockRequestMessage()
		{
			this.pathList = new List<string>();
		}

		public LockRequestMessage(DordetiaMessageHeaderBase header, List<string> pathList) : base(header)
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
				// An empty list gives an empty body, so only the header is sent.
				buffer = memoryStream.ToArray();
				List<byte> message = new List<byte>(first.Length + buffer.Length);
				message.AddRange(first);
				message.AddRange(buffer);
				// The message is the header followed by the body, Base64 encoded.
				string text = Convert.ToBase64String(message.ToArray());
				result = text;
			}
			return result;
		}
	}
}
