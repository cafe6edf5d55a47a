using System;
using System.Text;

namespace ZalteFen
{
	/// <summary>
	/// Represents a USB endpoint descriptor.
	/// </summary>
	public class USBEndpointDescriptor
	{
		/// <summary>
		/// Size of the complete endpoint descriptor in bytes.
		/// </summary>
		public readonly byte bLength;

		/// <summary>
		/// Descriptor type. Value of DESCRIPTORTYPE_ENDPOINT for
		/// endpoint descriptors.
		/// </summary>
		public readonly byte bDescriptorType;

		/// <summary>
		/// Address of the endpoint.
		/// </summary>
		public readonly byte bEndpointAddress;

		/// <summary>
		/// Endpoint attributes.
		/// </summary>
		public readonly byte bmAttributes;

		/// <summary>
		/// Maximum packet size the endpoint can send or receive.
		/// </summary>
		public readonly ushort wMaxPacketSize;

		/// <summary>
		/// Polling interval for data transfers from this endpoint.
		/// </summary>
		public readonly byte bInterval;


		/// <summary>
		/// Parses seven bytes starting at offset, in descriptor order; bLength is read but not used
		/// to check the size.
		/// </summary>
		internal USBEndpointDescriptor(byte[] data, int offset)
		{
			// test the size of the data buffer
			if((offset + 7) > data.Length)
			{
				throw new ArgumentException("Invalid data size.");
			}

			// get all descriptor fields
			this.bLength = data[offset++];
			this.bDescriptorType = data[offset++];
			this.bEndpointAddress = data[offset++];
			this.bmAttributes = data[offset++];
			// wMaxPacketSize is little-endian: bytes 0x40, 0x02 give 0x0240 = 576.
			this.wMaxPacketSize = (ushort)(data[offset++] + (data[offset++] << 8));
			this.bInterval = data[offset++];
		}

		/// <summary>
		/// Returns a string representation of the descriptor data.
		/// </summary>
		/// <returns>A string containing all descriptor data.</returns>
		public override string ToString()
		{
			StringBuilder str = new StringBuilder();

			// build string representation of the descriptor data
			str.AppendLine("USB endpoint descriptor:");
			str.AppendLine("------------------------");
			str.Append("-bLength         : ");
			str.Append(this.bLength);
			str.AppendLine();

			str.Append("-bDescriptorType : 0x");
			str.Append(this.bDescriptorType.ToString("x2"));
			str.AppendLine();

			str.Append("-bEndpointAddress: 0x");
			str.Append(this.bEndpointAddress.ToString("x2"));
			str.AppendLine();

			str.Append("-bmAttributes    : 0x");
			str.Append(this.bmAttributes.ToString("x2"));
			str.AppendLine();

			str.Append("-wMaxPacketSize  : ");
			str.Append(this.wMaxPacketSize);
			str.AppendLine();

			str.Append("-bInterval       : ");
			str.Append(this.bInterval);
			str.AppendLine();

			return str.ToString();
		}
	}
}
