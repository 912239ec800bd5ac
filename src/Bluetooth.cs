using System;
using Microsoft.WindowsMobile.SharedSource.Bluetooth;
using System.ComponentModel;
using System.Threading;
using System.Runtime.InteropServices;
using velrara.bluetooth;
using System.Collections;


namespace velrara.bluetooth
{
	/// <summary>
	/// Class for management of bluetooth devices
	/// </summary>
	public class Bluetooth : System.ComponentModel.Component
	{
		#region BT DELEGATES
		public delegate void BTEventHandler(Bluetooth sender);
		public delegate void BTDevicesCountHandler(Bluetooth sender, uint numDevices);

		/// <summary>
		/// Evento generato ogni qualvolta un device viene riconosciuto
		/// </summary>
		/// <param name="sender">l'oggetto che ha sollevato l'evento</param>
		/// <param name="deviceIndex">l'indice del device</param>
		/// <param name="deviceName">il nome del device</param>
		/// <param name="deviceAddress">l'indirizzo bluetooth</param>
		/// <returns>
		/// FALSE se vuoi interrompere la discoverying
		/// TRUE se vuoi continuare
		/// </returns>
		public delegate bool BTDeviceFoundHandler(Bluetooth sender, uint deviceIndex, string deviceName, ulong deviceAddress);

		/// <summary>
		/// Ritorna un messaggio di debug
		/// </summary>
		/// <param name="msg"></param>
		private delegate void BTDebugEvent(string msg);	
		#endregion

		/// <summary>
		/// The handle of my virtual port
		/// </summary>
		private static IntPtr VirtualPortHandle = IntPtr.Zero;


		/// <summary>
		/// a kind of bluetooth file object, not required by the Bluetooth tasks, but used to write bytes to the device
		/// in the HA, without using ComDevice or functions
		/// </summary>
		private static IntPtr hFile;

		/// <summary>
		/// The port this instance created, so that disposing it removes no port another instance holds
		/// </summary>
		private IntPtr myVirtualPortHandle = IntPtr.Zero;

		/// <summary>
		/// the bluetooth radio handler
		/// </summary>
		private BluetoothRadio radio;

		#region EVENTS
		/// <summary>
		/// Begin the device discovery. 
		/// </summary>
		public event BTEventHandler InquiryBegin;
		/// <summary>
		/// End the device discovery. 
		/// </summary>
		public event BTEventHandler InquiryEnd;
		/// <summary>
		/// Fired after a count of devices nearby
		/// </summary>
		public event BTDevicesCountHandler DevicesCountFound;
		/// <summary>
		/// Event fired for every device founded
		/// </summary>
		public event BTDeviceFoundHandler DeviceFound;
		/// <summary>
		/// Device debug message
		/// </summary>
		private event BTDebugEvent DebugMessage;
		#endregion

		#region SCHEDA
		/// <summary>
		/// Set for the whole of a discovery so a second call returns at once; it is shared by both
		/// discovery paths.
		/// </summary>
		private bool discoverying;
		private bool disposed;

		/// <summary>
		/// Runs one discovery on its own thread: type true calls discovery(), false calls
		/// discoveryALTERNATIVO(). Exceptions are swallowed so the thread just ends.
		/// </summary>
		private class DiscoveryTask
		{
			Thread m_thread;
			public DiscoveryTask(Bluetooth _owner, bool _type)
			{
				type = _type;
				owner = _owner;
				m_thread = new Thread(new ThreadStart(Worker));
			}
			
			void Worker()
			{
				try 
				{
					if (type)
					{
						owner.discovery();
					}
					else
					{
						owner.discoveryALTERNATIVO();
					}
				}
				catch (Exception)
				{}
			}
			private bool type;
			private Bluetooth owner;
			public void start()
			{
				m_thread.Start();
			}
		}

		public Bluetooth()
		{
			InitializeComponent();
			init();
			
		}

		public Bluetooth(System.ComponentModel.IContainer container)
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			container.Add(this);
			InitializeComponent();
			init();
		}

		/// <summary>
		/// VirtualPortHandle and hFile are static, so every instance shares them; hFile is reset only
		/// while no port is open. -1 marks hFile as not open, which is what removeVirtualPort and
		/// CreateVirtualPort test.
		/// </summary>
		private void init()
		{
			if (!myDesignMode && VirtualPortHandle == IntPtr.Zero)
			{
				hFile = (IntPtr)(-1);
			}
		}

		/// <summary>
		/// ottiene la radio bluetooth
		/// </summary>
		/// <returns></returns>
		public BluetoothRadio getRadio()
		{
			// May return null, in design mode or when BluetoothRadio cannot be created. A failed
			// creation is not cached, so the next call tries again.
			if (myDesignMode) 
			{
				return null;
			}
			if (radio == null) 
			{
				try 
				{
					radio = new BluetoothRadio();
				}
				catch (Exception)
				{
					radio = null;
				}
			}
			return radio;
		}
		private void discovery()
		{
			// Called only to create the radio; the result is not used here.
			getRadio();
			IntPtr regKey = IntPtr.Zero;
			// This early return comes before the try, so it fires neither InquiryBegin nor
			// InquiryEnd.
			lock (this)
			{
				if (discoverying) 
				{
					return;
				}
				discoverying = true;
			}
			try
			{
				Cursor.ShowWaitCursor(true);

				if (InquiryBegin != null) 
				{
					InquiryBegin(this);
				}

				ulong btaddr;
				string DeviceName;

				uint DiscoveredDevice;
				// The return code is ignored; only the count in DiscoveredDevice drives the loop.
				DLBT.PerformInquiry(8,out DiscoveredDevice);
				if (DevicesCountFound !=null) 
				{
					DevicesCountFound(this,DiscoveredDevice);
				}

				// One key is opened for all devices and closed in the finally block.
				regKey = Registry.CreateKey(Registry.GetRootKey(Registry.HKey.LOCAL_MACHINE),BTUtility.BT_DEVICE_KEY_NAME);
				if(DiscoveredDevice >= 1)
				{
					bool fermaDiscovery = false;
					for(uint i=0; i < DiscoveredDevice && !fermaDiscovery; i++)
					{
						if (DebugMessage != null) 
						{
							DebugMessage ("analizyng device id=" + i);
						}
						if (DebugMessage != null) 
						{
							DebugMessage ("getting address of the device id=" + i);
						}
						DLBT.GetBTAddress(i,out btaddr);
						if (DebugMessage != null) 
						{
							DebugMessage ("address of the device id="+i + " is "+btaddr);
						}
						DeviceName=null; //È necessario risettare il valore anche qui per
						//il caso in cui il dispositivo e' giÃ  noto
						if (DebugMessage != null) 
						{
							DebugMessage ("device id=" + i + " not in list, search remotename...");
						}
						int res, attempt = 0;
						// The name is queried up to 5 times (attempt 0 to 4). A device whose name
						// never comes back is neither stored nor reported.
						do
						{
							res = DLBT.RemoteNameQuery(out DeviceName,btaddr);
							if (DebugMessage != null) 
							{
								DebugMessage ("remotename attempt #"+ attempt + ", remotename= "+DeviceName);
							}
							attempt++;
						} while (res != 0 && attempt < 5);
						if (res == 0) //se sono riuscito a leggere trovare il suo nome
						{
							this.InsertInRegistry(DeviceName, btaddr, regKey);
							fermaDiscovery = false; //resetto la flag a un valore in grado di ottemperare alla semantica dell'eventoche potrebbe aver cambiato il suo valore.
							if (DeviceFound != null) //se  provvisto di handler
							{
								// i is zero-based here, and a false return from the handler ends
								// the loop.
								fermaDiscovery = !DeviceFound(this,i,DeviceName,btaddr);
							}
						}
						else //altrimenti lo ri-setto a null
						{
							DeviceName = null;
							continue;
						}
					}
				}
			}
			finally
			{
				// Runs on exceptions too, so InquiryEnd always pairs with InquiryBegin and the
				// wait cursor is cleared.
				discoverying = false;
				if (InquiryEnd != null) 
				{
					InquiryEnd(this);
				}
				if (regKey != IntPtr.Zero)
				{
					Registry.CloseKey(regKey);
				}
				Cursor.ShowWaitCursor(false);
			}
		}

		private string OSPlatform
		{
			get
			{
				return Environment.OSVersion.Platform.ToString().ToUpper();
			}
		}


		/// <summary>
		/// Descrizione di questo componente
		/// </summary>
		public string About
		{
			get 
			{
				return "BlueTooth - 3.0.0";
			}
		}

		/// <summary>
		/// When threaded, this returns at once and every event is raised on the worker thread.
		/// </summary>
		public void StartDiscovery(Boolean threaded) 
		{
			if (threaded) 
			{
				DiscoveryTask t = new DiscoveryTask(this, true);
				t.start();
			}
			else 
			{
				discovery();
			}
		}
		/// <summary>
		/// Create the bluetooth virtual port
		/// </summary>
		/// <param name="type">the type of port, i.e. COM, LPT, SMD</param>
		/// <param name="index">number i in COMi:</param>
		/// <param name="createFile">true crea un'oggetto interno in maniera tale che si possa accedere all'oggetto
		/// con le funzioni ComApi.dll</param>
		/// <returns></returns>
		public bool CreateVirtualPort(string type, uint index,ulong bta, bool createFile)
		{
			// Only one port exists at a time across all instances, since the handle is static.
			if (VirtualPortHandle != IntPtr.Zero) 
			{
				return false;
			}
			VirtualPortHandle = DLBT.CreateVirtualPort(type, index, ref bta);
			myVirtualPortHandle = VirtualPortHandle;
			if (VirtualPortHandle != IntPtr.Zero)
			{
				if (createFile) 
				{
					// The device name is type, index and a colon, e.g. "COM" and 5 give "COM5:".
					// The port is opened with no sharing.
					hFile=ComApi.CreateFile(type+index+":", DesiredAccesses.GENERIC_READ | DesiredAccesses.GENERIC_WRITE, 0, CreationDispostion.OpenExisting, 0 );	
					if ( hFile.ToInt32()!= -1) 
					{
						return true;
					}
					else
					{
						//Se decido di voler comunicare con una device mediante la lib ComApi.dll e qualcosa va storta
						//rimuovo la porta e return false. Questo non è esente da problemi, poichè magari vorrei ancora usare
						//la porta con un'altra TerminalEmulation attiva o con ComDevice. (provvedo TAG: RIMUOVI PORTA)
						if (DLBT.RemoveVirtualPort(VirtualPortHandle) )
						{
							// If removal fails the handle is kept, so a later removeVirtualPort
							// can try again.
							VirtualPortHandle = IntPtr.Zero;
							myVirtualPortHandle = IntPtr.Zero;
							return false;
						}
						else
						{
							return false;
						}
					}
				}
				// Without createFile no file handle is opened here.
				return true;
			}
			return false;
		}

		/// <summary>
		/// Closes the file handle before removing the port. The handle is cleared whatever
		/// RemoveVirtualPort returns; false means only that no port was open.
		/// </summary>
		public bool removeVirtualPort()
		{
			if (VirtualPortHandle == IntPtr.Zero) 
			{
				return false;
			}
			if (hFile.ToInt32()!= -1) 
			{
				ComApi.CloseHandle(hFile);
				hFile = (IntPtr)(-1);
			}
			DLBT.RemoveVirtualPort(VirtualPortHandle);
			VirtualPortHandle = IntPtr.Zero;
			myVirtualPortHandle = IntPtr.Zero;
			return true;
		}
		/// <summary>
		/// forward the byte buffer to the bt device associated to my virtual port
		/// </summary>
		/// <param name="buf">the byte buffer</param>
		/// <returns>the number of bytes written or -1 on errors</returns>
		public int WriteBytesToSerialPort(byte [] buf)
		{
			int NumberOfBytesWritten;
			// No port has been created. The write itself goes through hFile.
			if (VirtualPortHandle == IntPtr.Zero)
			{
				return -1;
			}
			// A failed WriteFile, e.g. on a port created without its file, gives -1.
			if (!ComApi.WriteBytes(hFile, buf, out NumberOfBytesWritten))
			{
				return -1;
			}
			return NumberOfBytesWritten;
		}

		/// <summary>
		/// forward the string to the bt device associated to my virtual port
		/// </summary>
		/// <param name="text">the text string</param>
		/// <returns>the number of byte written or -1 on errors</returns>
		public int WriteTextToSerialPort(string text)
		{
			int NumberOfBytesWritten;
			if (VirtualPortHandle == IntPtr.Zero)
			{
				return -1;
			}
			// Text is sent as ASCII, so the count is one byte per character.
			if (!ComApi.WriteString(hFile, text, out NumberOfBytesWritten))
			{
				return -1;
			}
			return NumberOfBytesWritten;
		}
		
		/// <summary>
		/// attiva la radio 
		/// </summary>
		public void RadioOn()
		{
			getRadio();
			// getRadio may leave radio null (design mode, or no radio), and then nothing is switched.
			if (radio != null)
			{
				radio.BluetoothRadioMode = BluetoothRadioMode.Connectable;
			}
		}
		/// <summary>
		/// rende visibile il dispositivo alle inquiry dei dispositivi remoti
		/// </summary>
		public void RadioDiscoverable()
		{
			getRadio();
			if (radio != null)
			{
				radio.BluetoothRadioMode = BluetoothRadioMode.Discoverable;
			}
		}
		/// <summary>
		/// disattiva la radio
		/// </summary>
		public void RadioOff()
		{
			getRadio();
			if (radio != null)
			{
				radio.BluetoothRadioMode = BluetoothRadioMode.Off;
			}
		}

		private void InsertInRegistry(string DeviceName, ulong btAddress,IntPtr btRootKey)
		{
			// The address becomes lowercase hex with no fixed width, e.g. 0x0012AB gives "12ab".
			// Finding the same address again overwrites its "name" value.
			string BTAddress = string.Format("{0:x2}", btAddress);
			IntPtr regKey = Registry.CreateKey(btRootKey, BTAddress);
			Registry.SetValue (regKey, "name", DeviceName);
			Registry.CloseKey(regKey);
		}

		/// <summary>
		/// Starts the alternative discovery on a new thread.
		/// </summary>
		private void DiscoveryALTERNATIVO()
		{
			DiscoveryTask t = new DiscoveryTask(this, false);
			t.start();
		}

		//Funzione che esegue il discovery: Ã¨ d'obbligo nell'hadnler di un thread.
		private bool discoveryALTERNATIVO()
		{
			// Walks the native lookup list instead of running an inquiry, and stops at the first
			// null name.
			getRadio();
			lock (this)
			{
				if (discoverying) 
				{
					return false;
				}
				discoverying = true;
			}
			IntPtr regKey = IntPtr.Zero;
			try
			{
				if (InquiryBegin != null) 
				{
					InquiryBegin(this);
				}
				// The count reported is fixed and does not come from the lookup.
				if (DevicesCountFound !=null) 
				{
					//DevicesCountFound rimasta valorizzata al valore di quando faceva la ricerca delle porte
					DevicesCountFound(this,10);
				}

				regKey = Registry.CreateKey(Registry.GetRootKey(Registry.HKey.LOCAL_MACHINE),BTUtility.BT_DEVICE_KEY_NAME);
				string DeviceName;
				ulong btaddr;
				uint count = 0;
				BTUtility.LookupDeviceBegin();
				// LookupDeviceNext's return code is ignored; only a null name ends the loop.
				do
				{
					if (DebugMessage != null) 
					{
						DebugMessage("asking the device....");
					}
					BTUtility.LookupDeviceNext(out DeviceName, out btaddr);
					if (DebugMessage != null) 
					{
						DebugMessage("end asking device name.");
					}
					if (DeviceName != null) 
					{
						if (DebugMessage != null) 
						{
							DebugMessage("device name was not null...");
						}
						this.InsertInRegistry(DeviceName, btaddr, regKey);
						// ++count makes the index 1-based here, and a false return from the handler
						// ends the walk.
						if (DeviceFound != null) 
						{
							//Fired on every device detected
							if (!DeviceFound(this, ++count, DeviceName, btaddr))
							{
								break;
							}
						}
					}
					else
					{
						if (DebugMessage != null) 
						{
							DebugMessage("DeviceName was null...");
						}
					}
				} while (DeviceName != null);
				if (DebugMessage != null) 
				{
					DebugMessage("....exit from while...");
				}
			}
			finally
			{
				discoverying = false;
				if (InquiryEnd != null) 
				{
					InquiryEnd(this);
				}
				Cursor.ShowWaitCursor(false);
				// The native lookup is closed in finally, so a throwing handler still ends it.
				BTUtility.LookupDeviceEnd();
				if (regKey != IntPtr.Zero) 
				{
					Registry.CloseKey(regKey);
				}
			}
			return true;
		}

		/// <summary>
		/// Permette di ottenere i dispositivi trovati dal'ultimo discovery
		/// </summary>
		public BluetoothDeviceCollection DiscoveredDevices
		{
			get 
			{
				getRadio();
				if (myDesignMode || radio == null) 
				{
					return null;
				}
				// Returns the radio's paired devices; registry entries written by discovery are
				// not read here.
				return radio.PairedDevices;
			}
		}
		/// <summary>
		/// Copies the DLBT lookup imports. BT_DEVICE_KEY_NAME is the registry key that discovery
		/// writes to and ClearDiscoveredDevices empties.
		/// </summary>
		class BTUtility
		{
			public static int LookupDeviceNext(out string DeviceName, out ulong btaddr)
			{
				int res;
				IntPtr ptr = IntPtr.Zero;
				res =dllLookupDeviceNext(out ptr, out btaddr);
				DeviceName = Marshal.PtrToStringUni(ptr);
				return res;
			}
			[DllImport("BtMiniSdk.dll", EntryPoint = "DLBT_LookupDeviceBegin")]
			public static extern int LookupDeviceBegin();
			[DllImport("BtMiniSdk.dll", EntryPoint = "DLBT_LookupDeviceEnd")]
			public static extern int LookupDeviceEnd();
			[DllImport("BtMiniSdk.dll", EntryPoint = "DLBT_LookupDeviceNext")]
			private static extern int dllLookupDeviceNext(out IntPtr DeviceName, out ulong btaddr);
			public const String BT_DEVICE_KEY_NAME = "Software\\Microsoft\\Bluetooth\\Device\\Generic";
		}

		~Bluetooth()
		{
			Dispose();
		}

		/// <summary>
		/// Runs at most once because of disposed, and removes the port only outside design mode and
		/// only when this instance created it.
		/// </summary>
		public void Dispose()
		{
			if (!disposed)
			{
				if (!myDesignMode && VirtualPortHandle == myVirtualPortHandle)
				{
					//TAG: RIMUOVI PORTA
					this.removeVirtualPort();
				}
				disposed = true;
			}
		}

		/// <summary>
		/// Deletes every subkey under Generic, including entries not written by this class.
		/// </summary>
		public void ClearDiscoveredDevices()
		{
			getRadio();
			if (!myDesignMode) 
			{
				IntPtr regKey = IntPtr.Zero;
				try
				{
					regKey = Registry.CreateKey(Registry.GetRootKey(Registry.HKey.LOCAL_MACHINE),BTUtility.BT_DEVICE_KEY_NAME);
					ArrayList keysName = Registry.GetSubKeyNames(regKey);
					foreach (string keyN in keysName)
					{
						Registry.DeleteKey (regKey, keyN);
					}
				}
				finally
				{
					if (regKey != IntPtr.Zero) 
					{
						Registry.CloseKey(regKey);
					}
				}
			}
		}
		/// <summary>
		/// True whenever the platform name lacks "WINCE", so on a desktop all device calls are
		/// skipped.
		/// </summary>
		protected bool myDesignMode 
		{
			get 
			{
				string OS = Environment.OSVersion.Platform.ToString().ToUpper();
				if (OS.IndexOf("WINCE") != -1)
				{ 
					return false;
				}
				else
				{
					return true;
				}
			}
		}

		#endregion
		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null)
			{
				components.Dispose();
			}
			// Component.Dispose(), the container and the finalizer come here, so the port is released too.
			Dispose();
			base.Dispose( disposing );
		}
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

		#endregion

	}
}
