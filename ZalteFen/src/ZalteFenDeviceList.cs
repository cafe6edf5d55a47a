using System;
using System.Collections.Generic;

namespace ZalteFen
{
	/// <summary>
	/// Lists the USB devices attached to the Belvavio driver under a given interface GUID.
	/// </summary>
	public class ZalteFenDeviceList
	{
		private List<ZalteFenDeviceListItem> deviceList;


		/// <summary>
		/// Returns the number of devices found.
		/// </summary>
		public int Count
		{
			get
			{
				return this.deviceList.Count;
			}
		}

		/// <summary>
		/// Returns the device with the specified index, null for an invalid index.
		/// </summary>
		public ZalteFenDeviceListItem this[int i]
		{
			get
			{
				// test for invalid index
				if ((i < 0) || (i >= this.deviceList.Count))
				{
					return null;
				}

				return this.deviceList[i];
			}
		}


		/// <summary>
		/// Opens each device of the driver in turn and reads its descriptors and strings.
		/// </summary>
		/// <param name="driverGuid">Interface GUID of the driver.</param>
		public ZalteFenDeviceList(Guid driverGuid)
		{
			this.deviceList = new List<ZalteFenDeviceListItem>();

			foreach (String symbolicLink in PnPMessage.SymbolicLink.GetSymbolicLinks(driverGuid))
			{
				IntPtr handle = Win32API.CreateFile(symbolicLink, Win32API.GENERIC_WRITE | Win32API.GENERIC_READ,
					Win32API.FILE_SHARE_WRITE | Win32API.FILE_SHARE_READ, IntPtr.Zero, Win32API.OPEN_EXISTING, 0, IntPtr.Zero);
				if (handle == Win32API.INVALID_HANDLE_VALUE)
				{
					continue;
				}

				try
				{
					// get the language and the descriptors; the configuration is read whole,
					// with its interface and endpoint descriptors
					ushort[] langIds = ZalteFenUtils.GetLanguageIds(handle);
					ushort langId = (langIds != null && langIds.Length > 0) ? langIds[0] : (ushort)0;
					USBDeviceDescriptor devDscr = new USBDeviceDescriptor(GetDescriptor(handle, 1, 18), 0);
					byte[] cfgData = GetDescriptor(handle, 2, 9);
					cfgData = GetDescriptor(handle, 2, new USBConfigurationDescriptor(cfgData, 0).wTotalLength);

					ZalteFenDeviceListItem item = new ZalteFenDeviceListItem(driverGuid, symbolicLink, devDscr,
						new USBConfigurationDescriptor(cfgData, 0), handle, langId);

					// each endpoint descriptor belongs to the interface descriptor before it
					ZalteFenInterfaceListItem ifItem = null;
					for (int offset = cfgData[0]; offset + 1 < cfgData.Length && cfgData[offset] != 0; offset += cfgData[offset])
					{
						if (cfgData[offset + 1] == 4)
						{
							ifItem = item.Add(new USBInterfaceDescriptor(cfgData, offset), handle, langId);
						}
						else if (cfgData[offset + 1] == 5 && ifItem != null)
						{
							ifItem.Add(new USBEndpointDescriptor(cfgData, offset));
						}
					}

					this.deviceList.Add(item);
				}
				finally
				{
					Win32API.CloseHandle(handle);
				}
			}
		}

		// Reads a standard descriptor (GET_DESCRIPTOR, index 0) through the transfer request.
		private static byte[] GetDescriptor(IntPtr handle, byte type, int length)
		{
			int r, br;
			byte[] data = new byte[length];

			using (ZalteFenTransfer td = new ZalteFenTransfer())
			{
				td.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
				td.SetupPacket.RequestType = USBRequestType.Standard;
				td.SetupPacket.Recipient = Recipient.Device;
				td.SetupPacket.bRequest = 6;
				td.SetupPacket.wValue = (ushort)(type << 8);
				td.SetupPacket.wIndex = 0;
				td.SetupPacket.wLength = (ushort)length;
				td.EndpointAddress = 0;

				r = Win32API.DeviceIoControl(handle, 0x22002Fu, td.UnmanagedPointer, ZalteFenTransfer.Size, data, data.Length, out br, IntPtr.Zero);
			}

			if (r == 0 || br != length)
			{
				throw new ZalteFenException("Unable to query the USB descriptor.");
			}

			return data;
		}
	}
}
