using System;
using velrara.bluetooth;

namespace velrara.bluetooth.example
{
	/// <summary>
	/// Drops the Bluetooth component in as a Windows CE program would: finds the devices in range,
	/// opens a virtual port to the first one and sends it the text given on the command line.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			Bluetooth bluetooth = new Bluetooth();
			bool found = false;
			ulong first = 0;
			bluetooth.DevicesCountFound += (sender, count) => Console.WriteLine(count + " device(s) in range");
			bluetooth.DeviceFound += (sender, index, name, address) =>
			{
				Console.WriteLine(new deviceEntry(address, name) + " " + address.ToString("x12"));
				if (!found)
				{
					first = address;
					found = true;
				}
				return true;
			};
			bluetooth.StartDiscovery(false);

			if (!found)
			{
				Console.WriteLine("No device was found.");
			}
			else if (!bluetooth.CreateVirtualPort("COM", 5, first, true))
			{
				Console.WriteLine("The port COM5: could not be opened.");
			}
			else
			{
				Console.WriteLine(bluetooth.WriteTextToSerialPort(string.Join(" ", args)) + " bytes written to COM5:");
				bluetooth.removeVirtualPort();
			}
			bluetooth.Dispose();
		}
	}
}
