/*
 * Wraps Coredll file calls so that a port, such as the one Bluetooth opens by name, can be written
 * and read as a file. The public CreateFile passes null security attributes and a null template
 * handle. WriteString and WriteBytes give WriteFile a reference to the first array element, so
 * empty input skips the call and reports success with zero bytes written. ReadString reads at most
 * 100 bytes and passes only the bytes that arrived to WinUser.PostKeyboardEvents.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace velrara.bluetooth
{
	public class ComApi
	{
		[DllImport("Coredll.dll")]
		private extern static IntPtr CreateFile(string FileName, DesiredAccesses DesiredAccess, ShareModes ShareMode, IntPtr SecurityAttributes, CreationDispostion CreationDispostion, FlagsAttributes FlagsAndAttributes, IntPtr hTemplateFile);
		[DllImport("Coredll.dll")]
		private extern static bool WriteFile(IntPtr hFile, ref byte firstbyte, int NumberOfBytesToWrite, out int NumberOfBytesWritten, IntPtr Overlapped);
		[DllImport("Coredll.dll")]
		private extern static bool ReadFile(IntPtr hFile, ref byte firstbyte, int NumberOfBytesToRead, out int NumberOfBytesRead, IntPtr Overlapped);
		[DllImport("Coredll.dll")]
		public static extern bool CloseHandle(IntPtr hFile);
		
		
		public static IntPtr CreateFile(string FileName, DesiredAccesses DesiredAccess, ShareModes ShareMode, CreationDispostion CreationDispostion, FlagsAttributes FlagsAndAttributes)
		{
			return CreateFile(FileName,DesiredAccess,ShareMode,IntPtr.Zero,CreationDispostion,FlagsAndAttributes,IntPtr.Zero);
		}

		public static bool WriteString(IntPtr hFile, string Message, out int NumberOfBytesWritten)
		{
			// Each character becomes one ASCII byte, and characters outside ASCII are replaced, so
			// "AB" gives 4 Unicode bytes and then 2 bytes to write.
			byte[] buffer  = System.Text.Encoding.Convert (System.Text.Encoding.Unicode, System.Text.Encoding.ASCII, System.Text.Encoding.Unicode.GetBytes (Message));
			if (buffer.Length > 0) 
			{
				return WriteFile(hFile,ref buffer[0],buffer.Length,out NumberOfBytesWritten,IntPtr.Zero);
			}
			else
			{	
				NumberOfBytesWritten = 0;
				return true;
			}
		}

		public static bool WriteBytes(IntPtr hFile, byte [] buf, out int NumberOfBytesWritten)
		{
			if (buf.Length > 0)
			{
				return WriteFile(hFile, ref buf[0], buf.Length,out NumberOfBytesWritten, IntPtr.Zero);
			}
			else
			{
				NumberOfBytesWritten = 0;
				return true;
			}
		}

		public static bool ReadString(IntPtr hFile, bool IsASCII)
		{
			byte[] buffer  = new byte[100];
			bool ret;
			int NumberOfBytesRead;
			ret = ReadFile (hFile, ref buffer[0], 100 , out NumberOfBytesRead, IntPtr.Zero);
			// A failed read, or one that returns no bytes, gives false and posts nothing.
			if (ret && NumberOfBytesRead > 0) 
			{
				WinUser.PostKeyboardEvents (buffer, NumberOfBytesRead, IsASCII);
				return true;
			}
			return false;
		}

		public static IntPtr WndHnd;
	}
}
