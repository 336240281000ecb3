using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CYNEMEX;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs against the stand-in device that stubs/with-device.sh starts; the port it names is written
// to the registry as LastCOM, as an earlier run of the program would have left it.
public class UsbDeviceTests : IDisposable
{
    readonly CanIntDevice device = new CanIntDevice();
    readonly List<string> warnings = new List<string>();

    public UsbDeviceTests()
    {
        // LastCOM must be written before ConnectDevice("USB"), which connects to the port
        // remembered there; SRT_USB_PORT supplies it.
        Registry.CurrentUser.CreateSubKey(@"Software\" + Application.CompanyName).SetValue("LastCOM", Environment.GetEnvironmentVariable("SRT_USB_PORT"));
        // Subscribed before connecting, so warnings raised while connecting are also collected.
        device.StmWarning += warnings.Add;
        Assert.True(device.ConnectDevice("USB"));
    }

    public void Dispose()
    {
        // Some tests have already disconnected, so a second DisconnectDevice must be tolerated.
        device.DisconnectDevice();
    }

    [Fact]
    public void ConnectsToRememberedPortAndDisconnects()
    {
        Assert.Equal("USB", device.ConnectionType);
        Assert.Equal("SRT STM32F103", device.DeviceName);
        device.DisconnectDevice();
        Assert.Equal("?", device.DeviceName);
    }

    [Fact]
    public void UnknownConnectionTypeIsRefused()
    {
        // A fresh device that is never connected, so the refusal is not masked by the shared
        // connection.
        CanIntDevice other = new CanIntDevice();
        List<string> said = new List<string>();
        other.StmWarning += said.Add;
        Assert.False(other.ConnectDevice("Serial"));
        Assert.Contains("Choose connection type", said);
    }

    [Fact]
    public void ReadsIdentity()
    {
        Assert.Equal("2.1.0", device.DeviceSW);
        Assert.Equal("202612100042", device.DeviceSerial);
        Assert.Equal("030100", device.DeviceHW);
        Assert.Equal("F1A001", device.DeviceF1A0);
        Assert.Equal("F1A102", device.DeviceF1A1);
        Assert.Equal("F1A203", device.DeviceF1A2);
        Assert.Equal("F1A404", device.DeviceF1A4);
    }

    [Fact]
    public void SetsStateAndStatusBits()
    {
        device.DeviceEnabled = true;
        Assert.True(device.DeviceEnabled);
        device.DeviceEnabled = false;
        Assert.False(device.DeviceEnabled);

        device.DeviceStatusSetBit("03", "01");
        Assert.Equal(0x08, device.DeviceStatus & 0x08);
        device.DeviceStatusSetBit("03", "00");
        Assert.Equal(0, device.DeviceStatus & 0x08);
    }

    [Fact]
    public void ResetClearsRamVariablesAndKeepsNvmOnes()
    {
        device.SetDeviceRamVar32("09", "00000009");
        device.SetDeviceVar32("9", "00000099");
        device.DeviceEnabled = true;
        // Reset drops the link, so the device has to be reconnected before anything is read back.
        device.DeviceReset();
        Assert.Equal("?", device.DeviceName);

        Assert.True(device.ConnectDevice("USB"));
        // RAM variables read -1 after reset, NVM ones keep their value, and the enabled flag
        // returns to false.
        Assert.Equal(-1, device.GetDeviceRamVar32("09"));
        Assert.Equal(0x99, device.GetDeviceVar32("9"));
        Assert.False(device.DeviceEnabled);
    }

    [Fact]
    public void VariablesReadBackWhatWasSet()
    {
        device.SetDeviceRamVar32("01", "12345678");
        device.SetDeviceVar32("1", "ABCDEF");
        device.SetDeviceVar16("001", "BEEF");
        // An 8-bit variable keeps only the low byte: 0x17F reads back as 0x7F.
        device.SetDeviceVar8("01", "17F");
        Assert.Equal(0x12345678, device.GetDeviceRamVar32("01"));
        Assert.Equal(0xABCDEF, device.GetDeviceVar32("1"));
        Assert.Equal(0xBEEF, device.GetDeviceVar16("001"));
        Assert.Equal(0x7F, device.GetDeviceVar8("01"));

        // These RAM setters are answered only with warnings carrying the index: "B50002" for
        // 16-bit index 02, "B60003" for 8-bit index 03.
        device.SetDeviceRamVar16("02", "1234");
        device.SetDeviceRamVar8("03", "56");
        Assert.Contains("B50002", warnings);
        Assert.Contains("B60003", warnings);
    }

    [Fact]
    public void VariableNeverSetReadsMinusOne()
    {
        Assert.Equal(-1, device.GetDeviceVar8("EE"));
    }

    [Fact]
    public void SeedAndUnlock()
    {
        Assert.Matches("^[0-9A-F]{8}$", device.GetSeed());
        byte[] password = SRT.HexStringToByte(Environment.GetEnvironmentVariable("SRT_DEVICE_PASSWORD"));
        Assert.True(device.DeviceUnlock(password));
        // Flipping one byte makes the password wrong, so the unlock must fail.
        password[0] ^= 0xFF;
        Assert.False(device.DeviceUnlock(password));
    }

    [Fact]
    public void ForwardedCanFrameArrivesWhileTheNextRequestWaits()
    {
        List<CanMsg> heard = new List<CanMsg>();
        device.StmCanMsg += heard.Add;
        // Forwarding is on only around the transmit; unused data bytes arrive as 0.
        device.DeviceCAN2USB = true;
        device.CAN_Transmit(1, 0x18DAF110, 1, new List<byte> { 0x02, 0x10, 0x03 });
        device.DeviceCAN2USB = false;

        CanMsg msg = Assert.Single(heard);
        Assert.Equal(0x18DAF110u, msg.CID);
        Assert.Equal(3, msg.DLC);
        Assert.Equal(new byte[] { 0x02, 0x10, 0x03, 0 }, new[] { msg.Byte0, msg.Byte1, msg.Byte2, msg.Byte3 });
        Assert.False(device.DeviceCAN2USB);
    }

    [Fact]
    public void DiagnosticRequestReadsVinThroughPendingAnswer()
    {
        // The "...7F2278" pending reply is raised as a warning before the final answer; 3 header
        // bytes plus 17 data bytes.
        DiagMsg answer = device.DIAG_Request(1, 0x7E0, 0x7E8, 0, new List<byte> { 0x22, 0xF1, 0x90 });
        Assert.Equal(0x7E8u, answer.CID);
        Assert.Equal(new byte[] { 0x62, 0xF1, 0x90 }, answer.Data.Take(3));
        Assert.Equal(17, answer.Length - 3);
        Assert.Contains(warnings, w => w.EndsWith("7F2278"));
    }

    [Fact]
    public void DiagnosticRequestToSilentIdIsNull()
    {
        // An ID that never answers yields null rather than an exception.
        Assert.Null(device.DIAG_Request(1, 0x7E1, 0x7E9, 0, new List<byte> { 0x22, 0xF1, 0x90 }));
    }

    [Fact]
    public void EcuListEntryOpensSessionAndReadsVin()
    {
        DiagSession stored = new DiagSession(device, 1)
        {
            TargetId = 0x7E0,
            SourceId = 0x7E8,
            IDE = 0,
            Payload = new List<byte> { 0x22, 0xF1, 0x90 },
            ExtraData = new List<byte> { 0x11, 0x01 }
        };
        Assert.True(stored.SendRequest());

        // A new session on slot 1 reads back the entry stored above; slot 5 is never written, so
        // its ReadResponse fails.
        DiagSession session = new DiagSession(device, 1);
        Assert.True(session.ReadResponse());
        Assert.Equal(0x7E0u, session.TargetId);
        Assert.Equal(0x7E8u, session.SourceId);
        Assert.Equal(0, session.IDE);
        Assert.Equal(new byte[] { 0x22, 0xF1, 0x90 }, session.Payload);
        Assert.Equal(new byte[] { 0x11, 0x01 }, session.ExtraData);
        Assert.True(session.HasCompleteResponse());

        Assert.True(session.RequestDiagnostics());
        Assert.Equal(17, session.ResponseData.Count);
    }

    [Fact]
    public void ReadResponseWithoutEntryIsFalse()
    {
        Assert.False(new DiagSession(device, 5).ReadResponse());
    }
}
