using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using PnPMessage;

namespace ZalteFen
{
	/// <summary>
	/// Wraps one opened device handle together with its enumerated data, the control endpoint and
	/// the endpoint objects of the currently selected alternate setting. Every public member except
	/// the IsRemoved setter throws ObjectDisposedException once Dispose has run.
	/// </summary>
	public class ZalteFenDevice : IDisposable
	{
		/// <summary>
		/// This event is raised when the USB-device is removed.
		/// </summary>
		public event ZalteFenDeviceRemovedDelegate DeviceRemoved;

		/// <summary>
		/// Handle to the USB-device.
		/// </summary>
		internal IntPtr DeviceHandle
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceHandle;
			}
		}

		/// <summary>
		/// Gets the GUID of the Belvavio-driver.
		/// </summary>
		public Guid DriverGuid
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceData.DriverGuid;
			}
		}

		/// <summary>
		/// Gets the symbolic linkname of the USB device.
		/// </summary>
		public string SymbolicLink
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceData.SymbolicLink;
			}
		}

		/// <summary>
		/// Gets the device-descriptor of the connected USB device.
		/// </summary>
		public USBDeviceDescriptor DeviceDescriptor
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceData.DeviceDescriptor;
			}
		}

		/// <summary>
		/// Gets the configuration-descriptor of the connected USB device.
		/// </summary>
		public USBConfigurationDescriptor ConfigurationDescriptor
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceData.ConfigurationDescriptor;
			}
		}

		/// <summary>
		/// Gets the name of the manufacturer.
		/// </summary>
		public string ManufacturerName
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceData.ManufacturerName;
			}
		}

		/// <summary>
		/// Gets the name of the device.
		/// </summary>
		public string ProductName
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceData.ProductName;
			}
		}

		/// <summary>
		/// Gets the serial-number of the device.
		/// </summary>
		public string SerialNumber
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceData.SerialNumber;
			}
		}

		/// <summary>
		/// Gets the user-defined device-name.
		/// </summary>
		public string FriendlyName
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceData.FriendlyName;
			}
		}

		/// <summary>
		/// Gets the description of the device-configuration.
		/// </summary>
		public string ConfigurationDescription
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceData.ConfigurationDescription;
			}
		}

		/// <summary>
		/// Gets a flag indicating whether the device supports remote wake-up.
		/// </summary>
		public bool IsRemoteWakeupCapable
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceData.IsRemoteWakeupCapable;
			}
		}

		/// <summary>
		/// Gets a flag indicating whether the device is high-speed.
		/// </summary>
		public bool IsHighSpeed
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceData.IsHighSpeed;
			}
		}

		/// <summary>
		/// Gets a flag indicating whether the device is self-powered.
		/// </summary>
		public bool IsSelfPowered
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceData.IsSelfPowered;
			}
		}

		/// <summary>
		/// Gets a flag indicating whether the device has been removed.
		/// </summary>
		public bool IsRemoved
		{
			get
			{
				// The lock pairs this read with the setter, which runs on the thread that delivers
				// PnP events.
				lock (lockObject)
				{
					if (isDisposed != 0) throw new ObjectDisposedException(ToString());

					return isRemoved;
				}
			}
			internal set
			{
				lock (lockObject)
				{
					isRemoved = value;
				}
			}
		}

		/// <summary>
		/// Gets the version-number of the device-driver.
		/// </summary>
		public uint DriverVersion
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return driverVersion;
			}
		}

		/// <summary>
		/// Gets the currently selected interface-descriptor of the device.
		/// </summary>
		public USBInterfaceDescriptor CurrentInterfaceDescriptor
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return currentInterfaceData.Descriptor;
			}
		}

		/// <summary>
		/// Gets the description of the currently selected interface-alternate setting.
		/// </summary>
		public string CurrentInterfaceDescription
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return currentInterfaceData.Description;
			}
		}

		/// <summary>
		/// Gets the number of alternate settings that are defined for the first interface.
		/// </summary>
		public int AlternateSettingCount
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return deviceData.AlternateSettingCount;
			}
		}

		/// <summary>
		/// Gets or sets the selected alternate setting for the first interface.
		/// </summary>
		public byte AlternateSetting
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return currentAlternateSetting;
			}

			// The order matters. The driver is switched first, and only then is the local state
			// updated. If the IOCTL fails, the object keeps its previous setting and endpoints.
			set
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				byte setting;
				int r, br;

				// Activate the requested alternate setting
				setting = value;
				br = 0;
				// The single byte is both input and output buffer, and its value is the requested
				// setting number.
				r = Win32API.DeviceIoControl(deviceHandle, 0x220018u, ref setting, 1, ref setting, 1, out br, IntPtr.Zero);
				if (r == 0) throw new ZalteFenDeviceException("Unable to set the alternate setting.");

				// Store the current alternate setting
				currentAlternateSetting = value;

				// Find and store the interface-data for the new alternate setting
				ZalteFenInterfaceListItem interfaceData = deviceData[value];
				// By this point the driver has already accepted the new setting and
				// currentAlternateSetting has been overwritten. A lookup miss would leave those two
				// out of step with currentInterfaceData and the endpoint list, so the device is
				// closed.
				if (interfaceData == null)
				{
					Dispose();
					throw new ZalteFenDeviceException("The alternate setting is invalid.");
				}
				currentInterfaceData = interfaceData;

				// Store the endpoints for the new alternate setting
				endpoints.Clear();
				// This loop must stay identical to the one in the constructor. Both map endpoint
				// types to classes the same way, and both reject any type outside isochronous,
				// bulk and interrupt.
				for (int i = 0; i < currentInterfaceData.Descriptor.bNumEndpoints; i++)
				{
					ZalteFenEndpointListItem endpointData = currentInterfaceData[i];

					ZalteFenEndpoint endpoint;
					switch (endpointData.Type)
					{
						case USBEndpointType.Isochronous:
							endpoint = new ZalteFenIsochronousEndpoint(this, endpointData);
							break;

						case USBEndpointType.Bulk:
							endpoint = new ZalteFenBulkEndpoint(this, endpointData);
							break;

						case USBEndpointType.Interrupt:
							endpoint = new ZalteFenInterruptEndpoint(this, endpointData);
							break;

						default:
							throw new ZalteFenDeviceException("Invalid endpoint type.");
					}

					endpoints.Add(endpoint);
				}
			}
		}

		/// <summary>
		/// Gets the control-endpoint for the device.
		/// </summary>
		public ZalteFenControlEndpoint ControlEndpoint
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return controlEndpoint;
			}
		}

		/// <summary>
		/// Gets the number of endpoints for the current alternate setting (without the control-endpoint).
		/// </summary>
		public int EndpointCount
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return endpoints.Count;
			}
		}

		/// <summary>
		/// Gets the endpoint-object with a specified index for the current alternate setting (without the control-endpoint).
		/// </summary>
		/// <param name="i">The index of the endpoint, ranging from 0 to <see cref="EndpointCount"/> - 1.</param>
		public ZalteFenEndpoint this[int i]
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				if (i < 0 || i >= endpoints.Count) throw new ZalteFenDeviceException("Invalid USB endpoint index.");

				return endpoints[i];
			}
		}

		/// <summary>
		/// Gets the endpoint-object associated with a specified endpoint-addres and transferDirection for the current alternate setting (without the control-endpoint).
		/// </summary>
		/// <param name="addr">The endpoint address.</param>
		/// <param name="dir">The transfer direction of the endpoint.</param>
		public ZalteFenEndpoint this[byte addr, USBEndpointDirection dir]
			{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				for (int i = 0; i < endpoints.Count; i++)
				{
					ZalteFenEndpoint ep = endpoints[i];

					// Only the low 7 bits of the address are compared, because the top bit carries
					// the direction. Direction is matched separately through ep.Direction. For
					// example, addr 0x81 and 0x01 both match endpoint number 1, and dir decides
					// which one is returned.
					if ((ep.Descriptor.bEndpointAddress & 0x7F) == (addr & 0x7F) && ep.Direction == dir)
					{
						return ep;
					}
				}

				// A missing endpoint raises an exception instead of returning null, so callers
				// need no null check.
				throw new ZalteFenDeviceException("Invalid USB endpoint address or direction.");
			}
		}


		/// <summary>
		/// Constructor for the USB-device.
		/// </summary>
		/// <param name="deviceData">Device data from the enumerated device.</param>
		/// <param name="pnpMsgHandler">Used for device removal events.</param>
		unsafe public ZalteFenDevice(ZalteFenDeviceListItem deviceData, PnPMessage.PnPMessageHandler pnpMsgHandler)
		{
			int r, br;
			uint ver;
			byte setting;

			// Store the device-data
			this.deviceData = deviceData;

			ver = 0;
			setting = 0;

			// Open the USB device
			deviceHandle = Win32API.CreateFile(deviceData.SymbolicLink, Win32API.GENERIC_WRITE | Win32API.GENERIC_READ, Win32API.FILE_SHARE_WRITE | Win32API.FILE_SHARE_READ,
				IntPtr.Zero, Win32API.OPEN_EXISTING, Win32API.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
			if (deviceHandle == Win32API.INVALID_HANDLE_VALUE) throw new ZalteFenDeviceException("Unable to open the USB device.");

			// Query the version of the device-driver
			br = 0;
			r = Win32API.DeviceIoControl(deviceHandle, 0x220000u, ref ver, 4, ref ver, 4, out br, IntPtr.Zero);
			if (r == 0)
			{
				Win32API.CloseHandle(deviceHandle);
				GC.SuppressFinalize(this);
				throw new ZalteFenDeviceException("Unable to query the driver version.");
			}
			// The version is compared as a packed number, where 0x20000 corresponds to version 2.0
			// according to the message below. Any lower value is rejected.
			if (ver < 0x20000u)
			{
				Win32API.CloseHandle(deviceHandle);
				GC.SuppressFinalize(this);
				throw new ZalteFenDeviceException("At least version 2.0 of the device driver is required.");
			}

			// Store the driver version
			driverVersion = ver;

			// Find out the currently selected alternate setting
			br = 0;
			// The value read here decides which interface data and endpoints are built. It must be
			// queried before the endpoint loop runs.
			r = Win32API.DeviceIoControl(deviceHandle, 0x220014u, ref setting, 1, ref setting, 1, out br, IntPtr.Zero);
			if (r == 0)
			{
				Win32API.CloseHandle(deviceHandle);
				GC.SuppressFinalize(this);
				throw new ZalteFenDeviceException("Unable to query the current alternate setting.");
			}
			currentAlternateSetting = setting;

			// Find and store the interface-data for the current alternate setting
			currentInterfaceData = deviceData[setting];
			if (currentInterfaceData == null)
			{
				Win32API.CloseHandle(deviceHandle);
				GC.SuppressFinalize(this);
				throw new ZalteFenDeviceException("The current alternate setting is invalid.");
			}

			// Create the control-endpoint for the device
			byte[] ep0Data = {7,5,0,0, deviceData.DeviceDescriptor.bMaxPacketSize0, 0, 0};
			USBEndpointDescriptor ep0Desc = new USBEndpointDescriptor(ep0Data, 0);
			ZalteFenEndpointListItem ep0HWItem = new ZalteFenEndpointListItem(ep0Desc);
			controlEndpoint = new ZalteFenControlEndpoint(this, ep0HWItem);

			// Create the endpoints for the current alternate setting
			for (int i = 0; i < currentInterfaceData.Descriptor.bNumEndpoints; i++)
			{
				ZalteFenEndpointListItem endpointData = currentInterfaceData[i];

				ZalteFenEndpoint endpoint;
				switch (endpointData.Type)
				{
					case USBEndpointType.Isochronous:
						endpoint = new ZalteFenIsochronousEndpoint(this, endpointData);
						break;

					case USBEndpointType.Bulk:
						endpoint = new ZalteFenBulkEndpoint(this, endpointData);
						break;

					case USBEndpointType.Interrupt:
						endpoint = new ZalteFenInterruptEndpoint(this, endpointData);
						break;

					default:
						// Throwing here, unlike the earlier failure paths, does not close
						// deviceHandle.
						throw new ZalteFenDeviceException("Invalid endpoint type.");
				}

				endpoints.Add(endpoint);
			}
		
			// Register the device at the device-removal event handler 			
			if(pnpMsgHandler != null)
			{
				// This is required for device-removal events
				pnpMsgHandler.RegisterDevice(deviceHandle);				
				// Register to the device-removal event that is triggered by the PnPMessage-Handler
				pnpMsgHandler.PnPEvent += new PnPEventDelegate(PnPEventHandler);
				this.pnpMsgHandler = pnpMsgHandler;
			}
		}

		// The endpoints for the current alternate-setting.
		private List<ZalteFenEndpoint> endpoints = new List<ZalteFenEndpoint>();

		// The handle to the device
		private IntPtr deviceHandle = new IntPtr(-1);

		// Device-data
		private ZalteFenDeviceListItem deviceData;

		// The control endpoint
		private ZalteFenControlEndpoint controlEndpoint;

		// The PnP-handler the device is registered at, if any
		private PnPMessage.PnPMessageHandler pnpMsgHandler;

		// The version number of the device-driver
		private uint driverVersion;

		// The currently selected alternate setting for the first interface.
		private byte currentAlternateSetting;
		
		// Interface-data for the currently selected alternate setting.
		private ZalteFenInterfaceListItem currentInterfaceData;

		// Flag indicating whether the device has been removed
		private bool isRemoved;

		// Lock-object, required for synchronization
		private object lockObject = new object();

		// Flag indicating whether the object had been disposed
		private int isDisposed;


		/// <summary>
		/// Destructor for the USB-device.
		/// </summary>
		~ZalteFenDevice()
		{
			// From the finalizer only the handle is closed. Endpoint objects are managed and may
			// already have been finalized, so they are not touched.
			Dispose(false);
		}


		/// <summary>
		/// Closes the USB-device.
		/// </summary>
		public void Close()
		{
			Dispose();
		}


		/// <summary>
		/// Resets the parent port of the device.
		/// </summary>
		unsafe public bool ResetParentPort()
		{
			if (isDisposed != 0) throw new ObjectDisposedException(ToString());

			int r, br;

			r = 0;
			br = 0;
			// This call sends no input or output buffer. A failure is reported as false rather
			// than thrown, and CyclePort does the same.
			r = Win32API.DeviceIoControl(deviceHandle, 0x220023u, IntPtr.Zero, 0, IntPtr.Zero, 0, out br, IntPtr.Zero);
			if (r == 0)
			{
				return false;
			}

			return true;
		}


		/// <summary>
		/// Notifies the parent port of the device that it should synthetically disconnect and reconnect the device.
		/// </summary>
		unsafe public bool CyclePort()
		{
			if (isDisposed != 0) throw new ObjectDisposedException(ToString());

			int r, br;

			r = 0;
			br = 0;
			r = Win32API.DeviceIoControl(deviceHandle, 0x22001Fu, IntPtr.Zero, 0, IntPtr.Zero, 0, out br, IntPtr.Zero);
			if (r == 0)
			{
				return false;
			}

			return true;
		}


		/// <summary>
		/// Gets the language-IDs of the device.
		/// </summary>
		public ushort[] GetLanguageIds()
		{
			if (isDisposed != 0) throw new ObjectDisposedException(ToString());

			// Any failure, including a thrown ZalteFenException, becomes null. Callers must treat
			// null as "not available".
			try
			{
				return ZalteFenUtils.GetLanguageIds(deviceHandle);
			}
			catch (Exception)
			{
				return null;
			}
		}


		/// <summary>
		/// Gets a USB string descriptor.
		/// </summary>
		/// <param name="index">Index of the string descriptor.</param>
		/// <param name="langId">Language-ID.</param>
		public string GetStringDescriptor(byte index, ushort langId)
		{
			if (isDisposed != 0) throw new ObjectDisposedException(ToString());
			
			// Index 0 means the descriptor has no string, so no request is sent.
			if (index == 0) return null;

			try
			{
				return ZalteFenUtils.GetStringDescriptor(deviceHandle, index, langId);
			}
			catch (Exception)
			{
				return null;
			}
		}


		/// <summary>
		/// Handler for PnP-events.
		/// </summary>
		private void PnPEventHandler(object sender, PnPEventArgs e)
		{
			// Events for other devices arrive on the same handler. Matching on the handle filters
			// them out.
			if (e.eventType == PnPEventType.Device && e.eventInformation == PnPEventInformation.Remove && e.deviceHandle == deviceHandle)
			{
				IsRemoved = true;
				RaiseDeviceRemovedEvent();
			}
		}


		/// <summary>
		/// Raises the device-removed event. 
		/// </summary>
		private void RaiseDeviceRemovedEvent()
		{
			// The delegate is copied to a local first, so a subscriber that detaches between the
			// null check and the call cannot cause a NullReferenceException.
			ZalteFenDeviceRemovedDelegate ev = DeviceRemoved;
			if (ev != null) ev(this, EventArgs.Empty);
		}

		/// <summary>
		/// Cleans up any resources allocated by the class.
		/// </summary>
		/// <param name="disposing">Flag indicating whether managed resources should be disposed.</param>
		protected virtual void Dispose(bool disposing)
		{
			// Only perform cleaning up if the object had not been disposed before
			if (Interlocked.Exchange(ref isDisposed, 1) == 0)
			{
				if (disposing)
				{
					// Leave the device-removal event handler
					if (pnpMsgHandler != null)
					{
						pnpMsgHandler.PnPEvent -= new PnPEventDelegate(PnPEventHandler);
						pnpMsgHandler.UnregisterDevice(deviceHandle);
					}

					// Abort and finish pending transfers
					controlEndpoint.AbortAndFinishPendingTransfers(deviceHandle);
					for (int i = 0; i < endpoints.Count; i++)
					{
						endpoints[i].AbortAndFinishPendingTransfers(deviceHandle);
					}
				}

				// Close the device-handle.
				Win32API.CloseHandle(deviceHandle);
			}
		}

		/// <summary>
		/// Cleans up any resources allocated by the class.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

	}
}
