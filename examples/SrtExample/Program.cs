// Example: drives the SRT CAN interface through CanIntDevice, as a program of the library would.
// Arguments: USB PORT, or Bluetooth PORT for the ELM327 adapter. The README runs it against the
// stand-in device.
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using CYNEMEX;
using Microsoft.Win32;

namespace SrtExample
{
    class Program
    {
        static int Main(string[] args)
        {
            // Both arguments are required; fewer than two throws IndexOutOfRangeException. Only
            // exactly "USB" takes the first branch, and any other type takes the second.
            string type = args[0], port = args[1];
            if (type == "USB")
            {
                // The port reaches nothing here but the registry, since ConnectDevice below gets
                // only the type, so these values are written before connecting.
                Registry.CurrentUser.CreateSubKey(@"Software\" + Application.CompanyName).SetValue("LastCOM", port);
            }
            else
            {
                // The non-USB settings sit one level deeper, under CompanyName\ProductName, with
                // baud rate and both timeouts stored as strings, 38400 and 2000.
                RegistryKey settings = Registry.CurrentUser.CreateSubKey(@"Software\" + Application.CompanyName + @"\" + Application.ProductName);
                settings.SetValue("portName", port);
                settings.SetValue("baudRate", "38400");
                settings.SetValue("ReadTimeout", "2000");
                settings.SetValue("WriteTimeout", "2000");
            }

            CanIntDevice device = new CanIntDevice();
            // A failed connection exits with code 1 before any other call on the device; reaching
            // the end returns 0.
            if (!device.ConnectDevice(type))
            {
                Console.WriteLine("No device on " + port);
                return 1;
            }
            Console.WriteLine("Name:     " + device.DeviceName);
            Console.WriteLine("Software: " + device.DeviceSW);
            Console.WriteLine("Serial:   " + device.DeviceSerial);
            Console.WriteLine("Hardware: " + device.DeviceHW);

            // Writes 0000BEEF to RAM variable 01 and reads it back, printed as eight uppercase hex
            // digits.
            device.SetDeviceRamVar32("01", "0000BEEF");
            Console.WriteLine("RAM variable 01: " + device.GetDeviceRamVar32("01").ToString("X8"));

            // Sends 22 F1 90 from 0x7E0 and expects answers from 0x7E8; the first three answer
            // bytes are skipped, so a reply of 62 F1 90 plus 17 characters prints those 17.
            DiagMsg answer = device.DIAG_Request(1, 0x7E0, 0x7E8, 0, new List<byte> { 0x22, 0xF1, 0x90 });
            Console.WriteLine("VIN:      " + (answer == null ? "no answer (DIAG_Request goes over the USB line only)" : Encoding.ASCII.GetString(answer.Data.GetRange(3, answer.Data.Count - 3).ToArray())));
            device.DisconnectDevice();
            return 0;
        }
    }
}
