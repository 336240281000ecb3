/*
 * Holds the state a J2534 pass-through adapter object keeps and the events it raises for
 * listeners. Device, error, voltage and open or polling flags are static, so every instance shares
 * one device state. Channel and filter handles, addresses and counters belong to each instance.
 */
using System;
using System.Collections.Generic;
using J2534DotNet;
using IXRERIA;
using Timer = System.Timers.Timer;

namespace App.Binding{
    class J2534Adapter{
        /// <summary>
        /// The explicit values make Idle the default, so a new FilterEntry's state starts as Idle.
        /// </summary>
        private enum Phase {
            Idle = 0,
            Active = 1,
            Closed = 2
        }

        /// <summary>
        /// This is a value type: reading an entry out of filters gives a copy, so a changed entry
        /// must be stored back under its key for the change to stick.
        /// </summary>
        private struct FilterEntry{
            public int filterId;
            public int mask;
            public short passFlags;
            public string pattern;
            public int txTimeout;
            public int rxTimeout;
            public Phase state;
            public string label;
        }

        private static J2534Extended passThru;
        private static J2534Device device;
        private IntPtr deviceHandle;
        private static decimal lastVoltage;
        private static J2534Err lastError;
        private static bool deviceOpen;
        private static bool channelOpen;
        private static bool pollingActive;
        private static bool stopRequested;
        private static int deviceCount;
        private IntPtr channelHandle;
        private static ProtocolID protocol;
        private IntPtr txHandle;
        private IntPtr rxHandle;
        private IntPtr maskHandle;
        private IntPtr patternHandle;
        private IntPtr flowControlHandle;
        private int messageCount;
        private Dictionary<string, Dictionary<string, string>> protocolSettings;
        private Dictionary<string, List<string>> protocolCommands;

        public delegate void NotifyHandler();

        /// <summary>
        /// Each event is null until something subscribes, so raising one needs a null check.
        /// </summary>
        public event NotifyHandler Connected;

        public event NotifyHandler Disconnected;

        public event NotifyHandler Faulted;

        public delegate void MessageHandler(Logger.MessageType type, string message);

        public event MessageHandler LogMessage;

        public event MessageHandler DebugMessage;

        public delegate void ProgressHandler(int total, int current);

        public event ProgressHandler ProgressChanged;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads by default, so its handlers
        /// run off the caller's thread.
        /// </summary>
        private Timer pollTimer;
        private static int instanceCount;
        private string adapterName;
        private string adapterVendor;
        private string firmwareVersion;
        private string dllVersion;
        private string apiVersion;
        private int baudRate;
        private string headerText;
        private string lastRequest;
        private string lastResponse;
        private int txAddress;
        private int rxAddress;
        private byte txId;
        private byte rxId;
        private int retryCount;
        private Dictionary<string, string> adapterInfo;
        private Dictionary<string, FilterEntry> filters;
        private FilterEntry currentFilter;

        /// <summary>
        /// A get-only auto-property can be assigned only in a constructor or an initializer;
        /// otherwise it reads as 0 or false.
        /// </summary>
        private int DefaultTimeout{ get; }

        private int RequestTimeout{ get; set; }

        public bool IsOnline{ get; private set; }

        public bool IsReady{ get; }

        public bool IsFaulted{ get; private set; }

        public int ChannelNumber{ get; set; }

        public bool AutoReconnect{ get; set; }

        public decimal Voltage{ get; private set; }
    }
}
