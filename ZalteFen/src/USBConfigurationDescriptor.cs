/*
 * Reads nine bytes of a USB configuration descriptor from a byte array, starting at a given
 * offset, into read-only fields. ToString lays those fields out as a labelled multi-line text
 * block.
 */
using System;

namespace ZalteFen
{
	/// <summary>
	/// Summary description for USBConfigurationDescriptor.
	/// </summary>
	public class USBConfigurationDescriptor
	{
		public readonly byte bLength;
		public readonly byte bDescriptorType;
		public readonly ushort wTotalLength;
		public readonly byte bNumInterfaces;
		public readonly byte bConfigurationValue;
		public readonly byte iConfiguration;
		public readonly byte bmAttributes;
		public readonly byte MaxPower;


		internal USBConfigurationDescriptor(byte[] data, int offset)
		{
			// All nine bytes must lie inside the array. For example, offset 3 in a 10-byte array
			// is rejected because 3 + 9 = 12 > 10.
			if(offset + 9 > data.Length)
			{
				throw new ArgumentException("Invalid data size.");
			}

			bLength = data[offset++];
			bDescriptorType = data[offset++];
			// Little-endian: the first byte read is the low byte. C# evaluates the operands left
			// to right, so bytes 0x20, 0x01 give 0x0120 = 288.
			wTotalLength = (ushort)(data[offset++] + (data[offset++] << 8));
			bNumInterfaces = data[offset++];
			bConfigurationValue = data[offset++];
			iConfiguration = data[offset++];
			bmAttributes = data[offset++];
			MaxPower = data[offset++];
		}


		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			sb.AppendLine("USB configuration descriptor:");
			sb.AppendLine("-----------------------------");
			sb.Append("-bLength            : ");
			sb.Append(bLength);
			sb.AppendLine();
			// Only bDescriptorType and bmAttributes are printed as two-digit lowercase hex. The
			// other fields are printed in decimal.
			sb.Append("-bDescriptorType    : 0x");
			sb.Append(bDescriptorType.ToString("x2"));
			sb.AppendLine();
			sb.Append("-wTotalLength       : ");
			sb.Append(wTotalLength);
			sb.AppendLine();
			sb.Append("-bNumInterfaces     : ");
			sb.Append(bNumInterfaces);
			sb.AppendLine();
			sb.Append("-bConfigurationValue: ");
			sb.Append(bConfigurationValue);
			sb.AppendLine();
			sb.Append("-iConfiguration     : ");
			sb.Append(iConfiguration);
			sb.AppendLine();
			sb.Append("-bmAttributes       : 0x");
			sb.Append(bmAttributes.ToString("x2"));
			sb.AppendLine();
			sb.Append("-MaxPower           : ");
			sb.Append(MaxPower);
			sb.AppendLine();

			return sb.ToString();
		}
	}
}
