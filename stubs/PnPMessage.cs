// Stand-in for the PnPMessage library (Windows device notifications and SetupAPI look-ups). It
// knows the one simulated cable of stubs/Win32API.cs: its symbolic link under the driver's
// interface GUID and its registry values. SimulatedCable.Unplug unplugs it: each handler that
// registered a handle open on it raises a Device/Remove event for that handle.
using System;
using System.Collections.Generic;
using ZalteFen;

namespace PnPMessage
{
	public enum PnPEventType
	{
		Device
	}

	public enum PnPEventInformation
	{
		Remove
	}

	public class PnPEventArgs : EventArgs
	{
		public readonly PnPEventType eventType;
		public readonly PnPEventInformation eventInformation;
		public readonly IntPtr deviceHandle;

		public PnPEventArgs(PnPEventType eventType, PnPEventInformation eventInformation, IntPtr deviceHandle)
		{
			this.eventType = eventType;
			this.eventInformation = eventInformation;
			this.deviceHandle = deviceHandle;
		}
	}

	public delegate void PnPEventDelegate(object sender, PnPEventArgs e);

	/// <summary>
	/// Delivers the events of the devices whose handles were registered with it.
	/// </summary>
	public class PnPMessageHandler
	{
		// every registered handle with the handler it was registered with
		internal static readonly List<KeyValuePair<PnPMessageHandler, IntPtr>> registrations =
			new List<KeyValuePair<PnPMessageHandler, IntPtr>>();

		public event PnPEventDelegate PnPEvent;

		public void RegisterDevice(IntPtr deviceHandle)
		{
			lock (registrations)
			{
				registrations.Add(new KeyValuePair<PnPMessageHandler, IntPtr>(this, deviceHandle));
			}
		}

		public void UnregisterDevice(IntPtr deviceHandle)
		{
			lock (registrations)
			{
				registrations.Remove(new KeyValuePair<PnPMessageHandler, IntPtr>(this, deviceHandle));
			}
		}

		internal void RaisePnPEvent(PnPEventArgs e)
		{
			PnPEventDelegate ev = PnPEvent;
			if (ev != null) ev(this, e);
		}
	}

	public static class SymbolicLink
	{
		/// <summary>
		/// Lists the symbolic links of the present devices with the given interface GUID.
		/// </summary>
		public static string[] GetSymbolicLinks(Guid interfaceGuid)
		{
			return interfaceGuid == Win32API.DriverGuid ? new string[] { Win32API.DevicePath } : new string[0];
		}

		/// <summary>
		/// Reads a registry value of a device; null if it has none of that name.
		/// </summary>
		public static object GetDeviceRegistryValue(string symbolicLink, string machineName, string valueName)
		{
			if (string.Equals(symbolicLink, Win32API.DevicePath, StringComparison.OrdinalIgnoreCase) && valueName == "DeviceDesc")
			{
				return "Simulated Teltarex USB test cable";
			}
			return null;
		}
	}

	/// <summary>
	/// The simulated cable: the interface GUID it is listed under, and a way to unplug it.
	/// </summary>
	public static class SimulatedCable
	{
		public static readonly Guid DriverGuid = Win32API.DriverGuid;

		/// <summary>
		/// Unplugs the cable: I/O on the handles open on it fails, and each handler that registered
		/// one of them raises Device/Remove for it. The cable is found again by a new device list.
		/// </summary>
		public static void Unplug()
		{
			List<IntPtr> removed = new List<IntPtr>(Win32API.Unplug());
			List<KeyValuePair<PnPMessageHandler, IntPtr>> notify;

			lock (PnPMessageHandler.registrations)
			{
				notify = PnPMessageHandler.registrations.FindAll(r => removed.Contains(r.Value));
				PnPMessageHandler.registrations.RemoveAll(r => removed.Contains(r.Value));
			}
			foreach (KeyValuePair<PnPMessageHandler, IntPtr> r in notify)
			{
				r.Key.RaisePnPEvent(new PnPEventArgs(PnPEventType.Device, PnPEventInformation.Remove, r.Value));
			}
		}
	}
}
