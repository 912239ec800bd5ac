// Stand-in for Windows Mobile's managed Bluetooth library (Microsoft.WindowsMobile.SharedSource.Bluetooth),
// which only a Windows Mobile device has: a radio that keeps the mode it is set to and is paired with no device.
namespace Microsoft.WindowsMobile.SharedSource.Bluetooth
{
	public enum BluetoothRadioMode
	{
		Off,
		Connectable,
		Discoverable
	}

	public class BluetoothDeviceCollection : System.Collections.CollectionBase
	{
	}

	public class BluetoothRadio
	{
		public BluetoothRadioMode BluetoothRadioMode { get; set; }

		public BluetoothDeviceCollection PairedDevices
		{
			get
			{
				return new BluetoothDeviceCollection();
			}
		}
	}
}
