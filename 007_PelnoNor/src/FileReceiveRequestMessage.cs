namespace PelnoNor
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// Request with no body. Its message is the header alone, Base64 encoded.
	/// </summary>
	public class FileReceiveRequestMessage : DordetiaMessageRequestBodyBase
	{
		public override int DataNum
		{
			get
			{
				return 0;
			}
		}

		public override int DataLength
		{
			get
			{
				return 0;
			}
		}

		public FileReceiveRequestMessage()
		{
		}

		/// <summary>
		/// The pathList argument is ignored and nothing is stored from it.
		/// </summary>
		public FileReceiveRequestMessage(DordetiaMessageHeaderBase header, List<string> pathList) : base(header)
		{
		}

		public override string Write()
		{
			string result;
			using (new MemoryStream())
			{
				byte[] first = this.header.Write();
				// The body is always empty, so the Base64 text encodes only the header bytes.
				byte[] buffer = new byte[0];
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
