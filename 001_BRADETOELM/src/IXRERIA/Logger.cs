/*
 * Defines the message categories for logging and a static color array that stays null until
 * assigned.
 */
using System.Drawing;

namespace IXRERIA
{
	public static class Logger
	{
		public enum MessageType
		{
			Incoming,
			Outgoing,
			Normal,
			Warning,
			Error
		}

		private static Color[] messageColors;
	}
}
