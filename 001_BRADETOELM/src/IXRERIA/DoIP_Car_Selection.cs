/*
 * Form that lists vehicles in a three-column view with connect and close buttons. It holds a
 * BRADETO_DoIP reference and flags for connecting and closing, and raises ConnectionChange.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;


namespace IXRERIA
{
	public class DoIP_Car_Selection : Form
	{
		public delegate void ConnectionChanged();

		private BRADETO_DoIP doip;

		private bool isConnecting;

		private bool isClosing;

		private IContainer components;

		private ListView carsListView;

		private Button connectButton;

		private ColumnHeader columnHeader1;

		private ColumnHeader columnHeader2;

		private ColumnHeader columnHeader3;

		private Button closeButton;

		public event ConnectionChanged ConnectionChange;
	}
}
