using System;

namespace ZalteFen
{
	/// <summary>
	/// Handler for ZalteFenDevice.DeviceRemoved.
	/// </summary>
	public delegate void ZalteFenDeviceRemovedDelegate(object sender, EventArgs e);
}
