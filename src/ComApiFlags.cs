namespace velrara.bluetooth
{
	/// <summary>
	/// The arguments of ComApi.CreateFile, passed unchanged to Coredll's CreateFile, so they carry the
	/// Win32 values.
	/// </summary>
	public enum DesiredAccesses : uint
	{
		GENERIC_READ = 0x80000000,
		GENERIC_WRITE = 0x40000000
	}

	public enum ShareModes : uint
	{
	}

	public enum CreationDispostion : uint
	{
		OpenExisting = 3
	}

	public enum FlagsAttributes : uint
	{
	}
}
