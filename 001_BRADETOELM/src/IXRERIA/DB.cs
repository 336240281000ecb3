/*
 * Holds shared collections in static fields; none is initialized here, so each starts null until
 * assigned.
 */
using System.Collections.Generic;
using System.Windows.Forms;


namespace IXRERIA
{
	public static class DB
	{
		private static Dictionary<string, int> keyIndex;

		public static List<CommonIdentifier> CommIdList;

		public static List<ECU_Connector> Connectors;

		public static Dictionary<string, string> REJECTS;
	}
}
