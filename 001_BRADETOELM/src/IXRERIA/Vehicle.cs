/*
 * Describes a vehicle and its control units as plain data, plus the events it raises for VIN and
 * ECU changes, log output, messages and progress. The vehicle keeps one current ECU alongside a
 * keyed ECU collection.
 */
using System.Collections.Generic;

namespace IXRERIA{
    public class Vehicle{
        public struct MemoryByAddress{
            public string Address;
            public string Format;
            public string HexData;
            public string Writable;

            /// <summary>
            /// A struct's get-only auto-properties can be set only in a struct constructor, so
            /// default instances report 0.
            /// </summary>
            public int Length{ get; }

            public int AddrLength{ get; }
        }

        /// <summary>
        /// Copying an ECU copies its dictionary and list references, so the copy and the original
        /// share the same Ident, Flash, Error and Eeprom contents.
        /// </summary>
        public struct ECU{
            public Dictionary<string, string> Ident;
            public Dictionary<string, string> Flash;
            public Dictionary<string, string> Error;
            public List<MemoryByAddress> Eeprom;
            public string CID;
            public string DID;
            public string Descr;
            public string State;
            public string Add;
            public string Protocol;
        }

        private Connector connector;
        private string statusText;
        private string lastCommand;
        private string vinText;
        private string mileageText;
        private string modelName;
        private string yearText;
        private string engineText;

        public ECU Ecu;

        /// <summary>
        /// The entries are ECU values, so changing a field means reading the entry, editing the
        /// copy and assigning it back to its key.
        /// </summary>
        public Dictionary<string, ECU> EcuList;

        private Dictionary<string, string> parameters;
        private Dictionary<string, byte[]> rawData;

        public delegate void VehicleEvent();

        public event VehicleEvent VINChanged;

        public event VehicleEvent EcuChanged;

        public event VehicleEvent EcuListChanged;

        public event VehicleEvent SendLogs;

        public delegate void VehicleMsg(Logger.MessageType type, string message);

        public event VehicleMsg CarMessage;

        public delegate void VehicleProgress(int total, int current);

        public event VehicleProgress OperationProgress;

        public event VehicleProgress TotalProgress;

        public delegate void VehicleMessage(string message);

        public event VehicleMessage CurrentOperation;

        public event VehicleMessage OverAllOperation;

        private List<string> logLines;
        private bool far{ get; }
        /// <summary>
        /// VIN and Mileage are get-only auto-properties with their own storage, so assigning
        /// vinText or mileageText does not change what they return.
        /// </summary>
        public string VIN{ get; }
        public string Mileage{ get; }
    }
}
