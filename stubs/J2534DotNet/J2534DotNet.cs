// Stand-in for J2534DotNet, the SAE J2534 pass-thru adapter API, which no package registry serves.
// It holds only the types that the library's files name; none of their members is called, and no
// pass-thru adapter is driven through it.
namespace J2534DotNet
{
	public class J2534Extended
	{
	}

	public class J2534Device
	{
	}

	public enum J2534Err
	{
	}

	public enum ProtocolID
	{
	}
}
