/*
 * Runs the Bluetooth component against a device described by files in a fresh test folder: the
 * constructor writes a "devices" list of three addresses, only two of them named. Discovery tests
 * record the events raised, then read the names stored under the registry folder through
 * StoredName. Port tests create and remove COM5 and check the bytes and typed text that show up as
 * files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using velrara.bluetooth;
using Xunit;

namespace velrara.bluetooth.Tests
{
	/// <summary>
	/// Each test runs in a new folder that the stand-ins take as the device (CE_ROOT unset: the
	/// current folder). Tests in one class run one at a time, as Bluetooth's port handles are static.
	/// </summary>
	public class BluetoothTests : IDisposable
	{
		/// <summary>
		/// These are the first and third entries of "devices"; in hex without leading zeros they
		/// become the registry key names 12ab34cd56 and 1020304ff.
		/// </summary>
		const ulong Headset = 0x0012ab34cd56, Printer = 0x0001020304ff;
		const string Generic = @"Software\Microsoft\Bluetooth\Device\Generic";
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own root.
		/// </summary>
		readonly string root = Directory.CreateTempSubdirectory().FullName;
		readonly string previousFolder = Directory.GetCurrentDirectory();

		/// <summary>
		/// SetCursor returns the cursor that was current, which is how WaitCursorIsShownThenCleared
		/// learns what ShowWaitCursor set.
		/// </summary>
		[DllImport("coredll.dll")]
		static extern int SetCursor(int cursorHandle);

		public BluetoothTests()
		{
			Directory.SetCurrentDirectory(root);
			// The unnamed middle device is still counted ("count 3") but never reported or stored,
			// so Printer keeps index 2.
			File.WriteAllText("devices", "0012ab34cd56 Headset\n00a0c9f00f01\n0001020304ff Printer\n");
		}

		public void Dispose()
		{
			// The old folder is restored first, so root is no longer current when it is deleted.
			Directory.SetCurrentDirectory(previousFolder);
			Directory.Delete(root, true);
		}

		static string StoredName(string address)
		{
			// Backslashes become folders, one per address; the "name" file holds UTF-16 with a
			// terminating null, as Registry.SetValue writes it. Returns null when nothing was
			// stored.
			string file = Path.Combine("registry/HKEY_LOCAL_MACHINE", Generic.Replace('\\', '/'), address, "name");
			return File.Exists(file) ? Encoding.Unicode.GetString(File.ReadAllBytes(file)).TrimEnd('\0') : null;
		}

		static List<string> Record(Bluetooth bluetooth, bool goOn)
		{
			List<string> events = new List<string>();
			bluetooth.InquiryBegin += sender => events.Add("begin");
			bluetooth.DevicesCountFound += (sender, count) => events.Add("count " + count);
			bluetooth.DeviceFound += (sender, index, name, address) =>
			{
				events.Add("found " + index + " " + name + " " + address.ToString("x"));
				// goOn is the handler's answer; false asks discovery to stop after this device.
				return goOn;
			};
			bluetooth.InquiryEnd += sender => events.Add("end");
			return events;
		}

		[Fact]
		public void DeviceEntryIsLabelledByNameOrAddress()
		{
			Assert.Equal("Headset", new deviceEntry(Headset, "Headset").ToString());
			Assert.Equal("Unknown[000000001a2b]", new deviceEntry(0x1A2B, null).ToString());
		}

		[Fact]
		public void DiscoveryReportsAndStoresTheNamedDevices()
		{
			Bluetooth bluetooth = new Bluetooth();
			List<string> events = Record(bluetooth, true);
			bluetooth.StartDiscovery(false);
			bluetooth.Dispose();

			Assert.Equal(new[] { "begin", "count 3", "found 0 Headset 12ab34cd56", "found 2 Printer 1020304ff", "end" }, events);
			Assert.Equal("Headset", StoredName("12ab34cd56"));
			Assert.Equal("Printer", StoredName("1020304ff"));
			Assert.Null(StoredName("a0c9f00f01"));
		}

		[Fact]
		public void DiscoveryStopsWhenDeviceFoundReturnsFalse()
		{
			Bluetooth bluetooth = new Bluetooth();
			List<string> events = Record(bluetooth, false);
			bluetooth.StartDiscovery(false);
			bluetooth.Dispose();

			// InquiryEnd is still raised after the stop, and Printer is neither reported nor
			// stored.
			Assert.Equal(new[] { "begin", "count 3", "found 0 Headset 12ab34cd56", "end" }, events);
			Assert.Null(StoredName("1020304ff"));
		}

		[Fact]
		public void ThreadedDiscoveryRaisesItsEventsOnAnotherThread()
		{
			Bluetooth bluetooth = new Bluetooth();
			List<string> events = Record(bluetooth, true);
			List<int> threads = new List<int>();
			ManualResetEventSlim ended = new ManualResetEventSlim();
			bluetooth.DeviceFound += (sender, index, name, address) => { threads.Add(Environment.CurrentManagedThreadId); return true; };
			bluetooth.InquiryEnd += sender => ended.Set();
			// With true, StartDiscovery returns before the events, so the test waits up to ten
			// seconds for InquiryEnd before disposing.
			bluetooth.StartDiscovery(true);

			Assert.True(ended.Wait(10000));
			bluetooth.Dispose();
			Assert.Equal(new[] { "begin", "count 3", "found 0 Headset 12ab34cd56", "found 2 Printer 1020304ff", "end" }, events);
			Assert.Equal(2, threads.Count);
			Assert.DoesNotContain(Environment.CurrentManagedThreadId, threads);
		}

		[Fact]
		public void LookupWalksTheNamedDevices()
		{
			string name;
			ulong address;
			List<string> walked = new List<string>();
			DLBT.LookupDeviceBegin();
			// No discovery runs first; the walk returns 0 for each named device and leaves name
			// null once it ends.
			while (DLBT.LookupDeviceNext(out name, out address) == 0)
			{
				walked.Add(name + " " + address.ToString("x"));
			}
			Assert.Null(name);
			DLBT.LookupDeviceEnd();

			Assert.Equal(new[] { "Headset 12ab34cd56", "Printer 1020304ff" }, walked);
		}

		[Fact]
		public void OneVirtualPortAtATimeIsOpenedAndRemoved()
		{
			Bluetooth bluetooth = new Bluetooth();
			// 0x0bad is not in "devices", so the port is refused; a second port while COM5 is open
			// is refused too.
			Assert.False(bluetooth.CreateVirtualPort("COM", 5, 0x0bad, true));
			Assert.True(bluetooth.CreateVirtualPort("COM", 5, Headset, true));
			Assert.True(File.Exists("COM5:"));
			Assert.False(bluetooth.CreateVirtualPort("COM", 6, Printer, true));

			Assert.True(bluetooth.removeVirtualPort());
			Assert.False(File.Exists("COM5:"));
			Assert.False(bluetooth.removeVirtualPort());
			bluetooth.Dispose();
		}

		[Fact]
		public void WritesReachTheOpenPortOnly()
		{
			Bluetooth bluetooth = new Bluetooth();
			Assert.True(bluetooth.CreateVirtualPort("COM", 5, Printer, true));
			// Text goes out one byte per character, so "hello" counts 5 and lands ahead of the raw
			// bytes.
			Assert.Equal(5, bluetooth.WriteTextToSerialPort("hello"));
			Assert.Equal(3, bluetooth.WriteBytesToSerialPort(new byte[] { 1, 2, 3 }));
			Assert.Equal(new byte[] { (byte)'h', (byte)'e', (byte)'l', (byte)'l', (byte)'o', 1, 2, 3 }, File.ReadAllBytes("COM5:"));

			bluetooth.removeVirtualPort();
			// Once the port is removed, both writes return -1.
			Assert.Equal(-1, bluetooth.WriteTextToSerialPort("hello"));
			Assert.Equal(-1, bluetooth.WriteBytesToSerialPort(new byte[] { 1 }));
			bluetooth.Dispose();
		}

		[Fact]
		public void WhatThePortReceivesIsTyped()
		{
			Bluetooth bluetooth = new Bluetooth();
			Assert.True(bluetooth.CreateVirtualPort("COM", 5, Headset, true));
			IntPtr port = ComApi.CreateFile("COM5:", DesiredAccesses.GENERIC_READ | DesiredAccesses.GENERIC_WRITE, 0, CreationDispostion.OpenExisting, 0);
			// Appending to the COM5: file plays the part of incoming data; ReadString returns true
			// when it read something and posted it to "keyboard", false when nothing new arrived.
			File.AppendAllText("COM5:", "ok 1");

			Assert.True(ComApi.ReadString(port, true));
			Assert.False(ComApi.ReadString(port, true));
			// With IsASCII false, two bytes make one character, so the appended text is UTF-16.
			File.AppendAllText("COM5:", " é", Encoding.Unicode);
			Assert.True(ComApi.ReadString(port, false));
			Assert.Equal("ok 1 é", File.ReadAllText("keyboard"));
			ComApi.CloseHandle(port);
			bluetooth.removeVirtualPort();
			bluetooth.Dispose();
		}

		[Fact]
		public void RegistryListsAndDeletesTheStoredDevices()
		{
			Bluetooth bluetooth = new Bluetooth();
			bluetooth.StartDiscovery(false);
			bluetooth.Dispose();

			IntPtr key = Registry.CreateKey(Registry.GetRootKey(Registry.HKey.LOCAL_MACHINE), Generic);
			Assert.Equal(new ArrayList { "1020304ff", "12ab34cd56" }, Registry.GetSubKeyNames(key));
			Registry.DeleteKey(key, "12ab34cd56");
			Assert.Equal(new ArrayList { "1020304ff" }, Registry.GetSubKeyNames(key));
			Registry.CloseKey(key);
		}

		[Fact]
		public void WaitCursorIsShownThenCleared()
		{
			Cursor.ShowWaitCursor(true);
			// Getting 0x7F02 back shows it was the current cursor; after ShowWaitCursor(false) the
			// current cursor is 0.
			Assert.Equal(0x7F02, SetCursor(0x7F02));
			Cursor.ShowWaitCursor(false);
			Assert.Equal(0, SetCursor(0));
		}
	}
}
