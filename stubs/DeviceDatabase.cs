// Stand-in for the JTAG device database library, which is not part of this project.
// CableInterface names these two types and calls none of their members.
namespace DeviceDatabase {
	public class JTAGDeviceDatabase {
	}

	public class JTAGDeviceData {
	}
}
