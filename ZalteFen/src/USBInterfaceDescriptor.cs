using System;

namespace ZalteFen
{
	/// <summary>
	/// Represents the 9-byte standard USB interface descriptor.
	/// </summary>
	public class USBInterfaceDescriptor
	{
		public readonly byte bLength;
		public readonly byte bDescriptorType;
		public readonly byte bInterfaceNumber;
		public readonly byte bAlternateSetting;
		public readonly byte bNumEndpoints;
		public readonly byte bInterfaceClass;
		public readonly byte bInterfaceSubClass;
		public readonly byte bInterfaceProtocol;
		public readonly byte iInterface;


		/// <summary>
		/// Parses 9 bytes starting at offset.
		/// </summary>
		internal USBInterfaceDescriptor(byte[] data, int offset)
		{
			// Needs 9 bytes from offset; a shorter array throws ArgumentException before any field
			// is read.
			if(offset + 9 > data.Length)
			{
				throw new ArgumentException("Invalid data size.");
			}

			// All fields are single bytes read in descriptor order; moving one line shifts every
			// later field by one byte.
			bLength = data[offset++];
			bDescriptorType = data[offset++];
			bInterfaceNumber = data[offset++];
			bAlternateSetting = data[offset++];
			bNumEndpoints = data[offset++];
			bInterfaceClass = data[offset++];
			bInterfaceSubClass = data[offset++];
			bInterfaceProtocol = data[offset++];
			iInterface = data[offset++];
		}
	}
}
