using System;
using System.Runtime.InteropServices;

namespace velrara.bluetooth
{
	/// <summary>
	/// Direct imports from BtMiniSdk.dll. Failures come back as raw native codes or handles, never
	/// as exceptions.
	/// </summary>
	public class DLBT
	{        
                   
		/// <summary>
		/// Prepara la function LookupDeviceNext a chiamate successive per interrogare i dispositivi
		/// </summary>
		/// <returns>
        /// ERROR_INVALID_HANDLE <br/>
        /// ERROR_BAD_COMMAND <br/>
        /// ERROR_NO_MORE_ITEMS <br/>
        /// NO_ERROR <br/>
        /// </returns>
		[DllImport("BtMiniSdk.dll", EntryPoint = "DLBT_LookupDeviceBegin")]
		public static extern int LookupDeviceBegin();

		/// <summary>
		/// Termina l'interrogazione dei dispositivi
		/// </summary>
		/// <returns>
		/// ERROR_INVALID_HANDLE <br/>
		/// ERROR_BAD_COMMAND <br/>
		/// ERROR_NO_MORE_ITEMS <br/>
		/// NO_ERROR <br/>
		/// </returns>
		[DllImport("BtMiniSdk.dll", EntryPoint = "DLBT_LookupDeviceEnd")]
		public static extern int LookupDeviceEnd();

		/// <summary>
		/// Interroga a cascata i dispositivi scoperti
		/// </summary>
		/// <param name="DeviceName">il puntatore al nome dei dispositivi scoperti</param>
		/// <returns>
		/// ERROR_INVALID_HANDLE <br/>
		/// ERROR_BAD_COMMAND <br/>
		/// ERROR_NO_MORE_ITEMS <br/>
		/// NO_ERROR <br/>
		/// </returns>
		[DllImport("BtMiniSdk.dll", EntryPoint = "DLBT_LookupDeviceNext")]
		private static extern int dllLookupDeviceNext(out IntPtr DeviceName, out ulong btaddr);

		/// <summary>
		/// The native name pointer is copied into a managed string; a zero pointer gives a null
		/// DeviceName.
		/// </summary>
		public static int LookupDeviceNext(out string DeviceName, out ulong btaddr)
		{
			int ret;
			IntPtr ptr;
			// The native return code is passed back unchanged, and the name is marshalled even
			// when the call failed.
			ret = dllLookupDeviceNext(out ptr, out btaddr);
			DeviceName = Marshal.PtrToStringUni(ptr);
			return ret;
		}

		/// <summary>
		/// The address goes by reference because the native entry point takes a pointer to it.
		/// </summary>
		[DllImport("BtMiniSdk.dll", EntryPoint = "DLBT_RemoteNameQuery")]
		private static extern int dllRemoteNameQuery(out IntPtr DeviceName, ref ulong btaddr);

		/// <summary>
		/// Permette la creazione della porta seriale virtuale virtuale se il dispositivo associao 
		/// ad essa puo' comunicare con la stessa
		/// Un dispositivo e' considerato pronto a comunicare se:
		/// precedentemente si computo' un'inquiry sui dispositivi non noti 
        /// precedentemente si computo' un'inquiry su tutti i dispositivi
        /// il dispositivo e' stato pairato
        /// il dispositvo e' in white list
		/// </summary>
		/// <param name="Type">il nome di tale porta virtuale</param>
		/// <param name="Index">l'indice x della COMx</param>
		/// <param name="btaddr">indirizzo bluetooth del dispositivo remoto</param>
		/// <returns>
		/// handle generato per tale porta se OK <br/>
		/// BT_SDK_E_INVD_PARAM se parametri errati <br/>
		/// BT_SDK_E_RADIO_NOT_INITIALIZED se la radio non e' stata innizializzata <br/>
		/// BT_SDK_E_OUT_OF_RESOURCES se il sistema e' terminato <br/>
		/// BT_SDK_E_ACCESS_DENIED se non si hanno i permessi necessari <br/>
		/// BT_SDK_E_DEVICE_NOT_FOUND se il device non viene trovato <br/>
		/// </returns>
		[DllImport("BtMiniSdk.dll", EntryPoint = "DLBT_CreateVirtualPort")]
		public static extern IntPtr CreateVirtualPort(string Type, uint Index, ref ulong btaddr);

		/// <summary>
		/// Permette di eliminare una porta virtuale precedentemente creata con il metodo
		/// CreateVirtualPort.
		/// </summary>
		/// <param name="device">Handle alla porta ottenuta dalla create corrispondente</param>
		/// <returns>
		/// TRUE se la device e' stata rimossa <br/>
		/// FALSE se e' stato passato un handle non valido. <br/>
		/// </returns>
		[DllImport("BtMiniSdk.dll", EntryPoint = "DLBT_RemoveVirtualPort")]
		public static extern bool RemoveVirtualPort(IntPtr device);

		/// <summary>
		/// btaddr is a value parameter, so anything the native call writes through the ref never
		/// reaches the caller.
		/// </summary>
		public static int RemoteNameQuery(out string DeviceName, ulong btaddr)
		{
			int ret;
			IntPtr ptr;
			ret = dllRemoteNameQuery(out ptr, ref btaddr);
			DeviceName = Marshal.PtrToStringUni(ptr);
			return ret;
		}

		/// <summary>
		/// Permette di interrogare i dispositivi 
		/// </summary>
		/// <param name="length">Massima quantita di tempo da attendere prima di esaurire i risultati correnti</param>
		/// <param name="DiscoveredDevice">il numero di dispositivi scoperti</param>
		/// <returns>
		/// BT_SDK_E_RADIO_NOT_READY <br/>
		/// BT_SDK_E_BT_ERROR <br/>
		/// BT_SDK_E_OUT_OF_RESOURCES <br/>
		/// BT_SDK_E_THREAD_ERROR <br/>
		/// BT_SDK_E_ALREADY_DISCOVERING <br/>
		/// NO_ERROR <br/>
		/// </returns>
		[DllImport("BtMiniSdk.dll", EntryPoint = "DLBT_PerformInquiry")]
		public static extern int PerformInquiry(byte length, out uint DiscoveredDevices);

		/// <summary>
		/// Ottiene l'indirizzo bluetooth di un dispositivo scoperto
		/// </summary>
		/// <param name="index">indice del dispositivo</param>
		/// <param name="btaddr">il buffer destinato ad ospitare l'indirizzo bluetooth</param>
		/// <returns>
		/// BT_SDK_E_RADIO_NOT_READY <br/>
		/// BT_SDK_E_DEVICE_NOT_FOUND <br/>
		/// BT_SDK_E_OUT_OF_RESOURCES <br/>
		/// NO_ERROR <br/>
		/// </returns>
		[DllImport("BtMiniSdk.dll", EntryPoint = "DLBT_GetBTAddress")]
		public static extern int GetBTAddress(uint index, out ulong btaddr);
	}
}
