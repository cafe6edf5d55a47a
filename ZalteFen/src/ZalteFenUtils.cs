using System;

namespace ZalteFen
{
	/// <summary>
	/// Common utilities for the ZalteFen-library.
	/// </summary>
	internal static class ZalteFenUtils
	{
		/// <summary>
		/// Gets the language-IDs of a ZalteFen-device.
		/// </summary>
		/// <param name="handle">Handle to the device.</param>
		unsafe public static ushort[] GetLanguageIds(IntPtr handle)
		{
			int r, br;
			byte[] data;
			ZalteFenTransfer td = new ZalteFenTransfer();

			// First read 2 bytes to find out the length of the data
			data = new byte[2];
			td.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
			td.SetupPacket.RequestType = USBRequestType.Standard;
			td.SetupPacket.Recipient = Recipient.Device;
			td.SetupPacket.bRequest = 6;
			// 0x300 places descriptor type 3 (string) in the high byte and index 0 in the low
			// byte.
			td.SetupPacket.wValue = 0x300;
			td.SetupPacket.wIndex = 0x000;
			td.SetupPacket.wLength = (ushort)data.Length;
			td.EndpointAddress = 0;

			r = 0;
			br = 0;
			r = Win32API.DeviceIoControl(handle, 0x22002Fu, td.UnmanagedPointer, ZalteFenTransfer.Size, data, data.Length, out br, IntPtr.Zero);
			if(r == 0)
			{
				// A failed first request returns null, but short reads and a failed second request
				// throw.
				return null;
			}

			// Check the number of bytes that were read
			if(br != data.Length)
			{
				throw new ZalteFenException("Unable to query the language-ID codes.");
			}

			// Try to read the full data
			int len = data[0] & 0xFE;
			data = new byte[len];
			ushort[] ret = new ushort[(len - 2) / 2];

			td.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
			td.SetupPacket.RequestType = USBRequestType.Standard;
			td.SetupPacket.Recipient = Recipient.Device;
			td.SetupPacket.bRequest = 6;
			td.SetupPacket.wValue = 0x300;
			td.SetupPacket.wIndex = 0x000;
			td.SetupPacket.wLength = (ushort)data.Length;
			td.EndpointAddress = 0;

			r = 0;
			br = 0;
			r = Win32API.DeviceIoControl(handle, 0x22002Fu, td.UnmanagedPointer, ZalteFenTransfer.Size, data, data.Length, out br, IntPtr.Zero);
			if(r == 0)
			{
				throw new ZalteFenException("Unable to query the language-ID codes.");
			}

			// Check the number of bytes that were read
			if(br != data.Length)
			{
				throw new ZalteFenException("Unable to query the language-ID codes.");
			}

			// Decode the data
			for(int i=0; i < ret.Length; i++)
			{
				// Each ID is little-endian and starts after the 2-byte header.
				ret[i] = (ushort)(data[2*i + 2] + (data[2*i + 3] << 8));
			}

			return ret;

		}

		/// <summary>
		/// Gets a USB string descriptor.
		/// </summary>
		/// <param name="handle">Handle to the device.</param>
		/// <param name="index">Index of the string descriptor.</param>
		/// <param name="langId">Language-ID.</param>
		unsafe public static string GetStringDescriptor(IntPtr handle, byte index, ushort langId)
		{
			int r, br;
			byte[] data;
			ZalteFenTransfer td = new ZalteFenTransfer();

			// First read 2 bytes to find out the length of the data
			data = new byte[2];
			td.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
			td.SetupPacket.RequestType = USBRequestType.Standard;
			td.SetupPacket.Recipient = Recipient.Device;
			td.SetupPacket.bRequest = 6;
			// The high byte keeps type 3 and the low byte carries the string index. For example,
			// index 2 gives 0x302.
			td.SetupPacket.wValue = (ushort)(0x300 + index);
			td.SetupPacket.wIndex = langId;
			td.SetupPacket.wLength = (ushort)data.Length;
			td.EndpointAddress = 0;

			r = 0;
			br = 0;
			r = Win32API.DeviceIoControl(handle, 0x22002Fu, td.UnmanagedPointer, ZalteFenTransfer.Size, data, data.Length, out br, IntPtr.Zero);
			if(r == 0)
			{
				throw new ZalteFenException("Unable to query the USB string descriptor.");
			}

			// Check the number of bytes that were read
			if(br != data.Length)
			{
				throw new ZalteFenException("Unable to query the USB string descriptor.");
			}

			// Try to read the full data
			int len = data[0] & 0xFE;
			data = new byte[len];
			char[] ret = new char[(len - 2) / 2];

			td.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
			td.SetupPacket.RequestType = USBRequestType.Standard;
			td.SetupPacket.Recipient = Recipient.Device;
			td.SetupPacket.bRequest = 6;
			td.SetupPacket.wValue = (ushort)(0x300 + index);
			td.SetupPacket.wIndex = langId;
			td.SetupPacket.wLength = (ushort)data.Length;
			td.EndpointAddress = 0;

			r = 0;
			br = 0;
			r = Win32API.DeviceIoControl(handle, 0x22002Fu, td.UnmanagedPointer, ZalteFenTransfer.Size, data, data.Length, out br, IntPtr.Zero);
			if(r == 0)
			{
				throw new ZalteFenException("Unable to query the USB string descriptor.");
			}

			// Check the number of bytes that were read
			if(br != data.Length)
			{
				throw new ZalteFenException("Unable to query the USB string descriptor.");
			}

			// Decode the data
			for(int i=0; i < ret.Length; i++)
			{
				// Each character is a little-endian UTF-16 code unit, and the string has no
				// terminator.
				ret[i] = (char)(data[2*i + 2] + (data[2*i + 3] << 8));
			}

			// Convert to a string
			return new string(ret);
		}

	}
}
