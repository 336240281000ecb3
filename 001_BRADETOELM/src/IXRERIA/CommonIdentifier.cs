/*
 * Describes one identifier by text ID, name, length and an ASC flag, and exposes a byte form and a
 * request byte list that outside code can read but not replace.
 */
using System.Collections.Generic;


namespace IXRERIA
{
	public class CommonIdentifier
	{
		private byte[] byteId;

		private List<byte> request;

		public byte[] ByteID
		{
			get;
		}

		public string ID
		{
			get;
			set;
		}

		public string Name
		{
			get;
			set;
		}

		public bool ASC
		{
			get;
			set;
		}

		public short Length
		{
			get;
			set;
		}

		public List<byte> Request
		{
			get;
		}
	}
}
