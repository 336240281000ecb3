/*
 * Declares OBD, which holds an ELM327 instance and imports the DB and Logger members statically.
 */
using J2534DotNet;
using System.Xml.XPath;

using static IXRERIA.DB;
using static IXRERIA.Logger;

namespace IXRERIA
{
	public class OBD
	{
		private ELM327 elm;
	}
}
