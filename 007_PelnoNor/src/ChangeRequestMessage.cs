namespace PelnoNor
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// Change request. Each entry is written as Attribute (4 bytes), then IsRecuresive (4 bytes),
	/// then the encoded Path.
	/// </summary>
	public class ChangeRequestMessage : DordetiaMessageRequestBodyBase
	{
		/// <summary>
		/// Starts as an empty list, but the constructor replaces it with the caller's list without
		/// copying.
		/// </summary>
		public List<ChangeParameter> ChangeParam = new List<ChangeParameter>();

		public override int DataNum
		{
			get
			{
				return this.ChangeParam.Count;
			}
		}

		public override int DataLength
		{
			get
			{
				int num = 0;
				foreach (ChangeParameter param in this.ChangeParam)
				{
					num += 4;
					num += 4;
					// The two 4-byte int fields are counted above. Here the Path adds its UTF-16
					// bytes plus a 2-byte terminator.
					num += Encoding.Unicode.GetByteCount(param.Path) + 2;
				}
				return num;
			}
		}

		public ChangeRequestMessage()
		{
		}

		public ChangeRequestMessage(DordetiaMessageHeaderBase header, List<ChangeParameter> changeParam) : base(header)
		{
			this.ChangeParam = changeParam;
		}

		public override string Write()
		{
			string result;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				byte[] first = this.header.Write();
				byte[] buffer = null;
				foreach (ChangeParameter param in this.ChangeParam)
				{
					// BitConverter writes the int in machine byte order, which is little-endian on
					// x86 and x64.
					byte[] bytes = BitConverter.GetBytes(param.Attribute);
					memoryStream.Write(bytes, 0, bytes.Length);
					// IsRecuresive is an int, so it takes 4 bytes, not a single bool byte.
					bytes = BitConverter.GetBytes(param.IsRecuresive);
					memoryStream.Write(bytes, 0, bytes.Length);
					bytes = base.EncodePathParameter(param.Path);
					memoryStream.Write(bytes, 0, bytes.Length);
				}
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
