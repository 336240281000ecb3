/*
 * Plain settable description of one ECU link: a J2534 protocol, tester, physical and DoIP IDs held
 * as strings, a periodic ID, an IDE value and a DID.
 */
using System.Xml.Schema;
using System.Xml.Serialization;
using J2534DotNet;


namespace IXRERIA
{
	public class ECU_Connector
	{
		public int PeriodicID
		{
			get;
			set;
		}

		public ProtocolID Protocol
		{
			get;
			set;
		}

		public string TesterID
		{
			get;
			set;
		}

		public string FisicalID
		{
			get;
			set;
		}

		public string DoIPID
		{
			get;
			set;
		}

		public uint IDE
		{
			get;
			set;
		}

		public string DID
		{
			get;
			set;
		}
	}
}
