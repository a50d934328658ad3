namespace PelnoNor
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// Refresh request. The body is one flag byte followed by each encoded path.
	/// </summary>
	public class ClientRefreshRequestMessage : DordetiaMessageRequestBodyBase
	{
		private List<string> pathList;

		public bool IsFullSync
		{
			get; set;
		}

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
					// UTF-16 bytes plus 2 per path. The leading flag byte is not counted here.
					num += Encoding.Unicode.GetByteCount(path) + 2;
				}
				return num;
			}
		}

		public ClientRefreshRequestMessage()
		{
			this.pathList = new List<string>();
		}

		public ClientRefreshRequestMessage(DordetiaMessageHeaderBase header, List<string> pathList) : base(header)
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
				byte[] chunk = null;
				// The flag byte is 1 for a full sync and 0 otherwise, since new byte[1] is
				// zero-filled. It must come before the paths.
				chunk = this.IsFullSync ? new byte[] { 1 } : new byte[1];
				memoryStream.Write(chunk, 0, chunk.Length);
				foreach (string path in this.pathList)
				{
					chunk = base.EncodePathParameter(path);
					memoryStream.Write(chunk, 0, chunk.Length);
				}
				// With an empty list the body is exactly the one flag byte.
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
