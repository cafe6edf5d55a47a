using System;

namespace ZalteFen
{
	/// <summary>
	/// Represents the 18-byte standard USB device descriptor.
	/// </summary>
	public class USBDeviceDescriptor
	{
		public readonly byte bLength;
		public readonly byte bDescriptorType;
		public readonly ushort bcdUSB;
		public readonly byte bDeviceClass;
		public readonly byte bDeviceSubClass;
		public readonly byte bDeviceProtocol;
		public readonly byte bMaxPacketSize0;
		public readonly ushort idVendor;
		public readonly ushort idProduct;
		public readonly ushort bcdDevice;
		public readonly byte iManufacturer;
		public readonly byte iProduct;
		public readonly byte iSerialNumber;
		public readonly byte bNumConfigurations;


		/// <summary>
		/// Parses 18 bytes starting at offset; multi-byte fields are little-endian.
		/// </summary>
		internal USBDeviceDescriptor(byte[] data, int offset)
		{
			// Needs 18 bytes from offset; a shorter array throws ArgumentException before any
			// field is read.
			if(offset + 18 > data.Length)
			{
				throw new ArgumentException("Invalid data size.");
			}

			// Each read advances the local offset, so the fields must stay in descriptor order;
			// moving one line shifts every later field.
			bLength = data[offset++];
			bDescriptorType = data[offset++];
			// Low byte first: the bytes 0x10, 0x02 give 0x0210.
			bcdUSB = (ushort)(data[offset++] + (data[offset++] << 8));
			bDeviceClass = data[offset++];
			bDeviceSubClass = data[offset++];
			bDeviceProtocol = data[offset++];
			bMaxPacketSize0 = data[offset++];
			idVendor = (ushort)(data[offset++] + (data[offset++] << 8));
			idProduct = (ushort)(data[offset++] + (data[offset++] << 8));
			bcdDevice = (ushort)(data[offset++] + (data[offset++] << 8));
			iManufacturer = data[offset++];
			iProduct = data[offset++];
			iSerialNumber = data[offset++];
			bNumConfigurations = data[offset++];
		}
	}
}
