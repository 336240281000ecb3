using App.Binding;
using Enums;
using J2534DotNet;
using LitJson;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.CompilerServices;


namespace IXRERIA
{
	public class Connector
	{
		public enum InterfaceType
		{
			ELM = 0,
			J2534 = 10,
			DoIP = 100
		}

		public delegate void ConnectorEvent();

		public delegate void ConnectorMessage(Logger.MessageType type, string msg);

		public delegate void Progress(int total, int current);

		private Connector.InterfaceType interfaceType;

		private ELM327 elm;

		private KWP kwp;

		private UDS uds;

		private OBD obd;

		private J2534Adapter j2534;

		private BRADETO_DoIP doip;

		private string protocolName;

		private Dictionary<string, string> settings;

		public int MaxTxPacketSize
		{
			set
			{
			}
		}

		public bool ConnectInterface
		{
			get;
		}

		public bool ForceLogging
		{
			get;
			set;
		}

		public InterfaceType Type
		{
			get;
		}

		public decimal Voltage
		{
			get;
		}

		public bool VoltageChecking
		{
			get;
			set;
		}

		public bool IsOpen
		{
			get;
		}

		public string Protocol
		{
			get;
		}

		public event ConnectorEvent ConnectionStateChanged;

		public event ConnectorEvent IsBusyChanged;

		public event ConnectorEvent VoltageChanged;

		public event ConnectorMessage Message;

		public event ConnectorMessage InterfaceMessage;

		public event Progress UpdateProgress;
	}
}
