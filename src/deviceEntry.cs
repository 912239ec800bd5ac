/*
 * Pairs a bluetooth address with a name; ToString gives the name, or for a null name shows address
 * 0x1A as Unknown[00000000001a].
 */
namespace velrara.bluetooth
{
	public class deviceEntry
	{
		public ulong bta;
		public string name;

		public deviceEntry(ulong btaddress, string devname)
		{
			bta = btaddress;
			name = devname;
		}

		public override string ToString()
		{
			if (name == null)
			{
				return "Unknown[" + bta.ToString("x12")+ "]";
			}
			else
			{
				return name;
			}
		}
	}
}
