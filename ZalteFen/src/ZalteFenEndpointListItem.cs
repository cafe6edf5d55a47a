using System;

namespace ZalteFen
{
	/// <summary>
	/// Represents an WinUSB endpoint.
	/// </summary>
	public class ZalteFenEndpointListItem
	{
        private USBEndpointDescriptor epDscr;
  

		/// <summary>
		/// Returns the endpoint descriptor.
		/// </summary>
		public USBEndpointDescriptor Descriptor
		{
			get
			{
				return this.epDscr;
			}
		}

		/// <summary>
		/// Returns the endpoint type.
		/// </summary>
		public USBEndpointType Type
		{
			get
			{
				// The low two bits of bmAttributes hold the transfer type; higher bits are ignored
				// here.
				return (USBEndpointType)(this.epDscr.bmAttributes & 0x03);
			}
		}

		/// <summary>
		/// Returns the endpoint direction.
		/// </summary>
		public USBEndpointDirection Direction
		{
			get
			{
				// Bit 7 of bEndpointAddress clear means OUT, set means IN, so 0x82 is IN endpoint
				// 2.
				if ((this.epDscr.bEndpointAddress & 0x80) == 0)
				{
					return USBEndpointDirection.OUT;
				}

				return USBEndpointDirection.IN;
			}
		}


		internal ZalteFenEndpointListItem(USBEndpointDescriptor epDscr)
		{
			this.epDscr = epDscr;
		}
	}
}
