using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace velrara.bluetooth
{
	/// <summary>
	/// Thin wrappers over the Coredll registry calls, where discovery stores the devices it finds.
	/// </summary>
	public class Registry
	{
		public enum HKey : uint
		{
			LOCAL_MACHINE = 0x80000002
		}

		const int REG_SZ = 1;
		const int MAX_KEY_LENGTH = 256;

		[DllImport("coredll.dll")]
		private static extern int RegCreateKeyEx(IntPtr hKey, string lpSubKey, int Reserved, string lpClass, int dwOptions, int samDesired, IntPtr lpSecurityAttributes, out IntPtr phkResult, out int lpdwDisposition);
		[DllImport("coredll.dll")]
		private static extern int RegSetValueEx(IntPtr hKey, string lpValueName, int Reserved, int dwType, byte[] lpData, int cbData);
		[DllImport("coredll.dll")]
		private static extern int RegCloseKey(IntPtr hKey);
		[DllImport("coredll.dll")]
		private static extern int RegEnumKeyEx(IntPtr hKey, int dwIndex, StringBuilder lpName, ref int lpcName, IntPtr lpReserved, IntPtr lpClass, IntPtr lpcClass, IntPtr lpftLastWriteTime);
		[DllImport("coredll.dll")]
		private static extern int RegDeleteKey(IntPtr hKey, string lpSubKey);

		/// <summary>
		/// The predefined handle of a root key, sign-extended as Win32 defines it.
		/// </summary>
		public static IntPtr GetRootKey(HKey key)
		{
			return new IntPtr((int)key);
		}

		/// <summary>
		/// Opens the sub-key, creating it when missing; IntPtr.Zero when that fails.
		/// </summary>
		public static IntPtr CreateKey(IntPtr parent, string subKey)
		{
			IntPtr key;
			int disposition;
			if (RegCreateKeyEx(parent, subKey, 0, null, 0, 0, IntPtr.Zero, out key, out disposition) != 0)
			{
				return IntPtr.Zero;
			}
			return key;
		}

		/// <summary>
		/// Stores the value as REG_SZ: UTF-16 with its terminating null.
		/// </summary>
		public static void SetValue(IntPtr key, string name, string value)
		{
			byte[] data = Encoding.Unicode.GetBytes(value + "\0");
			RegSetValueEx(key, name, 0, REG_SZ, data, data.Length);
		}

		public static void CloseKey(IntPtr key)
		{
			RegCloseKey(key);
		}

		public static ArrayList GetSubKeyNames(IntPtr key)
		{
			ArrayList names = new ArrayList();
			StringBuilder name = new StringBuilder(MAX_KEY_LENGTH);
			int length = MAX_KEY_LENGTH;
			while (RegEnumKeyEx(key, names.Count, name, ref length, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == 0)
			{
				names.Add(name.ToString());
				length = MAX_KEY_LENGTH;
			}
			return names;
		}

		public static void DeleteKey(IntPtr key, string subKey)
		{
			RegDeleteKey(key, subKey);
		}
	}
}
