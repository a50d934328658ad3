namespace PelnoNor
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// Version query. The body is the encoded Path followed by a second parameter made from "\0".
	/// </summary>
	public class QueryObjectVersionRequestMessage : DordetiaMessageRequestBodyBase
	{
		public string Path { get; set; }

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
				// A null Path makes GetByteCount throw ArgumentNullException. The count covers
				// Path only.
				return 0 + (Encoding.Unicode.GetByteCount(this.Path) + 2);
			}
		}

		public QueryObjectVersionRequestMessage()
		{
		}

		public QueryObjectVersionRequestMessage(DordetiaMessageHeaderBase header, string path) : base(header)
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
				byte[] bytes = base.EncodePathParameter(this.Path);
				memoryStream.Write(bytes, 0, bytes.Length);
				// The second parameter is written after Path, so the order Path then "\0" is part
				// of the format.
				bytes = base.EncodePathParameter("\0");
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
