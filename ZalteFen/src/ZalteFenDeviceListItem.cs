using System;
using System.Collections.Generic;
using PnPMessage;


namespace ZalteFen
{
	/// <summary>
	/// Represents an attached USB device.
	/// </summary>
	///
	public class ZalteFenDeviceListItem
	{
		private Guid driverGuid;
		private String symbolicLink;
		private List<ZalteFenInterfaceListItem> interfaceList;
		private USBDeviceDescriptor devDscr;
		private USBConfigurationDescriptor cfgDscr;
		
		private int alternateSettingCount;
		private bool isRemoteWakeupCapable;
		private bool isHighSpeed;
		private bool isSelfPowered;

		private String manufacturerName = "n.a.";
		private String productName = "n.a.";
		private String serialNumber = "n.a.";
		private String configurationDescription = "n.a.";
		private String friendlyName = "n.a.";

		/// <summary>
		/// Returns the driver GUID.
		/// </summary>
		public Guid DriverGuid
		{
			get
			{
				return this.driverGuid;
			}
		}

		/// <summary>
		/// Returns the symbolic link associated with the device.
		/// </summary>
		public String SymbolicLink
		{
			get
			{
				// Returns a copy so callers cannot share the stored string instance.
				return String.Copy(this.symbolicLink);
			}
		}

		/// <summary>
		/// Returns the USB device descriptor.
		/// </summary>
		public USBDeviceDescriptor DeviceDescriptor
		{
			get
			{
				return this.devDscr;
			}
		}

		/// <summary>
		/// Returns the USB configuration descriptor.
		/// </summary>
		public USBConfigurationDescriptor ConfigurationDescriptor
		{
			get
			{
				return this.cfgDscr;
			}
		}

		/// <summary>
		/// Returns the number of interfaces (alternate settings).
		/// </summary>
		public int AlternateSettingCount
		{
			get
			{
				return this.alternateSettingCount;
			}
		}

		/// <summary>
		/// Returns a string describing the device vendor.
		/// </summary>
		public String ManufacturerName
		{
			get
			{
				return this.manufacturerName;
			}
		}

		/// <summary>
		/// Returns a string describing the device.
		/// </summary>
		public String ProductName
		{
			get
			{
				return this.productName;
			}
		}

		/// <summary>
		/// Returns a string containing the serial number of the device.
		/// </summary>
		public String SerialNumber
		{
			get
			{
				return this.serialNumber;
			}
		}

		/// <summary>
		/// Returns a string describing the active configuration.
		/// </summary>
		public String ConfigurationDescription
		{
			get
			{
				return this.configurationDescription;
			}
		}

		/// <summary>
		/// Returns the friendly name of the device.
		/// </summary>
		public String FriendlyName
		{
			get
			{
				return this.friendlyName;
			}
		}

		/// <summary>
		/// Tests whether the device supports remote wake-up functionality.
		/// </summary>
		public bool IsRemoteWakeupCapable
		{
			get
			{
				return this.isRemoteWakeupCapable;
			}
		}

		/// <summary>
		/// Tests whether the device supports high-speed.
		/// </summary>
		public bool IsHighSpeed
		{
			get
			{
				return this.isHighSpeed;
			}
		}

		/// <summary>
		/// Tests whether the device is self-powered.
		/// </summary>
		public bool IsSelfPowered
		{
			get
			{
				return this.isSelfPowered;
			}
		}

		/// <summary>
		/// Provides access to the interfaces (alternate settings).
		/// </summary>
		public ZalteFenInterfaceListItem this[byte altSetting]
		{
			get
			{
                // Linear search returning the first entry whose bAlternateSetting matches;
                // duplicates after it are never reached and a missing setting yields null.
                for (int i = 0; i < this.interfaceList.Count; i++)
                {
                    ZalteFenInterfaceListItem item = this.interfaceList[i];

					// test if alternate setting is present
					if (item.Descriptor.bAlternateSetting == altSetting)
					{
						return item;
					}
                }
	
				return null;
            }
		}

				
		/// <summary>
		/// Builds the device entry from descriptors already read; string descriptors are fetched
		/// only for non-zero indices, so a zero index keeps the "n.a." default.
		/// </summary>
		internal ZalteFenDeviceListItem(Guid driverGuid, String symbolicLink,
			USBDeviceDescriptor devDscr, USBConfigurationDescriptor cfgDscr,
			IntPtr handle, UInt16 langId)
		{
			Object obj;
			int Ret;
			UInt32 data = 0;
			int bytesReturned;
            this.driverGuid = driverGuid;
			this.symbolicLink = symbolicLink;
			this.devDscr = devDscr;
			this.cfgDscr = cfgDscr;

			// get device descriptor data
			if(devDscr.iManufacturer != 0)
			{
				this.manufacturerName = ZalteFenUtils.GetStringDescriptor(handle,
					devDscr.iManufacturer, langId);
			}

			if(devDscr.iProduct != 0)
			{
				this.productName = ZalteFenUtils.GetStringDescriptor(handle,
					devDscr.iProduct, langId);
			}

			// get serial number
			if(devDscr.iSerialNumber != 0)
			{
				this.serialNumber = ZalteFenUtils.GetStringDescriptor(handle,
					devDscr.iSerialNumber, langId);
			}

			// get configuration description
			if(cfgDscr.iConfiguration != 0)
			{
				this.configurationDescription = ZalteFenUtils.GetStringDescriptor(handle,
					cfgDscr.iConfiguration, langId);
			}

            // get friendly name
            obj = PnPMessage.SymbolicLink.GetDeviceRegistryValue(symbolicLink, null, "DeviceDesc");
            // The registry value may be absent; the friendly name then stays "n.a.".
            if (obj != null)
            {
                this.friendlyName = (String)obj;
            }
            
			// Queries a 32-bit capability mask through the same buffer for input and output; a
			// zero return means failure and aborts construction with an exception.
			Ret = Win32API.DeviceIoControl(handle, 0x220008u,
				ref data, sizeof(UInt32), ref data, sizeof(UInt32), out bytesReturned,
				IntPtr.Zero);

            // test if call failed
			if(Ret == 0)
			{
				throw new ZalteFenException("Unable to query the device capabilities.");
			}

			// check for remote wake-up capabilities
			if((data & 0x01) != 0)
			{
				this.isRemoteWakeupCapable = true;
			}

			// check for high-speed capability
			if((data & 0x02) != 0)
			{
				this.isHighSpeed = true;
			}

			// check for self-powered capability
			if((data & 0x04) != 0)
			{
				this.isSelfPowered = true;
			}

             // create the interface list
			this.interfaceList = new List<ZalteFenInterfaceListItem>();
		}


		/// <summary>
		/// Each added entry counts as one alternate setting, so AlternateSettingCount always equals
		/// the number of entries added.
		/// </summary>
		internal ZalteFenInterfaceListItem Add(USBInterfaceDescriptor ifDscr,
			IntPtr handle, UInt16 langId)
		{
            ZalteFenInterfaceListItem item;

			// create new interface list item
			item = new ZalteFenInterfaceListItem(ifDscr, handle, langId);
						
			// add item to list
			this.interfaceList.Add(item);
			this.alternateSettingCount++;

			return item;
		}
	}
}
