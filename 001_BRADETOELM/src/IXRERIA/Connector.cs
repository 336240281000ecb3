/*
 * Drives an ELM327 adapter with AT and hex commands. LoadSettings fills a protocol-name-to-code
 * table from XML. Connect uses that table to select the protocol, then sets the send header and
 * receive address. Request sends one hex command and strips the checked echo from the reply.
 * LoadSettings must run before Connect, because the dictionary starts empty and an unknown
 * protocol name throws KeyNotFoundException.
 */
using App.Binding;
using CYNEMEX;
using J2534DotNet;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;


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

		public Connector(ELM327 elm)
		{
			this.interfaceType = Connector.InterfaceType.ELM;
			this.elm = elm;
			this.settings = new Dictionary<string, string>();
		}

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

		public void LoadSettings(string fileName)
		{
			XmlDocument document = new XmlDocument();
			document.Load(fileName);
			foreach (XmlElement protocol in document.SelectNodes("/settings/protocol"))
			{
				// Only protocol elements directly under the settings root are read, and a later
				// element with the same name overwrites an earlier one.
				this.settings[protocol.GetAttribute("name")] = protocol.InnerText.Trim();
			}
		}

		public bool Connect(string protocol, string ids)
		{
			string[] id = ids.Split(',');
			this.protocolName = protocol;
			// Each step runs only if the previous adapter reply was exactly "OK". ids needs at
			// least two comma-separated parts, each trimmed and left-padded to three characters,
			// e.g. " 7E8" becomes "7E8" and "E8" becomes "0E8".
			return this.elm.Send("ATSP" + this.settings[protocol]) == "OK"
				&& this.elm.Send("ATSH" + id[0].Trim().PadLeft(3, '0')) == "OK"
				&& this.elm.Send("ATCRA" + id[1].Trim().PadLeft(3, '0')) == "OK";
		}

		public string Request(string cmd, string arg, string data)
		{
			byte[] sent = SRT.HexStringToByte(cmd + arg);
			byte[] answer;
			try
			{
				answer = SRT.HexStringToByte(this.elm.Send(cmd + arg + data));
			}
			catch (FormatException)
			{
				// Text that cannot be parsed as hex yields null, just as a mismatched reply does.
				return null;
			}
			// A reply is accepted only if it is at least as long as cmd+arg, its first byte equals
			// the first sent byte plus DataTables.GetInt(4), and its next bytes repeat the rest of
			// cmd+arg. data takes no part in this check.
			if (answer.Length < sent.Length || answer[0] != sent[0] + DataTables.GetInt(4) || !answer.Skip(1).Take(sent.Length - 1).SequenceEqual(sent.Skip(1)))
			{
				return null;
			}
			// For example, with cmd "22" and arg "F190" the sent form is 3 bytes, so the first 3
			// reply bytes are dropped and only what follows is returned as hex.
			return SRT.CharToHexStr(answer.Skip(sent.Length).ToArray());
		}
	}
}
