/*
 * Declares the data shapes and state for talking to vehicles over DoIP. These are an enum of
 * payload-type codes and structs for a diagnostic message, a framed message, a discovered vehicle
 * and an ECU's addressing, plus UDP, timer and addressing fields and change events. Several fields
 * and the ProcMessage event are static, so every instance in the process shares them: the UDP
 * client, active car, alive-check state, default ECU and last VIN. The getter-only auto-properties
 * in the structs can be assigned only inside a constructor of that struct.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;


namespace IXRERIA
{
	public class BRADETO_DoIP
	{
		public delegate void DoIPEvent();

		/// <summary>
		/// Carries one diagnostic message with each address both as text and as a 16-bit number,
		/// and keeps the raw bytes apart from the DoIP payload.
		/// </summary>
		public struct DiagMessage
		{
			public string Source
			{
				get;
			}

			public ushort SourceUint
			{
				get;
			}

			public string Target
			{
				get;
			}

			public ushort TargetUint
			{
				get;
			}

			public string LogTxt
			{
				get;
			}

			public byte[] Msg
			{
				get;
			}

			public byte[] DoIPPayLoad
			{
				get;
			}
		}

		/// <summary>
		/// The values are 16-bit codes in separate groups: 0x0000–0x0008, 0x4001–0x4004,
		/// 0x8001–0x8003 and 0xF001–0xF081. Code that casts a received number to this type may get
		/// a value with no named member.
		/// </summary>
		public enum DoIPMsgType
		{
			NegativeACK = 0,
			VehicleIdentificationRequest = 1,
			VehicleIdentificationRequestEID = 2,
			VehicleIdentificationRequestVIN = 3,
			VehicleIdentificationResponse = 4,
			RoutingActivationRequest = 5,
			RoutingActivationResponse = 6,
			AliveCheckRequest = 7,
			AliveCheckResponse = 8,
			EntityStatusRequest = 0x4001,
			EntityStatusResponse = 0x4002,
			DiagPowerModeInfoRequest = 0x4003,
			DiagPowerModeInfoResponse = 0x4004,
			DiagMessage = 0x8001,
			DiagMessagePosACK = 0x8002,
			DiagMessageNegACK = 0x8003,
			VAGRequest01 = 0xF001,
			VAGResponse01 = 0xF002,
			VCXEthEnable = 0xF080,
			VCXEthRequest = 0xF081
		}

		public struct DoIPMessage
		{
			public byte Version
			{
				get;
				set;
			}

			public DoIPMsgType Type
			{
				get;
				set;
			}

			public uint Length
			{
				get;
				private set;
			}

			public byte[] PayLoad
			{
				get;
			}

			public byte[] Data
			{
				get;
			}
		}

		/// <summary>
		/// Each value packs a byte and its bitwise complement into 16 bits. For example, V2 =
		/// 0x02FD is 0x02 followed by 0xFD, and Init is 0xFF followed by 0x00.
		/// </summary>
		public enum DoIPVersion
		{
			V1 = 0x1FE,
			V2 = 0x2FD,
			Init = 0xFF00
		}

		public struct DoIPVehicle
		{
			public byte PowerMode
			{
				get;
				set;
			}

			public IPEndPoint IPEP
			{
				get;
				set;
			}

			public string VIN
			{
				get;
				set;
			}

			public byte[] MAC
			{
				get;
				set;
			}

			public TcpClient Channel
			{
				get;
				set;
			}

			public bool Connected
			{
				get;
			}
		}

		public struct EcuDefs
		{
			public ushort TesterID
			{
				get;
				set;
			}

			public ushort FisicalID
			{
				get;
				set;
			}

			public ushort STiming
			{
				get;
				set;
			}

			public ushort ETiming
			{
				get;
				set;
			}

			public string DiagnosticID
			{
				get;
				set;
			}

			public string Name
			{
				get;
				set;
			}
		}

		/// <summary>
		/// Bundles a UdpClient with an endpoint so both can be passed around as one value.
		/// </summary>
		public struct UdpState
		{
			public UdpClient Client;

			public IPEndPoint EndPoint;
		}

		public delegate void Message(Logger.MessageType type, string msg);

		public delegate void Progress(int total, int current);

		private static UdpClient udpClient;

		private IPEndPoint localEndPoint;

		private readonly object syncRoot;

		private bool isConnecting;

		private static decimal currentVoltage;

		private static string lastError;

		private static int responseTimeout;

		private ushort testerAddress;

		private ushort ecuAddress;

		private static bool aliveCheckPending;

		private static bool routingActive;

		private static DateTime lastAliveCheck;

		private List<DoIPVehicle> carsOnline;

		private Dictionary<string, IPAddress> localInterfaces;

		private static DoIPVehicle activeCar;

		private List<DoIPMessage> pendingMessages;

		private EcuDefs ecu;

		private static EcuDefs defaultEcu;

		private static string lastVin;

		/// <summary>
		/// Fully qualified because System.Threading and System.Timers are both imported and each
		/// defines a Timer. The voltage timer and the alive-check timer below are of different
		/// Timer types.
		/// </summary>
		private System.Timers.Timer voltageTimer;

		private static System.Threading.Timer aliveCheckTimer;

		public DoIPVehicle ConnectedCar
		{
			get;
		}

		public int MaxTxPacketSize
		{
			get;
			set;
		}

		public bool DiagSessionOpen
		{
			get;
			private set;
		}

		public bool IsBusy
		{
			get;
			private set;
		}

		public bool VoltageChecking
		{
			get;
			set;
		}

		public decimal Voltage
		{
			get;
			private set;
		}

		public List<DoIPVehicle> CarsOnline
		{
			get;
		}

		public bool Connected
		{
			get;
		}

		public event DoIPEvent CarsOnlineChanged;

		public event DoIPEvent VoltageChanged;

		public event DoIPEvent IsBusyChanged;

		/// <summary>
		/// Static, so a handler attached through any instance is shared by all instances and stays
		/// referenced until it is removed.
		/// </summary>
		public static event Message ProcMessage;

		public event Message DiagnosticMessage;

		public event Progress UpdateProgress;
	}
}
