using LitJson;
using ServerConnector;
using System.Collections.Generic;
using System.Windows.Forms;

using static LTP_CORE.Actions;
using static LTP_CORE.ArrayActions;
using static LTP_CORE.Logger;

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
