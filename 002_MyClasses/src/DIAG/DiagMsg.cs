/*
 * Holds one diagnostic message with variable-length data and parses it from the front of a
 * received byte list. The list constructor reads the interface and IDE bytes, then rebuilds CID
 * and Length with BitConverter from bytes copied into small arrays. It takes Length data bytes and
 * then removes the header and data from the caller's list.
 */
using System;
using System.Collections.Generic;

namespace CYNEMEX
{
    public class DiagMsg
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
        private Int16 _length;
        public Int16 Length
        {
            get { return _length; }
            set { _length = value; }
        }
        private UInt32 _cid;
        public UInt32 CID
        {
            get { return _cid; }
            set { _cid = value; }
        }
        private List<Byte> _data;
        public List<Byte> Data
        {
            get
            {
                return _data;
            }

            set
            {
                _data = value;
            }
        }

        public DiagMsg()
        {
            Interface = (Byte)DataTables.GetInt(5);
            IDE = (Byte)DataTables.GetInt(5);
            Length = (Int16)DataTables.GetInt(5);
            CID = (UInt32)DataTables.GetInt(5);
            Data = new List<byte>();
        }

        /// <summary>
        /// Data is assigned by reference, so the copy and m share one list, and a change made
        /// through either is seen by both.
        /// </summary>
        public DiagMsg(DiagMsg m)
        {
            Interface = m.Interface;
            IDE = m.IDE;
            Length = m.Length;
            CID = m.CID;
            Data = m.Data;
        }

        public DiagMsg(List<byte> msg)
        {
            Interface = msg[DataTables.GetInt(5)];
            IDE = msg[DataTables.GetInt(6)];
            // The msg bytes are copied into the array in the order listed, and
            // BitConverter.ToInt32 reads them in the machine's byte order, so this placement fixes
            // how the received bytes map to CID; the signed result is then cast to UInt32.
            byte[] array = new byte[DataTables.GetInt(19)];
            array[DataTables.GetInt(5)] = msg[DataTables.GetInt(24)];
            array[DataTables.GetInt(6)] = msg[DataTables.GetInt(19)];
            array[DataTables.GetInt(13)] = msg[DataTables.GetInt(16)];
            array[DataTables.GetInt(16)] = msg[DataTables.GetInt(13)];
            CID = (UInt32)BitConverter.ToInt32(array, DataTables.GetInt(5));
            byte[] array2 = new byte[DataTables.GetInt(13)];
            array2[DataTables.GetInt(5)] = msg[DataTables.GetInt(30)];
            array2[DataTables.GetInt(6)] = msg[DataTables.GetInt(27)];
            // Length comes from two bytes read the same way; a negative Length, or one that runs
            // past the end of msg, makes GetRange below throw.
            Length = BitConverter.ToInt16(array2, DataTables.GetInt(5));
            // GetRange returns a new list, so Data stays intact after the RemoveRange below.
            Data = msg.GetRange(DataTables.GetInt(33), Length);
            // Removes the header plus Length data bytes from the caller's list, leaving any
            // following message at its front.
            msg.RemoveRange(DataTables.GetInt(5), DataTables.GetInt(33) + Length);
        }
    }
}
