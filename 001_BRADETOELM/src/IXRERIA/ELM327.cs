/*
 * Talks to an ELM327-style adapter over a serial port, one command and one reply at a time. Open
 * sets carriage return as the line terminator, opens the port, stores the reset reply as Version
 * and switches echo and linefeeds off. Send writes one command, raises ElmDataSended, blocks until
 * the ">" prompt, then raises ElmDataReceived and returns the reply lines joined by spaces. Send
 * needs an open port, so Open must come first. The remaining fields and properties hold adapter
 * options and status.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;


namespace IXRERIA
{
	public class ELM327
	{
		public delegate void ELM_Message(string pr);

		public delegate void ElmEvent();

		private SerialPort serialPort;

		/// <summary>
		/// Public fields, so any caller can change them directly without going through a property.
		/// </summary>
		public string _canHeader;

		public string craAddress;

		private string portName;

		private string version;

		private bool isBusy;

		private bool defaultSetupEcho;

		private bool monitoring;

		private bool logging;

		private bool canFcEnabled;

		private bool responses;

		private bool echo;

		private bool variableDlc;

		private bool lineFeed;

		private bool voltageChecking;

		private string toolId;

		private string cpb;

		private string interfaceType;

		private int baudRate;

		private int txDelay;

		private int ecuTxDelay;

		private int readTimeout;

		private int writeTimeout;

		private int retryCount;

		private int maxResponseLength;

		private int busyCounter;

		private int voltageInterval;

		private decimal voltage;

		private int errorCount;

		private string lostData;

		private string lastCommand;

		private bool dataInPcBuffer;

		private List<string> receivedLines;

		private List<char> receiveBuffer;

		private System.Timers.Timer voltageTimer;

		public ELM327(SerialPort serialPort)
		{
			this.serialPort = serialPort;
		}

		public string ParametersSummary
		{
			get;
		}

		public bool IsBusy
		{
			get;
			private set;
		}

		public bool DefaultSetupEcho
		{
			get;
			set;
		}

		public int BaudRate
		{
			get;
			set;
		}

		public bool Monitoring
		{
			get;
			set;
		}

		public decimal Voltage
		{
			get;
			private set;
		}

		/// <summary>
		/// Reads the port's state directly, so it reflects an open or close done anywhere else.
		/// </summary>
		public bool IsOpen
		{
			get
			{
				return this.serialPort.IsOpen;
			}
		}

		public bool Logging
		{
			get;
			set;
		}

		public int TxDelay
		{
			get;
		}

		public int EcuTxDelay
		{
			get;
			set;
		}

		public bool CanFC_Enabled
		{
			get;
			set;
		}

		public string LostData
		{
			get;
		}

		public bool DataInPCBuffer
		{
			get;
		}

		public bool Responce
		{
			get;
			set;
		}

		public bool Echo
		{
			get;
			set;
		}

		public bool VariableDLC
		{
			get;
			set;
		}

		public bool LineFeed
		{
			get;
			set;
		}

		public string Version
		{
			get;
			private set;
		}

		public string InterfaceType
		{
			get;
		}

		public string ToolID
		{
			get;
			set;
		}

		public string CRA
		{
			get;
			set;
		}

		public string CPB
		{
			get;
			set;
		}

		public string CP
		{
			get;
		}

		public string STNSerial
		{
			get;
		}

		public string STNDeviceVersion
		{
			get;
		}

		public string STNSWVersion
		{
			get;
		}

		public bool VoltageChecking
		{
			get;
			set;
		}

		public string CanFC_Header
		{
			set
			{
			}
		}

		public string CanFC_Data
		{
			set
			{
			}
		}

		public event ElmEvent VoltageChanged;

		public event ElmEvent IsBusyChanged;

		public event ELM_Message ElmWarning;

		public event ELM_Message ElmError;

		public event ELM_Message ElmDataReceived;

		public event ELM_Message ElmDataSended;

		public void Open()
		{
			// Must be set before the first WriteLine so every command ends in the carriage return
			// the adapter expects.
			this.serialPort.NewLine = "\r";
			this.serialPort.Open();
			// ATZ is sent while echo may still be on. Send drops a first line equal to the
			// command, so Version holds only the reply text.
			this.Version = this.Send("ATZ");
			// ATE0 and ATL0 turn off command echo and linefeeds, but Send still copes with both.
			this.Send("ATE0");
			this.Send("ATL0");
		}

		public string Send(string command)
		{
			this.serialPort.WriteLine(command);
			this.ElmDataSended?.Invoke(command);
			// ReadTo consumes the prompt and leaves it out of the result; it blocks until the
			// prompt arrives or the port's ReadTimeout throws. Splitting on CR and LF and dropping
			// empty entries turns "41 0C\r1A F8\r\r" into ["41 0C", "1A F8"].
			List<string> lines = new List<string>(this.serialPort.ReadTo(">").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
			if (lines.Count > 0 && lines[0] == command)
			{
				lines.RemoveAt(0);
			}
			// With the example above the answer is "41 0C 1A F8"; a reply with no text gives an
			// empty string.
			string answer = string.Join(" ", lines);
			this.ElmDataReceived?.Invoke(answer);
			return answer;
		}
	}
}
