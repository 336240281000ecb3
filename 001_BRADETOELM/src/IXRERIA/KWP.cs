/*
 * Holds the state of a KWP session run through an ELM327: tester and ECU IDs, CAN header, session
 * type, timing and retry settings, a keep-alive timer, and identifier and response tables. It also
 * declares events for connection changes, log messages and progress.
 */
using J2534DotNet;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows.Forms;


namespace IXRERIA
{
	public class KWP
	{
		public delegate void KwpEvent();

		public delegate void KwpMessage(Logger.MessageType type, string msg);

		public delegate void KwpProgress(int total, int current);

		private string canHeader;

		private string testerId;

		private string ecuId;

		private string protocolName;

		private string sessionType;

		private int keepAliveInterval;

		private string responseData;

		private string requestData;

		private string lastError;

		private string ecuName;

		private string softwareVersion;

		private int retryCount;

		private int responseTimeout;

		/// <summary>
		/// Fully qualified because System.Threading, also imported, defines its own Timer.
		/// </summary>
		private System.Timers.Timer keepAliveTimer;

		/// <summary>
		/// A public field, so callers can change it without ConnectionStateChanged being raised.
		/// </summary>
		public bool IsOpen;

		private ELM327 elm;

		private Dictionary<string, string> identifiers;

		private List<string> responses;

		private string CurrentRequest
		{
			get;
			set;
		}

		private string CurrentResponse
		{
			get;
			set;
		}

		public event KwpEvent ConnectionStateChanged;

		public event KwpMessage Message;

		public event KwpProgress UpdateProgress;
	}
}
