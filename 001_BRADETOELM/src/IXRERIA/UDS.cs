/*
 * Holds the state of a UDS session run through an ELM327: header, tester and ECU IDs, timeout,
 * retry, block-size and separation-time settings, data-identifier and service tables, response and
 * error lists, a tester-present timer and a busy flag. It also declares events for connection
 * changes, log messages and progress.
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
	public class UDS
	{
		public delegate void UdsEvent();

		public delegate void UdsMessage(Logger.MessageType type, string msg);

		public delegate void UdsProgress(int total, int current);

		private ELM327 elm;

		private string header;

		private int timeout;

		private int p2Timeout;

		private int p2ExtendedTimeout;

		private int retryCount;

		private int blockSize;

		private int separationTime;

		private string testerId;

		private string ecuId;

		private string sessionType;

		private string lastRequest;

		private string lastResponse;

		/// <summary>
		/// Keyed by two levels of strings, so looking up one value needs both an outer and an inner
		/// key.
		/// </summary>
		private Dictionary<string, Dictionary<string, string>> dataIdentifiers;

		private Dictionary<string, List<string>> ecuServices;

		private List<string> responses;

		private List<string> errors;

		public bool IsOpen;

		/// <summary>
		/// Fully qualified because System.Threading is also imported and has its own Timer.
		/// </summary>
		private System.Timers.Timer testerPresentTimer;

		private bool isBusy;

		public int MaxTxPacketSize
		{
			get;
			set;
		}

		public bool ForceLogging
		{
			get;
			set;
		}

		public event UdsEvent ConnectionStateChanged;

		public event UdsMessage Message;

		public event UdsProgress UpdateProgress;
	}
}
