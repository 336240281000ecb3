using System.IO;

namespace App.Binding
{
	internal class StreamDecryptor
	{
		/// <summary>
		/// Layout: an ignored flag, a compression flag, a UInt16 header length, the header bytes, a
		/// 4-byte XOR key, then the payload to the end of the stream. The result is rewound to 0.
		/// </summary>
		public static MemoryStream DecryptStream(Stream input)
		{
			BinaryReader reader = new BinaryReader(input);
			reader.ReadBoolean();
			bool compressed = reader.ReadBoolean();
			int length = reader.ReadUInt16();
			byte[] header = reader.ReadBytes(length);
			byte[] key = reader.ReadBytes(4);
			for (int index = 0; index < length; index++)
			{
				header[index] ^= key[index % 4];
			}
			new BinaryReader(new MemoryStream(header, false)).ReadString();
			MemoryStream result = new MemoryStream();
			if (compressed)
			{
				Inflater.Inflate(reader.BaseStream, result);
			}
			else
			{
				CopyStream(reader.BaseStream, result);
			}
			result.Position = 0L;
			return result;
		}

		private static void CopyStream(Stream input, Stream output)
		{
			byte[] buffer = new byte[4096];
			while (true)
			{
				int read = input.Read(buffer, 0, buffer.Length);
				if (read <= 0)
				{
					break;
				}
				output.Write(buffer, 0, read);
			}
		}
	}
}
