namespace PelnoNor
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// Refresh request. The body is the IsFullSync byte, then the IsSyncAll byte, then each encoded
	/// path.
	/// </summary>
	public class RefreshRequestMessage : DordetiaMessageRequestBodyBase
	{
		private List<string> pathList;

		public bool IsFullSync { get; set; }

		public bool IsSyncAll { get; set; }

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
					// UTF-16 bytes plus 2 per path. The two flag bytes are not counted here.
					num += Encoding.Unicode.GetByteCount(path) + 2;
				}
				return num;
			}
		}

		public RefreshRequestMessage()
		{
			this.pathList = new List<string>();
		}

		public RefreshRequestMessage(DordetiaMessageHeaderBase header, List<string> pathList) : base(header)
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
				// Each flag is 1 or 0, since new byte[1] is zero-filled. The order IsFullSync then
				// IsSyncAll is part of the format.
				chunk = this.IsFullSync ? new byte[] { 1 } : new byte[1];
				memoryStream.Write(chunk, 0, chunk.Length);
				chunk = this.IsSyncAll ? new byte[] { 1 } : new byte[1];
				memoryStream.Write(chunk, 0, chunk.Length);
				foreach (string path in this.pathList)
				{
					chunk = base.EncodePathParameter(path);
					memoryStream.Write(chunk, 0, chunk.Length);
				}
				// With an empty list the body is just the two flag bytes.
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
