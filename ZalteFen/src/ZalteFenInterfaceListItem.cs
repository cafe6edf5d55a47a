using System;
using System.Collections.Generic;

namespace ZalteFen
{
	/// <summary>
	/// Represents an interface alternate setting.
	/// </summary>
	public class ZalteFenInterfaceListItem
	{
		private List<ZalteFenEndpointListItem> endpointList;
		private USBInterfaceDescriptor ifDscr;
		private String description = "n.a.";


		/// <summary>
		/// Returns the interface descriptor.
		/// </summary>
		public USBInterfaceDescriptor Descriptor
		{
			get
			{
				return this.ifDscr;
			}
		}

		/// <summary>
		/// Returns the interface description.
		/// </summary>
		public String Description
		{
			get
			{
				return this.description;
			}
		}

		/// <summary>
		/// Returns an item corresponding to the specified endpoint.
		/// </summary>
		/// <param name="i">Index of the endpoint to retrieve.</param>
		/// <returns>The corresponding endpoint entry.</returns>
		public ZalteFenEndpointListItem this[int i]
		{
			get
			{
				// test for invalid index
				if (((i < 0) || (i >= this.endpointList.Count)))
				{
					return null;
				}

				return this.endpointList[i];
			}
		}

		/// <summary>
		/// Returns an endpoint matching the specified address and transfer direction.
		/// </summary>
		/// <param name="address">The address of the endpoint.</param>
		/// <param name="dir">The transfer direction.</param>
		/// <returns>The matching endpoint if successful, null otherwise.</returns>
		public ZalteFenEndpointListItem this[byte address, USBEndpointDirection dir]
		{
			get
			{
                for (int i = 0; i < this.endpointList.Count; i++)
				{
                    ZalteFenEndpointListItem item = this.endpointList[i];

					// test endpoint address
					if (((item.Descriptor.bEndpointAddress & 0x7F) == (address & 0x7F)
						&& (item.Direction == dir)))
					{
						return item;
					}
				}


				return null;
			}
		}


		/// <summary>
		/// A zero iInterface index keeps the "n.a." description without querying the device.
		/// </summary>
		internal ZalteFenInterfaceListItem(USBInterfaceDescriptor ifDscr,
			IntPtr handle, UInt16 langId)
		{
			this.ifDscr = ifDscr;

			// get description
			if(ifDscr.iInterface != 0)
			{
				this.description = ZalteFenUtils.GetStringDescriptor(handle,
					ifDscr.iInterface, langId);
			}

			// create endpoint list
			this.endpointList = new List<ZalteFenEndpointListItem>();
		}

		internal ZalteFenEndpointListItem Add(USBEndpointDescriptor epDscr)
		{
            ZalteFenEndpointListItem item;

			// create new endpoint list item
			item = new ZalteFenEndpointListItem(epDscr);
						
			// add item to list
			this.endpointList.Add(item);

			return item;
		}
	}
}
