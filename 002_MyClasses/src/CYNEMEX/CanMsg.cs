/*
 * Holds one CAN frame as plain fields: interface, IDE, timestamp, DLC, CID and eight separate data
 * bytes. Four constructors fill it: with one DataTables value in every field, by copying another
 * frame, from separate values plus a byte array, or by parsing the front of a received byte list.
 * The list constructor consumes what it parses, so repeated calls walk through a buffer frame by
 * frame.
 */
using System;
using System.Collections.Generic;

namespace CYNEMEX
{
    /// <summary>
    /// Every property is a plain get/set with no validation, so DLC is never checked against how
    /// many of Byte0 to Byte7 hold data.
    /// </summary>
    public class CanMsg
    {
        private Byte _interface;
        public Byte Interface
        {
            get { return _interface; }
            set { _interface = value; }
        }
        private Byte _ide;
        public Byte IDE
        {
            get { return _ide; }
            set { _ide = value; }
        }
        private UInt32 _timestamp;
        public UInt32 Time
        {
            get
            {
                return _timestamp;
            }

            set
            {
                _timestamp = value;
            }
        }
        private Byte dlc;
        public Byte DLC
        {
            get { return dlc; }
            set { dlc = value; }
        }

        private UInt32 _cid;
        public UInt32 CID
        {
            get { return _cid; }
            set { _cid = value; }
        }

        private Byte _byte_0;
        private Byte _byte_1;
        private Byte _byte_2;
        private Byte _byte_3;
        private Byte _byte_4;
        private Byte _byte_5;
        private Byte _byte_6;
        private Byte _byte_7;
        public Byte Byte0 { get { return _byte_0; } set { _byte_0 = value; } }
        public Byte Byte1 { get { return _byte_1; } set { _byte_1 = value; } }
        public Byte Byte2 { get { return _byte_2; } set { _byte_2 = value; } }
        public Byte Byte3 { get { return _byte_3; } set { _byte_3 = value; } }
        public Byte Byte4 { get { return _byte_4; } set { _byte_4 = value; } }
        public Byte Byte5 { get { return _byte_5; } set { _byte_5 = value; } }
        public Byte Byte6 { get { return _byte_6; } set { _byte_6 = value; } }
        public Byte Byte7 { get { return _byte_7; } set { _byte_7 = value; } }

        /// <summary>
        /// Every field, the UInt32 ones included, receives the same DataTables.GetInt(5) value,
        /// cast to that field's type.
        /// </summary>
        public CanMsg()
        {
            Interface = (Byte)DataTables.GetInt(5);
            IDE = (Byte)DataTables.GetInt(5);
            Time = (UInt32)DataTables.GetInt(5);
            DLC = (Byte)DataTables.GetInt(5);
            CID = (UInt32)DataTables.GetInt(5);
            Byte0 = (Byte)DataTables.GetInt(5);
            Byte1 = (Byte)DataTables.GetInt(5);
            Byte2 = (Byte)DataTables.GetInt(5);
            Byte3 = (Byte)DataTables.GetInt(5);
            Byte4 = (Byte)DataTables.GetInt(5);
            Byte5 = (Byte)DataTables.GetInt(5);
            Byte6 = (Byte)DataTables.GetInt(5);
            Byte7 = (Byte)DataTables.GetInt(5);
        }

        /// <summary>
        /// Copies field by field; every field is a value type, so the new frame shares no state
        /// with m.
        /// </summary>
        public CanMsg(CanMsg m)
        {
            Interface = m.Interface;
            IDE = m.IDE;
            Time = m.Time;
            DLC = m.DLC;
            CID = m.CID;
            Byte0 = m.Byte0;
            Byte1 = m.Byte1;
            Byte2 = m.Byte2;
            Byte3 = m.Byte3;
            Byte4 = m.Byte4;
            Byte5 = m.Byte5;
            Byte6 = m.Byte6;
            Byte7 = m.Byte7;
        }

        /// <summary>
        /// _data must be long enough for every looked-up index, or the array indexer throws
        /// IndexOutOfRangeException; _dlc is stored as given and does not limit which bytes are
        /// read.
        /// </summary>
        public CanMsg(Byte _interface, Byte _ide, UInt32 _time, Byte _dlc, UInt32 _cid, Byte[] _data)
        {
            Interface = _interface;
            IDE = _ide;
            Time = _time;
            DLC = _dlc;
            CID = _cid;
            Byte0 = _data[DataTables.GetInt(5)];
            Byte1 = _data[DataTables.GetInt(6)];
            Byte2 = _data[DataTables.GetInt(13)];
            Byte3 = _data[DataTables.GetInt(16)];
            Byte4 = _data[DataTables.GetInt(19)];
            Byte5 = _data[DataTables.GetInt(24)];
            Byte6 = _data[DataTables.GetInt(27)];
            Byte7 = _data[DataTables.GetInt(30)];
        }

        /// <summary>
        /// msg is read at positions resolved through DataTables; a list too short for any of them
        /// throws ArgumentOutOfRangeException before anything is removed.
        /// </summary>
        public CanMsg(List<byte> msg)
        {
            Interface = msg[DataTables.GetInt(5)];
            // Time is a weighted sum of four bytes: the first three are multiplied by the factors
            // GetInt(87), GetInt(88) and GetInt(89) and the last is added unweighted. The sum is
            // computed as int and then cast to UInt32.
            Time = (UInt32)(msg[DataTables.GetInt(6)] * DataTables.GetInt(87) + msg[DataTables.GetInt(13)] * DataTables.GetInt(88) + msg[DataTables.GetInt(16)] * DataTables.GetInt(89) + msg[DataTables.GetInt(19)]);
            IDE = msg[DataTables.GetInt(27)];
            // CID is built the same way as Time, from four other positions and with the same three
            // factors.
            CID = (UInt32)(msg[DataTables.GetInt(30)] * DataTables.GetInt(87) + msg[DataTables.GetInt(33)] * DataTables.GetInt(88) + msg[DataTables.GetInt(38)] * DataTables.GetInt(89) + msg[DataTables.GetInt(42)]);
            DLC = msg[DataTables.GetInt(45)];
            Byte0 = msg[DataTables.GetInt(47)];
            Byte1 = msg[DataTables.GetInt(49)];
            Byte2 = msg[DataTables.GetInt(52)];
            Byte3 = msg[DataTables.GetInt(55)];
            Byte4 = msg[DataTables.GetInt(57)];
            Byte5 = msg[DataTables.GetInt(60)];
            Byte6 = msg[DataTables.GetInt(62)];
            Byte7 = msg[DataTables.GetInt(64)];
            // Removes the parsed frame from the caller's own list, GetInt(67) elements starting at
            // the GetInt(5) position, so the next frame in the buffer moves to the front.
            msg.RemoveRange(DataTables.GetInt(5), DataTables.GetInt(67));
        }
    }
}
