using System;
using System.Runtime.InteropServices;
using System.Text;

namespace velrara.bluetooth
{
	/// <summary>
	/// Posts what is read from the virtual serial port as keyboard input to the window ComApi.WndHnd.
	/// </summary>
	public class WinUser
	{
		const uint KeyStateDownFlag = 0x0080;

		[DllImport("coredll.dll")]
		private static extern bool PostKeybdMessage(IntPtr hwnd, uint VKey, uint KeyStateFlags, uint cCharacters, uint[] pShiftStateBuffer, uint[] pCharacterBuffer);

		/// <summary>
		/// IsASCII takes one byte a character; otherwise two bytes make one UTF-16 character, the
		/// mirror of ComApi.WriteString.
		/// </summary>
		public static void PostKeyboardEvents(byte[] buffer, int count, bool IsASCII)
		{
			string text = IsASCII ? Encoding.ASCII.GetString(buffer, 0, count) : Encoding.Unicode.GetString(buffer, 0, count - count % 2);
			uint[] characters = new uint[text.Length];
			uint[] shiftStates = new uint[text.Length];
			for (int i = 0; i < text.Length; i++)
			{
				characters[i] = text[i];
				shiftStates[i] = KeyStateDownFlag;
			}
			PostKeybdMessage(ComApi.WndHnd, 0, KeyStateDownFlag, (uint)text.Length, shiftStates, characters);
		}
	}
}
