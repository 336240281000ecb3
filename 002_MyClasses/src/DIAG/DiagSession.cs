/*
 * Runs a diagnostic exchange with one ECU through a CanIntDevice. ReadResponse fetches the ECU's
 * settings from the device and fills the identifiers, IDE, flag, Payload and ExtraData.
 * SendRequest writes those settings back in one framed request, and RequestDiagnostics sends an
 * opening two-byte request, then Payload, storing the reply in ResponseData. All three methods
 * share the session fields, so ReadResponse or direct property setting must come first, because
 * the other two index Payload's first byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNEMEX;

class DiagSession
{
    private CanIntDevice _can;
    private Byte _id_interface;

    private Boolean _extended_id;
    private Boolean _status;
    private Byte _ide;
    private Int16 _sequence_number;
    private UInt32 _tx_id;
    private UInt32 _rx_id;
    private List<Byte> _session_cmd;
    private List<Byte> _reset_cmd;
    private List<Byte> _identification_doid;
    /// <summary>
    /// Current CAN channel for DIAG_Request; it starts at the GetInt(6) value and is toggled by
    /// switch_can_interface, and the change persists across calls.
    /// </summary>
    Byte _can_interface = (Byte)DataTables.GetInt(6);

    private Byte ID_INTERFACE
    {
        get { return _id_interface; }
        set { _id_interface = value; }
    }
    /// <summary>
    /// Several properties are backed by fields with other names: Ack by _extended_id, SourceId by
    /// _rx_id, TargetId by _tx_id, Payload by _session_cmd, ResponseData by _identification_doid
    /// and ExtraData by _reset_cmd.
    /// </summary>
    public Boolean Ack { get { return _extended_id; } set { _extended_id = value; } }
    public Boolean IsConnected { get { return _status; } set { _status = value; } }
    public Byte IDE { get { return _ide; } set { _ide = value; } }
    public Int16 SequenceNumber { get { return _sequence_number; } set { _sequence_number = value; } }
    public UInt32 SourceId { get { return _rx_id; } set { _rx_id = value; } }
    public UInt32 TargetId { get { return _tx_id; } set { _tx_id = value; } }
    public List<Byte> Payload { get { return _session_cmd; } set { _session_cmd = value; } }
    public List<Byte> ResponseData { get { return _identification_doid; } set { _identification_doid = value; } }
    public List<Byte> ExtraData { get { return _reset_cmd; } set { _reset_cmd = value; } }

    /// <summary>
    /// Convert.ToByte throws OverflowException if the OR result exceeds 255; ResponseData stays
    /// null until RequestDiagnostics assigns it.
    /// </summary>
    public DiagSession(CanIntDevice m, Byte id)
    {
        ID_INTERFACE = Convert.ToByte(id | DataTables.GetInt(57));
        _can = m;
        _session_cmd = new List<byte>();
        _reset_cmd = new List<byte>();
    }

    /// <summary>
    /// If either identifier equals UInt32.MaxValue or Payload is too short, the result is the fixed
    /// GetInt(5) != 0 flag; otherwise it depends only on whether ExtraData is longer than
    /// GetInt(5).
    /// </summary>
    public bool HasCompleteResponse()
    {
        if(SourceId == UInt32.MaxValue || TargetId == UInt32.MaxValue || _session_cmd.Count <= DataTables.GetInt(5))
        {
            return DataTables.GetInt(5) != 0;
        }
        return _reset_cmd.Count > DataTables.GetInt(5);
    }

    private void switch_can_interface()
    {
        // Any value other than the GetInt(6) one switches back to it, so the channel only
        // alternates between two values.
        if(_can_interface == DataTables.GetInt(6))
        {
            _can_interface = (Byte)DataTables.GetInt(13);
        }
        else
        {
            _can_interface = (Byte)DataTables.GetInt(6);
        }
    }

    public bool ReadResponse()
    {
        // The argument is "00" followed by the interface byte as two uppercase hex digits.
        List<Byte> req = _can.Request(Commands.ECU_List, "00" + ID_INTERFACE.ToString("X2"));
        if (req != null)
        {

            // ToArray copies the reply, so the indexing below does not touch the device's list; a
            // reply shorter than the highest index read throws IndexOutOfRangeException.
            byte[] data = req.ToArray();
            
            if(data[DataTables.GetInt(5)] == DataTables.GetInt(6))
            {
                Ack = DataTables.GetInt(6) != 0;
            }
            else
            {
                Ack = DataTables.GetInt(5) != 0;
            }

            IDE = data[DataTables.GetInt(13)];
            
            // TargetId and SourceId are each rebuilt from four reply bytes placed into an array
            // and read by BitConverter.ToUInt32 in the machine's byte order; SendRequest writes
            // them back with GetBytes followed by Reverse.
            byte[] tx = new byte[DataTables.GetInt(19)];
            tx[DataTables.GetInt(5)] = data[DataTables.GetInt(27)];
            tx[DataTables.GetInt(6)] = data[DataTables.GetInt(24)];
            tx[DataTables.GetInt(13)] = data[DataTables.GetInt(19)];
            tx[DataTables.GetInt(16)] = data[DataTables.GetInt(16)];
            TargetId = BitConverter.ToUInt32(tx, DataTables.GetInt(5));
            byte[] rx = new byte[DataTables.GetInt(19)];
            rx[DataTables.GetInt(5)] = data[DataTables.GetInt(42)];
            rx[DataTables.GetInt(6)] = data[DataTables.GetInt(38)];
            rx[DataTables.GetInt(13)] = data[DataTables.GetInt(33)];
            rx[DataTables.GetInt(16)] = data[DataTables.GetInt(30)];
            SourceId = BitConverter.ToUInt32(rx, DataTables.GetInt(5));
            // Payload is cleared before the length check, so a rejected length leaves Payload
            // empty while ExtraData keeps its earlier contents.
            _session_cmd = new List<Byte>();
            if(data[DataTables.GetInt(47)] > DataTables.GetInt(33))
            {
                return DataTables.GetInt(5) != 0;
            }
            // Payload takes as many bytes as the length byte gives, starting at the GetInt(49)
            // offset.
            for (int i = DataTables.GetInt(5); i < data[DataTables.GetInt(47)]; i += DataTables.GetInt(6))
            {
                _session_cmd.Add(data[i + DataTables.GetInt(49)]);
            }
            _reset_cmd = new List<Byte>();
            int cont = DataTables.GetInt(5);
            // ExtraData's length is the count byte at GetInt(67) minus Payload's length; if that
            // difference is zero or negative, ExtraData stays empty.
            while (cont < (data[DataTables.GetInt(67)] - _session_cmd.Count()))
            {
                _reset_cmd.Add(data[cont + DataTables.GetInt(73)]);
                cont += DataTables.GetInt(6);
            }


            return DataTables.GetInt(6) != 0;
        }

        return DataTables.GetInt(5) != 0;
    }

    public bool SendRequest()
    {
        List<Byte> aux = new List<byte>();
        if (Ack)
        {
            aux.Add((Byte)DataTables.GetInt(6));
        }
        else
        {
            aux.Add((Byte)DataTables.GetInt(5));
        }
        aux.Add((Byte)DataTables.GetInt(5));
        aux.Add(IDE);
        // GetBytes yields the machine's byte order and Reverse flips it, so on a little-endian
        // machine each identifier goes out with its most significant byte first.
        aux.AddRange(BitConverter.GetBytes(TargetId).Reverse());
        aux.AddRange(BitConverter.GetBytes(SourceId).Reverse());
        // Convert.ToByte throws OverflowException if Payload's count plus GetInt(6) exceeds 255.
        aux.Add(Convert.ToByte(_session_cmd.Count() + DataTables.GetInt(6)));
        aux.Add(Convert.ToByte(_session_cmd.Count()));
        aux.AddRange(_session_cmd);
        // Pads Payload with zero bytes to a fixed width of GetInt(30); a longer Payload gives a
        // negative size, and creating the array then throws OverflowException.
        byte[] array = new byte[DataTables.GetInt(30) - _session_cmd.Count()];
        aux.AddRange(array);
        aux.Add(Convert.ToByte(_session_cmd.Count() + _reset_cmd.Count()));
        // array2 is a copy, so adding GetInt(4) to its first byte changes only the bytes sent, not
        // Payload; an empty Payload makes this index throw.
        byte[] array2 = _session_cmd.ToArray();
        array2[DataTables.GetInt(5)] += (Byte)DataTables.GetInt(4);
        aux.AddRange(array2);
        aux.AddRange(_reset_cmd);
        byte[] target = new byte[DataTables.GetInt(13)];
        target[DataTables.GetInt(6)] = ID_INTERFACE;
        // The device's reply is ignored, so the method returns the same flag whatever the outcome.
        _can.Request((Byte)DataTables.GetInt(90), target, aux.ToArray());
        return DataTables.GetInt(6) != 0;
    }

    public Boolean RequestDiagnostics()
    {
        // If the first request gets no message, the channel is toggled and the request is repeated
        // once; the toggled channel stays in place for later calls.
        var msg_test = _can.DIAG_Request(_can_interface, TargetId, SourceId, IDE, new List<Byte>() { (Byte)DataTables.GetInt(57), (Byte)DataTables.GetInt(16) });
        if (msg_test == null)
        {
            switch_can_interface();
            msg_test = _can.DIAG_Request(_can_interface, TargetId, SourceId, IDE, new List<Byte>() { (Byte)DataTables.GetInt(57), (Byte)DataTables.GetInt(16) });
        }
        if (msg_test != null)
        {
            // Payload is sent only when the opening reply's first data byte equals GetInt(91);
            // ToList passes a copy, so the device cannot change Payload.
            if (msg_test.Data[DataTables.GetInt(5)] == DataTables.GetInt(91))
            {
                msg_test = _can.DIAG_Request(_can_interface, TargetId, SourceId, IDE, _session_cmd.ToList());
                if (msg_test != null)
                {
                    // The expected first byte is Payload's first byte plus GetInt(4), the same
                    // offset SendRequest adds.
                    if (msg_test.Data[DataTables.GetInt(5)] == (_session_cmd[DataTables.GetInt(5)] + DataTables.GetInt(4)))
                    {
                        // The reply is accepted only when Payload has exactly GetInt(16) bytes and
                        // the reply echoes the two bytes after its first. The first three reply
                        // bytes are then stripped, and the rest becomes ResponseData, still the
                        // reply's own list.
                        if (_session_cmd.Count() == DataTables.GetInt(16) && _session_cmd[DataTables.GetInt(6)] == msg_test.Data[DataTables.GetInt(6)] && _session_cmd[DataTables.GetInt(13)] == msg_test.Data[DataTables.GetInt(13)])
                        {
                            msg_test.Data.RemoveAt(DataTables.GetInt(5));
                            msg_test.Data.RemoveAt(DataTables.GetInt(5));
                            msg_test.Data.RemoveAt(DataTables.GetInt(5));
                            _identification_doid = msg_test.Data;
                            return DataTables.GetInt(6) != 0;
                        }
                    }
                    else
                    {
                        // Otherwise, a reply that starts with GetInt(92) and echoes Payload's
                        // first byte is stored whole in ResponseData, but the method returns the
                        // GetInt(5) flag.
                        if (msg_test.Data[DataTables.GetInt(5)] == DataTables.GetInt(92) && msg_test.Data[DataTables.GetInt(6)] == _session_cmd[DataTables.GetInt(5)])
                        {
                            _identification_doid = msg_test.Data;
                            return DataTables.GetInt(5) != 0;
                        }
                    }
                }
            }
        }
        // Any missing reply or mismatch ends here, with the same flag as the rejection path.
        return DataTables.GetInt(5) != 0;
    }
}
