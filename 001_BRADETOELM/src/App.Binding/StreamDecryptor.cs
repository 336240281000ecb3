using System.IO;

namespace App.Binding
{
	internal class StreamDecryptor
	{
		public static MemoryStream DecryptStream(Stream p)
		{
			BinaryReader reader = new BinaryReader(p);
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

		private static void CopyStream(Stream p, Stream ar)
		{
			byte[] array = new byte[4096];
			while (true)
			{
				int num = p.Read(array, 0, array.Length);
				if (num <= 0)
				{
					break;
				}
				ar.Write(array, 0, num);
			}
		}
	}
}
