/*
 * Window for choosing and tuning the diagnostic adapter, split into general and advanced tabs. Its
 * controls cover the COM port, baud rate, two delay boxes and six adapter radio buttons with a
 * J2534 device list. Further controls cover voltage, logging and monitoring switches, CAN flow
 * control, tool ID, CRA and CPB boxes, a protocol list and nine option boxes. The string and int
 * fields keep chosen values apart from the controls, and a J2534Device is held for the selected
 * device.
 */
using J2534DotNet;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;


namespace IXRERIA
{
	public class Settings_Adapter_Form : Form
	{
		private J2534Device j2534Device;

		private string comPortName;

		private int baudRateValue;

		private string interfaceTypeName;

		private string j2534DeviceName;

		private string j2534LibraryPath;

		private string doipSetting;

		private string toolIdSetting;

		private string craSetting;

		private string cpbSetting;

		private string canFcSetting;

		private IContainer components;

		private GroupBox comGroupBox;

		private Label comPortLabel;

		private Label baudRateLabel;

		private Label ecuTxDelayLabel;

		private Label txDelayLabel;

		private ComboBox comPortComboBox;

		private TextBox ecuTxDelayTextBox;

		private TextBox txDelayTextBox;

		private ComboBox baudRateComboBox;

		/// <summary>
		/// The four bottom buttons are public, so code outside the form can reach them and attach
		/// its own handlers.
		/// </summary>
		public Button ComDefault;

		public Button TestConnection;

		public Button SaveConnection;

		public Button CloseSettings;

		private GroupBox interfaceGroupBox;

		private RadioButton adapterRadioButton1;

		private RadioButton adapterRadioButton2;

		private RadioButton adapterRadioButton3;

		private RadioButton adapterRadioButton4;

		private RadioButton adapterRadioButton5;

		private ComboBox j2534DeviceComboBox;

		private Label j2534DeviceLabel;

		private GroupBox voltageGroupBox;

		private CheckBox voltageCheckBox;

		private GroupBox loggingGroupBox;

		private CheckBox loggingCheckBox;

		private RadioButton adapterRadioButton6;

		private CheckBox monitoringCheckBox;

		private TabControl settingsTabControl;

		private TabPage generalTabPage;

		private TabPage advancedTabPage;

		private Panel generalPanel;

		private ComboBox protocolComboBox;

		private GroupBox canFcGroupBox;

		private CheckBox canFcCheckBox;

		private GroupBox identifiersGroupBox;

		private TextBox toolIdTextBox;

		private Label toolIdLabel;

		private Label craLabel;

		private TextBox craTextBox;

		private Label cpbLabel;

		private TextBox cpbTextBox;

		private GroupBox optionsGroupBox;

		private CheckBox optionCheckBox1;

		private CheckBox optionCheckBox2;

		private CheckBox optionCheckBox3;

		private CheckBox optionCheckBox4;

		private CheckBox optionCheckBox5;

		private CheckBox optionCheckBox6;

		private CheckBox optionCheckBox7;

		private CheckBox optionCheckBox8;

		private CheckBox optionCheckBox9;

		private Panel advancedPanel;

		private Panel buttonsPanel;
	}
}
