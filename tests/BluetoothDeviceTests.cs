using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CYNEMEX;
using Microsoft.Win32;
using Xunit;

// Runs against the stand-in ELM327 adapter that stubs/with-device.sh starts; its port is written
// where the adapter settings keep it.
public class BluetoothDeviceTests
{
    static readonly string SettingsKey = @"Software\" + Application.CompanyName + @"\" + Application.ProductName;
    readonly CanIntDevice device = new CanIntDevice();
    readonly List<string> warnings = new List<string>();

    public BluetoothDeviceTests()
    {
        device.StmWarning += warnings.Add;
    }

    void Connect()
    {
        RegistryKey settings = Registry.CurrentUser.CreateSubKey(SettingsKey);
        settings.SetValue("portName", Environment.GetEnvironmentVariable("SRT_BT_PORT"));
        settings.SetValue("baudRate", "38400");
        settings.SetValue("ReadTimeout", "2000");
        settings.SetValue("WriteTimeout", "2000");
        Assert.True(device.ConnectDevice("Bluetooth"));
    }

    [Fact]
    public void ConnectsThroughAdapter()
    {
        Connect();
        Assert.Equal("Bluetooth", device.ConnectionType);
        Assert.Equal("ELM327 v1.5", device.ELM.Version);
        Assert.Contains("ELM327:ATSP6", warnings);
        Assert.Contains("ELM327:ATSH001", warnings);
        Assert.Contains("ELM327:ATCRA002", warnings);
    }

    [Fact]
    public void WithoutSavedPortConnectFails()
    {
        Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
        Assert.False(device.ConnectDevice("Bluetooth"));
    }

    [Fact]
    public void RequestsAnswerAsOverUsb()
    {
        Connect();
        Assert.Equal("SRT STM32F103", device.DeviceName);
        device.SetDeviceRamVar32("05", "00C0FFEE");
        Assert.Equal(0xC0FFEE, device.GetDeviceRamVar32("05"));
        Assert.Matches("^[0-9A-F]{8}$", device.GetSeed());
    }

    [Fact]
    public void VariableNeverSetReadsMinusOne()
    {
        Connect();
        Assert.Equal(-1, device.GetDeviceVar16("0EE"));
    }
}
