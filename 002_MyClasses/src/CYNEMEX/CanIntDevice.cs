/*
 * Drives a CAN interface adapter either over a USB serial port with a length-prefixed binary
 * protocol, or over Bluetooth through an ELM327 object and a Connector. ConnectDevice must run
 * first: it stores the connection type that every Request overload switches on and, for USB, opens
 * and identifies the port. The typed properties and variable getters and setters all build hex or
 * byte requests and go through Request, which for USB ends in USBRequest. USBRequest and
 * DIAG_Request hold the port_COM monitor and clear STM_AsyncRX while they wait, so the
 * DataReceived handler cannot consume their replies. Unsolicited CAN (0x01) and diagnostic (0x02)
 * frames are handed to the StmCanMsg and StmDiagMsg events, while status text, errors and hex
 * dumps go to StmWarning.
 */
using IXRERIA;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CYNEMEX
{
    public class CanIntDevice
    {
        /// <summary>
        /// USB link to the adapter, used by every USB request, CAN_Transmit and DIAG_Request; its
        /// object is also the lock that keeps the async reader and synchronous requests apart.
        /// </summary>
        SerialPort port_COM = new SerialPort();
        /// <summary>
        /// Serial port for the Bluetooth path; ConfigPort configures it from the registry and hands
        /// it to a new ELM327.
        /// </summary>
        SerialPort port_Diag = new SerialPort();
        /// <summary>
        /// Null until ConfigPort finds a port name for the Bluetooth path; each successful
        /// ConfigPort call replaces it with a fresh instance.
        /// </summary>
        public ELM327 ELM;
        /// <summary>
        /// Created only when ConnectDevice opens a closed ELM; every Bluetooth Request is passed
        /// through it.
        /// </summary>
        Connector conn;

        /// <summary>
        /// Port tried first by ConnectDevice; filled from the "LastCOM" registry value when empty,
        /// and overwritten when a port scan finds a device.
        /// </summary>
        string COM_port_name = "";
        /// <summary>
        /// Backing field for StmWarning; receives error text, progress messages, ELM327 output and
        /// a hex dump of every frame that ReadRX_COM reads.
        /// </summary>
        CanIntDevice.STM_Message STM_DataReceivedEvent;//Делегат событий
        /// <summary>
        /// Set at the start of ConnectDevice; Request compares it with "USB" and "Bluetooth" and
        /// returns null for any other value.
        /// </summary>
        String ConType;
        public string ConnectionType { get { return ConType; } }


        public delegate void STM_CANMsg(CanMsg msg);
        CanIntDevice.STM_CANMsg STM_CanMsgEvent;//Делегат событий

        public delegate void STM_DiagMsg(DiagMsg msg);
        CanIntDevice.STM_DiagMsg STM_DIAG;//Делегат событий

        public delegate void STM_Message(string pr);

        /// <summary>
        /// Each accessor reads the current delegate, builds the combined or reduced list, and swaps
        /// it in with CompareExchange only if no other thread changed the field in between;
        /// otherwise it retries with the newer value, so concurrent subscribers are never lost.
        /// </summary>
        public event CanIntDevice.STM_Message StmWarning
        {
            add
            {
                CanIntDevice.STM_Message handler = this.STM_DataReceivedEvent;
                CanIntDevice.STM_Message previous;
                do
                {
                    previous = handler;
                    handler = Interlocked.CompareExchange<STM_Message>(ref this.STM_DataReceivedEvent, previous + value, previous);
                }
                while (handler != previous);
            }
            remove
            {
                CanIntDevice.STM_Message handler = this.STM_DataReceivedEvent;
                CanIntDevice.STM_Message previous;
                do
                {
                    previous = handler;
                    handler = Interlocked.CompareExchange<STM_Message>(ref this.STM_DataReceivedEvent, previous - value, previous);
                }
                while (handler != previous);
            }
        }

        /// <summary>
        /// Raised by AWaitForRX for each 0x01 frame long enough to hold a CAN message, from the
        /// DataReceived thread or from inside a synchronous request.
        /// </summary>
        public event CanIntDevice.STM_CANMsg StmCanMsg
        {
            add
            {
                CanIntDevice.STM_CANMsg handler = this.STM_CanMsgEvent;
                CanIntDevice.STM_CANMsg previous;
                do
                {
                    previous = handler;
                    handler = Interlocked.CompareExchange<STM_CANMsg>(ref this.STM_CanMsgEvent, previous + value, previous);
                }
                while (handler != previous);
            }
            remove
            {
                CanIntDevice.STM_CANMsg handler = this.STM_CanMsgEvent;
                CanIntDevice.STM_CANMsg previous;
                do
                {
                    previous = handler;
                    handler = Interlocked.CompareExchange<STM_CANMsg>(ref this.STM_CanMsgEvent, previous - value, previous);
                }
                while (handler != previous);
            }
        }

        /// <summary>
        /// Raised by AWaitForDiag for 0x02 frames that arrive while USBRequest is waiting for its
        /// own reply.
        /// </summary>
        public event CanIntDevice.STM_DiagMsg StmDiagMsg
        {
            add
            {
                CanIntDevice.STM_DiagMsg handler = this.STM_DIAG;
                CanIntDevice.STM_DiagMsg previous;
                do
                {
                    previous = handler;
                    handler = Interlocked.CompareExchange<STM_DiagMsg>(ref this.STM_DIAG, previous + value, previous);
                }
                while (handler != previous);
            }
            remove
            {
                CanIntDevice.STM_DiagMsg handler = this.STM_DIAG;
                CanIntDevice.STM_DiagMsg previous;
                do
                {
                    previous = handler;
                    handler = Interlocked.CompareExchange<STM_DiagMsg>(ref this.STM_DIAG, previous - value, previous);
                }
                while (handler != previous);
            }
        }

        /// <summary>
        /// TryConnectDevice relies on this to recognise the adapter; any failure, including a null
        /// reply, yields "?".
        /// </summary>
        public string DeviceName
        {
            get
            {
                try
                {
                    // Arguments.NULL goes through Request(string, string); a text shorter than
                    // five characters is sent as the argument with no data part.
                    return Encoding.UTF8.GetString(Request(Commands.DeviceName, Arguments.NULL).ToArray());
                }
                catch (Exception ex)
                {
                    return "?";
                }
            }
        }

        public string DeviceSW
        {
            get
            {
                try
                {
                    return Encoding.UTF8.GetString(this.Request(Commands.DeviceSoftVersion, Arguments.NULL).ToArray());
                }
                catch (Exception ex)
                {
                    return "?";
                }
            }
        }

        public bool DeviceEnabled
        {
            get
            {
                try
                {
                    // The first reply byte decides the result: any nonzero value is true; a null
                    // or empty reply throws, is reported on StmWarning, and gives false.
                    return Convert.ToBoolean(this.Request(Commands.DeviceState, Arguments.GET)[0]);
                }
                catch (Exception ex)
                {
                    STM_DataReceivedEvent?.Invoke(ex.ToString());
                    return false;
                }
            }
            set
            {
                try
                {
                    // The reply is not checked, so a rejected write looks the same as a successful
                    // one to the caller.
                    if (value == true) this.Request(Commands.DeviceState, Arguments.SET_TrueON);
                    else this.Request(Commands.DeviceState, Arguments.SET_FalseOFF);
                }
                catch (Exception ex)
                {
                    STM_DataReceivedEvent?.Invoke(ex.ToString());
                }
            }
        }

        /// <summary>
        /// The reply bytes are shown as hex text rather than decoded as characters, as for the F1Ax
        /// and hardware properties below.
        /// </summary>
        public string DeviceSerial
        {
            get
            {
                try
                {
                    return SRT.CharToHexStr(this.Request(Commands.Serial_Number, Arguments.NULL).ToArray());
                }
                catch (Exception ex)
                {
                    return "?";
                }
            }
        }

        public string DeviceF1A0
        {
            get
            {
                try
                {
                    return SRT.CharToHexStr(this.Request(Commands.ECU_F1A0, Arguments.NULL).ToArray());
                }
                catch (Exception ex)
                {
                    // Unlike the other getters, these return the full exception text after
                    // "Error:" instead of "?".
                    return "Error:" + ex.ToString();
                }
            }
        }

        public string DeviceF1A1
        {
            get
            {
                try
                {
                    return SRT.CharToHexStr(this.Request(Commands.ECU_F1A1, Arguments.NULL).ToArray());
                }
                catch (Exception ex)
                {
                    return "Error:" + ex.ToString();
                }
            }
        }

        public string DeviceF1A2
        {
            get
            {
                try
                {
                    return SRT.CharToHexStr(this.Request(Commands.ECU_F1A2, Arguments.NULL).ToArray());
                }
                catch (Exception ex)
                {
                    return "Error:" + ex.ToString();
                }
            }
        }

        public string DeviceF1A4
        {
            get
            {
                try
                {
                    return SRT.CharToHexStr(this.Request(Commands.ECU_F1A4, Arguments.NULL).ToArray());
                }
                catch (Exception ex)
                {
                    return "Error:" + ex.ToString();
                }
            }
        }

        public string DeviceHW
        {
            get
            {
                try
                {
                    return SRT.CharToHexStr(this.Request(Commands.ECU_System_Data, Arguments.NULL).ToArray());
                }
                catch (Exception ex)
                {
                    return "?";
                }
            }
        }

        /// <summary>
        /// Sends the byte-form request with a one-byte argument and PW as data; unlock counts as
        /// successful only when a reply came back and nothing remained after USBRequest stripped
        /// the command and argument echo.
        /// </summary>
        public bool DeviceUnlock(byte[] PW)
        {
            List<byte> byteList = this.Request((byte)DataTables.GetInt(159), new byte[] { (byte)DataTables.GetInt(62) }, PW);
            if (byteList == null)
                return false;
            if (byteList.Count == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Returns null when no reply was received; an empty reply gives whatever CharToHexStr
        /// makes of an empty array.
        /// </summary>
        public string GetSeed()
        {
            List<byte> byteList = this.Request(Commands.SeedKey, Arguments.GetSeed);
            if (byteList == null)
                return null;
            return SRT.CharToHexStr(byteList.ToArray());
        }

        public byte DeviceStatus
        {
            get
            {
                try
                {
                    return this.Request(Commands.Device_Status, Arguments.NULL)[0];
                }
                catch (Exception ex)
                {
                    // On any failure the result is a fixed table value, which the caller cannot
                    // tell apart from a real status byte equal to it.
                    return (byte)DataTables.GetInt(178);
                }
            }
        }

        public int GetDeviceRamVar32(string _number)
        {
            try
            {
                // The prefixed number forms the argument text; Request(string, string) splits it
                // after four characters if it is longer, sending the rest as data.
                List<byte> byteList = this.Request(Commands.RAM_VAR_32, "00" + _number);
                // Bytes are combined big-endian: a reply of 00 01 02 03 gives 0x00010203 = 66051;
                // a first byte of 0x80 or above produces a negative int.
                return (byteList[0] << 24) + (byteList[1] << 16) + (byteList[2] << 8) + byteList[3];
            }
            catch (Exception ex)
            {
                // A null reply or one shorter than four bytes throws and lands here, returning the
                // table fallback value.
                return DataTables.GetInt(179);
            }
        }

        public int GetDeviceVar32(string _number)
        {
            try
            {
                List<byte> byteList = this.Request(Commands.NVM_VAR_32, "000" + _number);
                return (byteList[0] << 24) + (byteList[1] << 16) + (byteList[2] << 8) + byteList[3];
            }
            catch (Exception ex)
            {
                return DataTables.GetInt(179);
            }
        }

        public int GetDeviceVar16(string _number)
        {
            try
            {
                List<byte> byteList = this.Request(Commands.NVM_VAR_16, "0" + _number);
                // Two bytes big-endian, so 0x12 0x34 gives 4660.
                return (byteList[0] << 8) + byteList[1];
            }
            catch (Exception ex)
            {
                return DataTables.GetInt(179);
            }
        }

        public int GetDeviceVar8(string _number)
        {
            try
            {
                // Only the first reply byte is used, giving 0 to 255.
                return this.Request(Commands.NVM_VAR_8, "00" + _number)[0];
            }
            catch (Exception ex)
            {
                return DataTables.GetInt(179);
            }
        }

        public void SetDeviceRamVar32(string _number, string _val)
        {
            try
            {
                // Left-pads with zeros and keeps the last eight characters; the body runs at most
                // once. "ABC" becomes "00000ABC", while "123456789" becomes "23456789", so high
                // digits beyond eight are dropped.
                for (_val = "00000000" + _val; _val.Length > 8; _val = _val.Substring(_val.Length - 8, 8)) ;
                // Request(string, string) sends the first four characters of the combined text as
                // the argument and the padded value as data; a null reply makes ToArray throw,
                // which is reported below.
                this.Request(Commands.SET_RAM_VAR_32, "00" + _number + _val).ToArray();
            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke(ex.ToString());
            }
        }

        public void SetDeviceRamVar16(string _number, string _val)
        {
            try
            {
                // Same padding rule for four hex digits: "7" becomes "0007".
                for (_val = "0000" + _val; _val.Length > 4; _val = _val.Substring(_val.Length - 4, 4)) ;
                this.Request(Commands.SET_RAM_VAR_16, "00" + _number + _val).ToArray();
            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke(ex.ToString());
            }
        }

        public void SetDeviceRamVar8(string _number, string _val)
        {
            try
            {
                // Same padding rule for two hex digits: "A" becomes "0A".
                for (_val = "00" + _val; _val.Length > 2; _val = _val.Substring(_val.Length - 2, 2)) ;
                this.Request(Commands.SET_RAM_VAR_8, "00" + _number + _val).ToArray();
            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke(ex.ToString());
            }
        }

        public void SetDeviceVar32(string _number, string _val)
        {
            try
            {
                for (_val = "00000000" + _val; _val.Length > 8; _val = _val.Substring(_val.Length - 8, 8)) ;
                this.Request(Commands.SET_NVM_VAR_32, "000" + _number + _val).ToArray();
            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke(ex.ToString());
            }
        }

        public void SetDeviceVar16(string _number, string _val)
        {
            try
            {
                for (_val = "0000" + _val; _val.Length > 4; _val = _val.Substring(_val.Length - 4, 4)) ;
                this.Request(Commands.SET_NVM_VAR_16, "0" + _number + _val).ToArray();
            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke(ex.ToString());
            }
        }

        public void SetDeviceVar8(string _number, string _val)
        {
            try
            {
                for (_val = "00" + _val; _val.Length > 2; _val = _val.Substring(_val.Length - 2, 2)) ;
                this.Request(Commands.SET_NVM_VAR_8, "00" + _number + _val).ToArray();
            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke(ex.ToString());
            }
        }

        public void DeviceStatusSetBit(string status_byte, string val)
        {
            try
            {
                // The concatenated text is split by Request(string, string): the first four
                // characters become the argument and any rest becomes data.
                STM_DataReceivedEvent?.Invoke("SetStatus" + status_byte + val);
                this.Request(Commands.Set_Dev_Stat, status_byte + val);
            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke(ex.ToString());
            }
        }

        /// <summary>
        /// True while the adapter forwards CAN traffic on its own; the DataReceived handler reads
        /// the port only then. USBRequest and DIAG_Request clear it for their duration and restore
        /// it in finally.
        /// </summary>
        private bool STM_AsyncRX = false;
        public bool DeviceCAN2USB
        {
            get
            {
                try
                {
                    // Refreshes the cached flag from the device: any nonzero first reply byte
                    // counts as forwarding on. This assignment happens after Request has already
                    // restored its saved copy of the flag.
                    byte b = this.Request(Commands.CAN_Forward, Arguments.GetStatus)[0];
                    if (b > 0)
                    {
                        this.STM_AsyncRX = true;
                        return true;
                    }
                    this.STM_AsyncRX = false;
                    return false;
                }
                catch (Exception ex)
                {
                    // On failure the cached flag keeps its previous value.
                    return false;
                }
            }
            set
            {
                try
                {
                    // Compares with the cached flag only, so the device is not asked again if the
                    // cache already matches; reading the getter first brings the cache in line
                    // with the device.
                    if (this.STM_AsyncRX == value) return;
                    List<byte> answer;
                    if (value)
                        answer = this.Request(Commands.CAN_Forward, Arguments.SET_MODE_Mute);
                    else
                        answer = this.Request(Commands.CAN_Forward, Arguments.SET_MODE_Bypass);
                    // The cache follows the request only when some reply, even an empty one, came
                    // back.
                    if (answer != null) this.STM_AsyncRX = value;
                }
                catch (Exception ex)
                {
                    STM_DataReceivedEvent?.Invoke(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread and reads one frame per event. The flag and
        /// buffer are checked under the same lock that synchronous requests hold, and the frame is
        /// dispatched after releasing it so subscribers do not block the port.
        /// </summary>
        private void port_COM_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            List<byte> rx;
            lock (port_COM)
            {
                if (!STM_AsyncRX) return;
                if (port_COM.BytesToRead == 0) return;
                rx = ReadRX_COM(); //читаем из приемника
            }
            AWaitForRX(rx); //и проверяем
        }

        /// <summary>
        /// Sets 8 data bits, no parity, one stop bit, with baud rate and timeouts from the table.
        /// The handler is removed before it is added so repeated configuration of the same port
        /// object attaches it only once.
        /// </summary>
        private void ConfigPort_COM(string PortName)
        {
            try
            {
                port_COM.DataBits = 8;
                port_COM.BaudRate = DataTables.GetInt(180);
                port_COM.StopBits = StopBits.One;
                port_COM.ReadTimeout = DataTables.GetInt(97);
                port_COM.Parity = Parity.None;
                port_COM.WriteTimeout = DataTables.GetInt(97);
                port_COM.NewLine = "\r\n";
                port_COM.PortName = PortName;
                port_COM.DataReceived -= port_COM_DataReceived;
                port_COM.DataReceived += port_COM_DataReceived;
            }
            catch (TimeoutException)
            {
                STM_DataReceivedEvent?.Invoke(StringDecoder.Decrypt("", 58618));
            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke(ex.ToString());
            }
        }

        /// <summary>
        /// Активная конфигурация порта из настроек
        /// </summary>
        private bool ConfigPort()
        {
            // Reads portName, baudRate, ReadTimeout and WriteTimeout as strings from the HKCU key
            // named after the application's company and product. A missing key leaves regKey null,
            // so the first access throws and the method reports it and returns false.
            try
            {
                //читаем настройки
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"Software\" + Application.CompanyName + @"\" + Application.ProductName, true);
                // The port is closed first because SerialPort does not allow changing the port
                // name while open.
                if (port_Diag.IsOpen)
                    port_Diag.Close();
                if (!String.IsNullOrEmpty((string)regKey.GetValue("portName")))
                {
                    port_Diag.PortName = (string)regKey.GetValue("portName");
                    port_Diag.BaudRate = Convert.ToInt32((string)regKey.GetValue("baudRate"));
                    port_Diag.ReadTimeout = Convert.ToInt32((string)regKey.GetValue("ReadTimeout"));
                    port_Diag.WriteTimeout = Convert.ToInt32((string)regKey.GetValue("WriteTimeout"));
                }

                // Checks the name the port now holds, which can be one left from an earlier call
                // when the registry has none.
                if (!String.IsNullOrEmpty(port_Diag.PortName))
                {
                    // Every successful call creates a new ELM327 and routes its four message
                    // events through ELM_Message.
                    ELM = new ELM327(port_Diag);
                    ELM.ElmError += new ELM327.ELM_Message(ELM_Message);
                    ELM.ElmWarning += new ELM327.ELM_Message(ELM_Message);
                    ELM.ElmDataReceived += new ELM327.ELM_Message(ELM_Message);
                    ELM.ElmDataSended += new ELM327.ELM_Message(ELM_Message);
                    return true;
                }
                else
                {

                    if (STM_DataReceivedEvent != null)
                        STM_DataReceivedEvent("No connected devices");
                    return false;
                }
            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke(ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Forwards any ELM327 message to StmWarning with an "ELM327:" prefix.
        /// </summary>
        private void ELM_Message(string pr)
        {
            if (STM_DataReceivedEvent != null)
                STM_DataReceivedEvent("ELM327:" + pr);
        }

        /// <summary>
        /// Only the USB port is closed; the Bluetooth objects are left as they are.
        /// </summary>
        public void DisconnectDevice()
        {
            try
            {
                if (port_COM.IsOpen)
                    port_COM.Close();

            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke("Disconnect error: " + ex.Message);
            }
        }

        /// <summary>
        /// The USB path tries, in order: reopening an already open port, the remembered port, then
        /// every port name the system reports. The first port that identifies as a known device is
        /// stored under "LastCOM". The Bluetooth path configures the ELM327 and asks the Connector
        /// to connect.
        /// </summary>
        public bool ConnectDevice(String Connection_type)
        {
            this.ConType = Connection_type;
            if (this.ConType == "USB")
            {
                // An open port is closed and reopened and reported as connected without
                // identifying the device again; if that fails, the normal probing below runs.
                if (port_COM.IsOpen)
                {
                    try
                    {
                        port_COM.Close();
                        port_COM.Open();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        STM_DataReceivedEvent?.Invoke(ex.Message);
                    }
                }

                RegistryKey registryKey;
                if (String.IsNullOrEmpty(COM_port_name))
                {
                    registryKey = Registry.CurrentUser.OpenSubKey(@"Software\" + Application.CompanyName, true);
                    try
                    {
                        // A missing registry key makes registryKey null; the exception is
                        // swallowed and the port name falls back to an empty string, which
                        // TryConnectDevice rejects.
                        COM_port_name = ((string)registryKey.GetValue("LastCOM"));
                    }
                    catch { COM_port_name = ""; }
                }

                // TryConnectDevice returns true only after a recognised name, with the port left
                // open.
                if (TryConnectDevice(COM_port_name))
                    return port_COM.IsOpen;      //Если смогли подключиться то выходим с true

                String[] portnames = SerialPort.GetPortNames();
                // A failed probe closes the port, so the next name is tried from a closed port;
                // the loop stops at the first success.
                for (int i = 0; i < portnames.Length; i++)
                {
                    if (!String.IsNullOrEmpty(portnames[i]))
                    {
                        STM_DataReceivedEvent?.Invoke(portnames[i]);
                        if (TryConnectDevice(portnames[i]))
                        {
                            COM_port_name = portnames[i];
                            // CreateSubKey opens the key if it exists and creates it otherwise.
                            // The remembered port is written only when found by scanning, not when
                            // the stored one worked.
                            Registry.CurrentUser.CreateSubKey(@"Software\" + Application.CompanyName).SetValue("LastCOM", COM_port_name);
                            break;
                        }
                    }
                    else
                    {
                        if (STM_DataReceivedEvent != null)
                            STM_DataReceivedEvent("Устройство не подключено");
                    }
                }
                if (port_COM.IsOpen == false)
                {
                    if (STM_DataReceivedEvent != null)
                        STM_DataReceivedEvent("Connection broken...");
                }
                return port_COM.IsOpen;
            }
            else if (ConnectionType == "Bluetooth")
            {
                // ConfigPort must succeed first, because it creates the ELM object used below.
                if (ConfigPort() == false) return false;
                //инициализация библиотеки
                if (!ELM.IsOpen)
                {
                    // The Connector is created and loads settings.xml from a relative path, so the
                    // file is looked up in the process's current directory.
                    ELM.Open();
                    conn = new Connector(ELM);
                    conn.LoadSettings(@"settings.xml");
                }
                ELM.VoltageChecking = false;
                if (conn.Connect("STM", "1,2"))
                    return true;
                else
                    if (STM_DataReceivedEvent != null)
                    STM_DataReceivedEvent("Connection broken...");
                return false;
            }
            else
            {
                if (STM_DataReceivedEvent != null)
                    STM_DataReceivedEvent("Choose connection type");
            }
            return false;
        }

        /// <summary>
        /// Configures and opens the port, then asks for the device name through Request; this works
        /// only because ConnectDevice has already set ConType to "USB". The checks run in order and
        /// the first substring found wins; each recognised name switches the port to the table
        /// timeouts that later requests use.
        /// </summary>
        private bool TryConnectDevice(string pn)
        {
            //если пройдет все то режим установлен
            if (String.IsNullOrEmpty(pn))
                return false;
            STM_DataReceivedEvent?.Invoke(pn);
            //настраиваем порт
            try
            {
                ConfigPort_COM(pn);
                port_COM.Open(); //открываем подключение
            }
            catch (Exception ex)
            {
                // On an open failure the port is closed and disposed before false is returned.
                STM_DataReceivedEvent?.Invoke("Failed to start interface " + ex.Message);
                port_COM.Close();
                port_COM.Dispose();
                return false;
            }

            try
            {
                //попытка получить информацию о устройстве,
                //если неизвестная информация, то устройство не наше
                string name = DeviceName;
                // Identification runs with the timeouts set by ConfigPort_COM; if DeviceName fails
                // it returns "?" rather than throwing.
                if (name.Contains("SRT STM328"))
                {
                    STM_DataReceivedEvent?.Invoke("Устройство STM328 обнаружено");
                    port_COM.ReadTimeout = DataTables.GetInt(181);
                    port_COM.WriteTimeout = DataTables.GetInt(182);
                    return true;
                }
                else if (name.Contains("SRT STM32F103"))
                {
                    STM_DataReceivedEvent?.Invoke("Устройство STM32F103 обнаружено");
                    port_COM.ReadTimeout = DataTables.GetInt(181);
                    port_COM.WriteTimeout = DataTables.GetInt(182);
                    return true;
                }
                else if (name.Contains("SRT ENG"))
                {
                    STM_DataReceivedEvent?.Invoke("Устройство SRT ENG обнаружено");
                    port_COM.ReadTimeout = DataTables.GetInt(181);
                    port_COM.WriteTimeout = DataTables.GetInt(182);
                    return true;
                }
                else if (name.Contains("SRT ABS"))
                {
                    STM_DataReceivedEvent?.Invoke("Устройство SRT ABS обнаружено");
                    port_COM.ReadTimeout = DataTables.GetInt(181);
                    port_COM.WriteTimeout = DataTables.GetInt(182);
                    return true;
                }
                else if (name.Contains("SRT TCM"))
                {
                    STM_DataReceivedEvent?.Invoke("Устройство SRT TCM обнаружено");
                    port_COM.ReadTimeout = DataTables.GetInt(181);
                    port_COM.WriteTimeout = DataTables.GetInt(182);
                    return true;
                }
                else if (name.Contains("BM"))
                {
                    STM_DataReceivedEvent?.Invoke("Устройство SRT TCM обнаружено");
                    port_COM.ReadTimeout = DataTables.GetInt(181);
                    port_COM.WriteTimeout = DataTables.GetInt(182);
                    return true;
                }
                else if (name.Contains("ESP"))
                {
                    STM_DataReceivedEvent?.Invoke("Устройство SRT ESP обнаружено");
                    port_COM.ReadTimeout = DataTables.GetInt(181);
                    port_COM.WriteTimeout = DataTables.GetInt(182);
                    return true;
                }
                else if (name.Contains("CLOCK"))
                {
                    STM_DataReceivedEvent?.Invoke("Устройство CLOCK обнаружено");
                    port_COM.ReadTimeout = DataTables.GetInt(181);
                    port_COM.WriteTimeout = DataTables.GetInt(182);
                    return true;
                }
                else if (name.Contains("TEST"))
                {
                    STM_DataReceivedEvent?.Invoke("Устройство TEST обнаружено");
                    port_COM.ReadTimeout = DataTables.GetInt(181);
                    port_COM.WriteTimeout = DataTables.GetInt(182);
                    return true;
                }
                else if (name.Contains(StringDecoder.Decrypt("", 63404)))
                {
                    STM_DataReceivedEvent?.Invoke(StringDecoder.Decrypt("", 58708));
                    port_COM.ReadTimeout = DataTables.GetInt(181);
                    port_COM.WriteTimeout = DataTables.GetInt(182);
                    return true;
                }
                else if (name.Contains(StringDecoder.Decrypt("", 62416)))
                {
                    STM_DataReceivedEvent?.Invoke(StringDecoder.Decrypt("", 59718));
                    port_COM.ReadTimeout = DataTables.GetInt(181);
                    port_COM.WriteTimeout = DataTables.GetInt(182);
                    return true;
                }
                else
                {
                    // An unrecognised reply closes the port so ConnectDevice can move on to the
                    // next port name.
                    STM_DataReceivedEvent?.Invoke("Неизвестное устройство: " + name);
                    port_COM.Close();
                    return false;
                }
            }
            catch (TimeoutException ex)
            {
                STM_DataReceivedEvent?.Invoke(pn + " Не удалось построить связь с устройством...");
                return false;
            }
            catch
            {
                port_COM.Close();
                return false;
            }

        }


        /// <summary>
        /// Parses a received payload by its first byte. For 0x01 that byte is removed and, if the
        /// rest is long enough, the list itself is passed to CanMsg; the loop then goes on with
        /// whatever the list still holds, reading its first byte as the next type code. A short
        /// buffer or an unknown type is dumped to StmWarning and ends parsing.
        /// </summary>
        private void AWaitForRX(List<byte> rx_buff)
        {
            if (rx_buff == null) return;
            while (rx_buff.Count > 0)
            {
                byte code = rx_buff[0];
                switch(code)
                {
                    case 0x01:
                        rx_buff.RemoveAt(0);
                        if (rx_buff.Count >= DataTables.GetInt(67))
                        {
                            if (STM_CanMsgEvent != null) STM_CanMsgEvent(new CanMsg(rx_buff));
                        }
                        else
                        {
                            if (STM_DataReceivedEvent != null) STM_DataReceivedEvent("Data error buff:" + SRT.CharToHexStr(rx_buff.ToArray()));
                            return;
                        }
                        break;
                    default:
                        if (STM_DataReceivedEvent != null) STM_DataReceivedEvent(rx_buff.Count + ", Uncknow: " + SRT.CharToHexStr(rx_buff.ToArray()));
                        return;
                }
            }            
        }

        /// <summary>
        /// Same scheme for 0x02 diagnostic frames, which need at least nine bytes after the type
        /// byte. There is no null check; the one caller in this class passes only non-null lists.
        /// </summary>
        private void AWaitForDiag(List<byte> rx_buff)
        {
            while (rx_buff.Count > 0)
            {
                byte code = rx_buff[0];
                switch(code)
                {
                    case 0x02:
                        rx_buff.RemoveAt(0);
                        if (rx_buff.Count >= 9)
                        {
                            if (STM_DIAG != null) STM_DIAG(new DiagMsg(rx_buff));
                        }
                        else
                        {
                            if (STM_DataReceivedEvent != null) STM_DataReceivedEvent("Data error buff:" + SRT.CharToHexStr(rx_buff.ToArray()));
                            return;
                        }
                        break;
                    default:
                        if (STM_DataReceivedEvent != null) STM_DataReceivedEvent(rx_buff.Count + ", Uncknow: " + SRT.CharToHexStr(rx_buff.ToArray()));
                        return;
                }
            }
        }

        /// <summary>
        /// Reads one frame: a two-byte big-endian length followed by that many payload bytes. For
        /// example 0x00 0x0C means 12 bytes follow. Read may return fewer bytes than asked, so the
        /// loop keeps reading until the buffer is full. A length of 0 gives an empty list; a
        /// timeout or other error is reported and gives null.
        /// </summary>
        private List<byte> ReadRX_COM() //чтение входящего сообщения
        {
            try
            {
                int high = port_COM.ReadByte();
                //длина данных
                int length = (high << 8) + port_COM.ReadByte();

                byte[] rx = new byte[length];
                for (int got = 0; got < length; got += port_COM.Read(rx, got, length - got)) ;

                if (STM_DataReceivedEvent != null)
                    STM_DataReceivedEvent(SRT.CharToHexStr(rx));
                return rx.ToList();
            }
            catch (TimeoutException ex)
            {
                STM_DataReceivedEvent?.Invoke("Timeout");
            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Same as the version above, but with a temporary read timeout of t milliseconds, restored
        /// in finally even after a timeout.
        /// </summary>
        private List<byte> ReadRX_COM(int t) //чтение входящего сообщения
        {
            int readTimeout = port_COM.ReadTimeout;
            port_COM.ReadTimeout = t;
            try
            {
                int high = port_COM.ReadByte();
                //длина данных
                int length = (high << 8) + port_COM.ReadByte();

                byte[] rx = new byte[length];
                for (int got = 0; got < length; got += port_COM.Read(rx, got, length - got)) ;

                if (STM_DataReceivedEvent != null)
                    STM_DataReceivedEvent(SRT.CharToHexStr(rx));
                return rx.ToList();
            }
            catch (TimeoutException ex)
            {
                STM_DataReceivedEvent?.Invoke("Timeout");
            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke(ex.Message);
            }
            finally
            { port_COM.ReadTimeout = readTimeout; }
            return null;
        }

        /// <summary>
        /// Splits a hex text into argument and data: under five characters it is all argument;
        /// otherwise the first four characters (two bytes) are the argument and the rest is data.
        /// "00120000ABCD" gives argument "0012" and data "0000ABCD".
        /// </summary>
        public List<byte> Request(string comand, string full)
        {
            if (full.Length < 5) return Request(comand, full, null);
            return Request(comand, full.Substring(0, 4), full.Substring(4));
        }

        /// <summary>
        /// For USB the hex texts are turned into bytes, and only the first byte of comand is sent.
        /// For Bluetooth the texts go to the Connector unchanged and its hex reply is turned into a
        /// list. Any other connection type gives null.
        /// </summary>
        public List<byte> Request(string comand, string arg, string data)
        {
            if (ConType == "USB")
            {
                if (data != null) return USBRequest(SRT.HexStringToByte(comand)[0], SRT.HexStringToByte(arg), SRT.HexStringToByte(data));
                else              return USBRequest(SRT.HexStringToByte(comand)[0], SRT.HexStringToByte(arg), new byte[0]);
            }
            else if (ConType == "Bluetooth")
            {
                return SRT.HexStringToByteList(conn.Request(comand, arg, data));
            }
            return null;
        }


        /// <summary>
        /// Byte form of the same routing: USB sends a null data as an empty array, and Bluetooth
        /// turns every part into hex text for the Connector.
        /// </summary>
        public List<byte> Request(byte comand, byte[] arg, byte[] data)
        {
            if (ConType == "USB")
            {
                if (data != null) return USBRequest(comand, arg, data);
                else return USBRequest(comand, arg, new byte[0]);
            }
            else
            {
                if(ConType == "Bluetooth")
                {
                    return SRT.HexStringToByteList(conn.Request(SRT.CharToHexStr(comand), SRT.CharToHexStr(arg), SRT.CharToHexStr(data)));
                }
            }

            return null;
        }


        /// <summary>
        /// Writes one CAN frame in the adapter's format. The layout is a two-byte length of data +
        /// 8, type 0x01, interface, IDE, a four-byte big-endian ID, the data length, then the data.
        /// With 3 data bytes the length field is 00 0B and 13 bytes are written. No lock is taken
        /// and exceptions from Write reach the caller.
        /// </summary>
        public void CAN_Transmit(byte _interface, uint _CID, byte IDE, List<byte> request)
        {
            int length = request.Count;
            // More than eight data bytes are reported on StmWarning and nothing is sent.
            if (length > 8)
            {
                if (STM_DataReceivedEvent != null)
                    STM_DataReceivedEvent("Frame size less than three bytes");
                return;
            }
            byte[] buffer = new byte[length + 10];
            // BitConverter returns host byte order; picking indices [1],[0] and [3]..[0] sends
            // big-endian on a little-endian host.
            byte[] bytes1 = BitConverter.GetBytes(length + 8);
            byte num = Convert.ToByte(length);
            byte[] bytes2 = BitConverter.GetBytes(_CID);
            buffer[0] = bytes1[1];
            buffer[1] = bytes1[0];
            buffer[2] = 1;
            buffer[3] = _interface;
            buffer[4] = IDE;
            buffer[5] = bytes2[3];
            buffer[6] = bytes2[2];
            buffer[7] = bytes2[1];
            buffer[8] = bytes2[0];
            buffer[9] = num;
            request.CopyTo(0, buffer, 10, length);
            port_COM.Write(buffer, 0, length + 10);
        }

        /// <summary>
        /// Sends a diagnostic request and waits for its reply while holding the port lock with
        /// async reading off. The frame is the two-byte length of data + 13, type 0x02, interface,
        /// ResponceAs and ListenTo as big-endian 32-bit values, IDE, a two-byte data length and the
        /// data. With 8 data bytes the length field is 21 and 23 bytes are written.
        /// </summary>
        public DiagMsg DIAG_Request(byte _interface, uint ResponceAs, uint ListenTo, byte IDE, List<byte> request)
        {
            if (!port_COM.IsOpen) return null;

            List<byte> b = new List<byte>();
            // The lock is taken before try, so finally always releases it and restores the async
            // flag.
            Monitor.Enter(port_COM);
            bool asyncRX = STM_AsyncRX; STM_AsyncRX = false;
            try
            {

                int length = request.Count;
                // Requests longer than the table limit are refused with null before anything is
                // written.
                if (length > DataTables.GetInt(183)) return null;

                byte[] buffer = new byte[length + 15];
                byte[] bytes1 = BitConverter.GetBytes(length + 13);       //длина посылаемой посылки + длина заголовка и echo
                byte[] bytes2 = BitConverter.GetBytes(length);            //длина данных
                byte[] bytes3 = BitConverter.GetBytes(ResponceAs); //Проверка ответа
                byte[] bytes4 = BitConverter.GetBytes(ListenTo);   //Слушать следующий ответ

                buffer[0] = bytes1[1];//заголовок
                buffer[1] = bytes1[0];
                buffer[2] = 0x02;//айди посылки

                buffer[3] = _interface;//интерфейс

                buffer[4] = bytes3[3];//Проверка ответа
                buffer[5] = bytes3[2];
                buffer[6] = bytes3[1];
                buffer[7] = bytes3[0];

                buffer[8] = bytes4[3];//Слушать следующий ответ
                buffer[9] = bytes4[2];
                buffer[10] = bytes4[1];
                buffer[11] = bytes4[0];

                buffer[12] = IDE; //xDE

                buffer[13] = bytes2[1]; //длина сообщения
                buffer[14] = bytes2[0]; //длина сообщения

                request.CopyTo(0, buffer, 15, length);//добавляем данные

                port_COM.Write(buffer, 0, length + 15); //передаем команду

                while (true) //опрашиваем входящие
                {
                    // Each read uses a separate table timeout; a timeout makes ReadRX_COM return
                    // null, which ends the request with null.
                    b = ReadRX_COM(DataTables.GetInt(184));  //читаем из приемника и проверяем
                    if (b == null) //если ошибка
                        return null;
                    if (b.Count == 0) //если ошибка
                        return null;

                    // CAN frames that arrive meanwhile are sent to StmCanMsg and the wait
                    // continues.
                    if (b[0] == 0x01) //если пришла посылка, то
                    {
                        AWaitForRX(b); //обрабатываем как обычную посылку и продолжаем ожидание DiagMsg
                        continue;
                    }
                    if (b[0] != 0x02) //если пришло чтото другое, то выходим с ошибкой
                    {
                        STM_DataReceivedEvent?.Invoke("DIAG responce error: " + SRT.CharToHexStr(b.ToArray()));
                        return null;
                    }

                    // After the type byte is removed, bytes 8 to 10 are compared with two table
                    // values and the first data byte sent. Any mismatch ends the loop and that
                    // frame becomes the result. When all three match, a follow-up CAN frame is
                    // sent and the loop reads again. A reply shorter than 11 bytes, or an empty
                    // request (buffer[15] does not exist), throws and gives null through the
                    // catch.
                    b.RemoveAt(0);//иначе удаляем заголовок

                    //Если приняли эхо, разрешаем принимать дальше
                    if ((b[8] != DataTables.GetInt(92)) || (b[9] != buffer[15]) || (b[10] != DataTables.GetInt(109)))
                        break;
                    // The follow-up goes out on the same interface and IDE, with an ID and two
                    // payload bytes from the table after a leading 0x02, padded with zeros to
                    // eight bytes.
                    CAN_Transmit(_interface, (uint)DataTables.GetInt(185), IDE, new List<byte>() { 0x02, (byte)DataTables.GetInt(186), (byte)DataTables.GetInt(187), 0x00, 0x00, 0x00, 0x00, 0x00 });
                }
                return new DiagMsg(b); //если все нормально то сообщение получено
            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke("Error: " + ex.Message);
                return null;
            }
            finally
            {
                STM_AsyncRX = asyncRX;
                Monitor.Exit(port_COM);
            }
        }

        /// <summary>
        /// The reply is ignored; USBRequest closes the port itself when the command matches its
        /// restart value.
        /// </summary>
        public void DeviceReset()
        {
            Request(Commands.RebootSTM, Arguments.NULL);
        }

        /// <summary>
        /// Sends command, argument and data as one frame and returns the reply with its command and
        /// argument echo removed. The frame is a two-byte big-endian count n = 1 + arg + data, then
        /// the bytes. A command with two argument bytes and no data gives n = 3 and writes 00 03
        /// cmd a0 a1.
        /// </summary>
        public List<byte> USBRequest(byte comand, byte[] arg, byte[] data)
        {
            if (!port_COM.IsOpen) return null;
            List<byte> b = new List<byte>();

            Monitor.Enter(port_COM);
            bool asyncRX = STM_AsyncRX; STM_AsyncRX = false;
            try
            {
                byte c = 2;
                int n = 1 + arg.Length + data.Length;
                // An oversized request is not sent; a three-byte list built from table values and
                // the command is returned instead.
                if (n > DataTables.GetInt(183)) // check packtet length
                {
                    return new List<byte> { (byte)DataTables.GetInt(92), comand, 16 };
                }
                byte[] bytest = new byte[n + 2];
                byte[] bytes = BitConverter.GetBytes(n);
                bytest[1] = bytes[0];
                bytest[0] = bytes[1];
                bytest[c++] = comand;
                for (int i = 0; i < arg.Length; i++)
                {
                    bytest[c] = arg[i]; c++;
                }
                for (int i = 0; i < data.Length; i++)
                {
                    bytest[c] = data[i]; c++;
                }
                port_COM.Write(bytest, 0, n + 2);

                // For the restart command the port is closed right after the write and an empty
                // list is returned without reading a reply.
                if (comand == DataTables.GetInt(60))
                {
                    if (STM_DataReceivedEvent != null)
                        STM_DataReceivedEvent("STM restart");
                    port_COM.Close();
                    return new List<byte> ();
                }

                while (true) //опрашиваем входящие
                {
                    // Frames of type 0x01 and 0x02 go to the CAN and diagnostic events and the
                    // wait continues; the first frame of any other type is taken as the reply. A
                    // null read returns null, and an empty frame throws on b[0] and returns null
                    // through the catch.
                    b = ReadRX_COM();  //читаем из приемника и проверяем
                    if (b == null) //если ошибка
                        return null;

                    if (b[0] == 0x01) //если пришла посылка, то
                    {
                        AWaitForRX(b); //обрабатываем как обычную посылку и продолжаем ожидание ответа
                        continue;
                    }
                    if (b[0] != 0x02)
                        break;
                    AWaitForDiag(b); //обрабатываем диагностическую посылку и продолжаем ожидание ответа
                    continue;
                }

                // The reply's first byte must equal the command plus a table offset, so a sum
                // above 255 can never match. Only the first two argument bytes are compared, and
                // an empty arg throws here and gives null.
                if (b[0] != (comand + DataTables.GetInt(4)))
                    return null;
                if (b[1] != arg[0])
                    return null;
                if ((arg.Length > 1) && (b[2] != arg[1]))
                    return null;
                // Strips the command byte and as many bytes as the argument had: a reply cmd' a0
                // a1 d0 d1 for a two-byte argument returns [d0, d1].
                b.RemoveAt(0);
                for (int i = 0; i < arg.Length; i++)
                    b.RemoveAt(0);
                return b;
            }
            catch (Exception ex)
            {
                STM_DataReceivedEvent?.Invoke("Error: " + ex.Message);
                return null;
            }
            finally
            {
                STM_AsyncRX = asyncRX;
                Monitor.Exit(port_COM);
            }
        }
    }
}
