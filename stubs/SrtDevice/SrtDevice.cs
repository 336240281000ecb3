// Stand-in for the SRT CAN interface (STM32 firmware): a program that plays the device on the far end
// of a serial line ("usb"), or the device behind an ELM327 Bluetooth adapter ("elm"). It does what
// shared/device-protocol.md says, from its own state: identity, status and state, CAN forwarding with
// bus loopback, variables, seed and password unlock, ECU list entries, reboot, and one emulated ECU
// that answers diagnostic requests. No real device or CAN bus is behind it.
// Usage: mono SrtDevice.exe usb|elm LINE PASSWORD_HEX [NAME]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SrtStandIn
{
    class Refused : Exception
    {
        public readonly byte Code;

        public Refused(byte code)
        {
            Code = code;
        }
    }

    class SrtDevice
    {
        const string Vin = "WDD2040081A000001";
        static readonly byte[] None = new byte[0];
        static readonly Dictionary<byte, int> VariableWidth = new Dictionary<byte, int>
        {
            { 0x74, 4 }, { 0x75, 2 }, { 0x76, 1 }, { 0x77, 4 }, { 0x78, 2 }, { 0x79, 1 }
        };

        readonly Random random = new Random();
        readonly int started = Environment.TickCount;
        readonly byte[] password;
        readonly Dictionary<byte, byte[]> identity = new Dictionary<byte, byte[]>();
        readonly Dictionary<string, byte[]> ram = new Dictionary<string, byte[]>();
        readonly Dictionary<string, byte[]> nvm = new Dictionary<string, byte[]>();
        readonly Dictionary<byte, byte[]> ecuList = new Dictionary<byte, byte[]>();
        byte status, state, forward;

        SrtDevice(byte[] password, string name)
        {
            this.password = password;
            identity[0x60] = Encoding.ASCII.GetBytes(name);
            identity[0x61] = Encoding.ASCII.GetBytes("2.1.0");
            identity[0x62] = new byte[] { 0x20, 0x26, 0x12, 0x10, 0x00, 0x42 };
            identity[0x63] = new byte[] { 0x03, 0x01, 0x00 };
            identity[0x64] = new byte[] { 0xF1, 0xA0, 0x01 };
            identity[0x65] = new byte[] { 0xF1, 0xA1, 0x02 };
            identity[0x66] = new byte[] { 0xF1, 0xA2, 0x03 };
            identity[0x67] = new byte[] { 0xF1, 0xA4, 0x04 };
        }

        static void Main(string[] args)
        {
            SrtDevice device = new SrtDevice(Bytes(args[2]), args.Length > 3 ? args[3] : "SRT STM32F103");
            // One stream each way: a FileStream that reads and writes would write its read buffer back.
            using (FileStream input = new FileStream(args[1], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream output = new FileStream(args[1], FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                if (args[0] == "elm") device.ServeElm(input, output);
                else device.ServeUsb(input, output);
            }
        }

        // Frames on the serial line: [n_hi, n_lo, payload(n)] both ways. Each frame goes out in two
        // pieces, the second a moment later, as a device's USB packets arrive: a read can return early.
        void ServeUsb(Stream input, Stream output)
        {
            while (true)
            {
                byte[] head = ReadExactly(input, 2);
                foreach (byte[] answer in Handle(ReadExactly(input, head[0] << 8 | head[1])))
                {
                    byte[] frame = new[] { (byte)(answer.Length >> 8), (byte)answer.Length }.Concat(answer).ToArray();
                    int first = 2 + answer.Length / 2;
                    output.Write(frame, 0, first);
                    output.Flush();
                    Thread.Sleep(20);
                    output.Write(frame, first, frame.Length - first);
                    output.Flush();
                }
            }
        }

        // Lines end with \r; each reply ends with the prompt '>'.
        void ServeElm(Stream input, Stream output)
        {
            bool echo = true;
            string header = "", filter = "";
            StringBuilder received = new StringBuilder();
            for (int c = input.ReadByte(); c >= 0; c = input.ReadByte())
            {
                if (c == '\n') continue;
                if (c != '\r')
                {
                    received.Append((char)c);
                    continue;
                }
                string command = received.ToString().Trim().ToUpperInvariant();
                received.Clear();
                string reply = "OK";
                if (command == "ATZ")
                {
                    reply = "ELM327 v1.5";
                    header = filter = "";
                }
                else if (command == "ATE0") echo = false;
                else if (command == "ATRV") reply = "12.3V";
                else if (command.StartsWith("ATSH")) header = command.Substring(4);
                else if (command.StartsWith("ATCRA")) filter = command.Substring(5);
                else if (command != "ATL0" && !command.StartsWith("ATSP")) reply = command.StartsWith("AT") ? "?" : HexLine(command, header == "001" && filter == "002");
                byte[] text = Encoding.ASCII.GetBytes((echo ? command + "\r" : "") + reply + "\r\r>");
                output.Write(text, 0, text.Length);
                output.Flush();
            }
        }

        string HexLine(string command, bool heard)
        {
            byte[] request;
            try
            {
                request = Bytes(command.Replace(" ", ""));
            }
            catch (Exception)
            {
                return "?";
            }
            List<byte[]> answers = heard ? Handle(request) : new List<byte[]>();
            if (answers.Count == 0) return "NO DATA";
            return string.Join("\r", answers.Select(a => string.Join(" ", a.Select(b => b.ToString("X2")))));
        }

        List<byte[]> Handle(byte[] p)
        {
            List<byte[]> answers = new List<byte[]>();
            if (p[0] == 0x01)
            {
                if (forward == 1) answers.Add(Heard(p));
                return answers;
            }
            if (p[0] == 0x02) return Diagnose(p);
            byte cmd = p[0];
            int argLength = (cmd == 0x69 || cmd == 0x6B) ? (p.Length > 2 && p[1] == 1 ? 2 : 1)
                : (cmd == 0x6A || cmd == 0x22 || cmd == 0x2E || (cmd >= 0x70 && cmd <= 0x79)) ? 2 : 1;
            byte[] arg = p.Skip(1).Take(argLength).ToArray();
            try
            {
                byte[] data = Answer(cmd, arg, p.Skip(1 + argLength).ToArray());
                if (data != null) answers.Add(new[] { (byte)(cmd + 0x40) }.Concat(arg).Concat(data).ToArray());
            }
            catch (Refused refused)
            {
                answers.Add(new byte[] { 0x7F, cmd, refused.Code });
            }
            return answers;
        }

        // The data of a positive answer; null for no answer.
        byte[] Answer(byte cmd, byte[] arg, byte[] data)
        {
            switch (cmd)
            {
                case 0x68:
                    return new[] { status };
                case 0x6A:
                    if (arg.Length < 2 || arg[0] > 7 || arg[1] > 1) throw new Refused(0x31);
                    status = (byte)(arg[1] == 1 ? status | 1 << arg[0] : status & ~(1 << arg[0]));
                    return None;
                case 0x69:
                    return ReadOrSet(ref state, arg);
                case 0x6B:
                    return ReadOrSet(ref forward, arg);
                case 0x74: case 0x75: case 0x76: case 0x77: case 0x78: case 0x79:
                    if (data.Length != VariableWidth[cmd]) throw new Refused(0x31);
                    (cmd < 0x77 ? ram : nvm)[cmd.ToString("X2") + Hex(arg)] = data;
                    return None;
                case 0x70:
                    return Variable(ram, 0x74, arg);
                case 0x71: case 0x72: case 0x73:
                    return Variable(nvm, (byte)(cmd + 6), arg);
                case 0x27:
                    if (arg[0] == 0x11)
                    {
                        byte[] seed = new byte[4];
                        random.NextBytes(seed);
                        return seed;
                    }
                    if (arg[0] != 0x12) throw new Refused(0x31);
                    if (!data.SequenceEqual(password)) throw new Refused(0x35);
                    return None;
                case 0x2E:
                    ecuList[arg[1]] = data;
                    return None;
                case 0x22:
                    byte[] entry;
                    if (arg.Length < 2 || !ecuList.TryGetValue(arg[1], out entry)) throw new Refused(0x31);
                    return entry;
                case 0x11:
                    ram.Clear();
                    state = forward = 0;
                    return null;
            }
            byte[] value;
            if (identity.TryGetValue(cmd, out value)) return value;
            throw new Refused(0x11);
        }

        static byte[] ReadOrSet(ref byte value, byte[] arg)
        {
            if (arg[0] == 0) return new[] { value };
            if (arg[0] != 1 || arg.Length < 2) throw new Refused(0x31);
            value = arg[1];
            return None;
        }

        static byte[] Variable(Dictionary<string, byte[]> store, byte setCommand, byte[] arg)
        {
            byte[] value;
            if (!store.TryGetValue(setCommand.ToString("X2") + Hex(arg), out value)) throw new Refused(0x31);
            return value;
        }

        // Transmitted: 01, interface, IDE, CID(4), DLC, data(DLC). Heard: 01, interface, time(4), 00, IDE, CID(4), DLC, data(8).
        byte[] Heard(byte[] p)
        {
            List<byte> frame = new List<byte> { 0x01, p[1] };
            frame.AddRange(BigEndian((uint)(Environment.TickCount - started)));
            frame.Add(0x00);
            frame.Add(p[2]);
            frame.AddRange(p.Skip(3).Take(5));
            frame.AddRange(p.Skip(8).Concat(new byte[8]).Take(8));
            return frame.ToArray();
        }

        // Request: 02, interface, ResponceAs(4), ListenTo(4), IDE, len(2), data. Answer: 02, interface, IDE, CID(4), len(2), data.
        List<byte[]> Diagnose(byte[] p)
        {
            List<byte[]> answers = new List<byte[]>();
            uint requestId = (uint)(p[2] << 24 | p[3] << 16 | p[4] << 8 | p[5]);
            uint answerId = (uint)(p[6] << 24 | p[7] << 16 | p[8] << 8 | p[9]);
            if (p[1] != 1 || requestId != 0x7E0 || answerId != 0x7E8) return answers;
            foreach (byte[] data in Ecu(p.Skip(13).Take(p[11] << 8 | p[12]).ToArray()))
                answers.Add(new byte[] { 0x02, p[1], p[10] }.Concat(BigEndian(answerId))
                    .Concat(new[] { (byte)(data.Length >> 8), (byte)data.Length }).Concat(data).ToArray());
            return answers;
        }

        static IEnumerable<byte[]> Ecu(byte[] request)
        {
            string hex = Hex(request);
            if (hex == "1003") yield return new byte[] { 0x50, 0x03, 0x00, 0x32, 0x01, 0xF4 };
            else if (hex == "22F190")
            {
                yield return new byte[] { 0x7F, 0x22, 0x78 };
                yield return new byte[] { 0x62, 0xF1, 0x90 }.Concat(Encoding.ASCII.GetBytes(Vin)).ToArray();
            }
            else if (hex == "3E00") yield return new byte[] { 0x7E, 0x00 };
            else if (request[0] == 0x22) yield return new byte[] { 0x7F, 0x22, 0x31 };
            else yield return new byte[] { 0x7F, request[0], 0x11 };
        }

        static byte[] BigEndian(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        static byte[] Bytes(string hex)
        {
            if (hex.Length % 2 != 0) throw new FormatException(hex);
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        static byte[] ReadExactly(Stream line, int count)
        {
            byte[] bytes = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = line.Read(bytes, read, count - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
            return bytes;
        }
    }
}
