/*
 * Shows or hides the wait cursor through coredll: true loads the system wait cursor and sets it,
 * while false sets handle zero, which removes the cursor.
 */
using System.Runtime.InteropServices;

namespace velrara.bluetooth
{
	public class Cursor
	{
		const int IDC_WAIT = 0x7F02;
		[DllImport("coredll.dll")]
		private static extern int LoadCursor(int zeroValue, int cursorID);
		[DllImport("coredll.dll")]
		private static extern int SetCursor(int cursorHandle);
		[DllImport("coredll.dll")]
		public static extern bool SetCursorPos(int x,int y); 

		public static void ShowWaitCursor(bool ShowCursor)
		{
			int cursorHandle = 0;
			if (ShowCursor) 
			{
				cursorHandle = LoadCursor(0, IDC_WAIT);
			}
			SetCursor(cursorHandle);
		}
	}
}
