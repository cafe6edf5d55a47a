using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZalteFen
{
	/// <summary>
	/// Base class of the endpoint objects of a ZalteFenDevice. BeginTransfer and FinishTransfer do
	/// bulk and interrupt transfers on this endpoint's own address; the control and isochronous
	/// endpoints override them.
	/// </summary>
	public abstract class ZalteFenEndpoint
	{
		// The device the endpoint belongs to
		protected ZalteFenDevice usbDevice;

		// Transfers that were started and not finished yet
		protected List<ZalteFenTransfer> pendingTransfers = new List<ZalteFenTransfer>();

		private ZalteFenEndpointListItem endpointData;

		/// <summary>
		/// Gets the endpoint descriptor.
		/// </summary>
		public USBEndpointDescriptor Descriptor
		{
			get
			{
				return this.endpointData.Descriptor;
			}
		}

		/// <summary>
		/// Gets the endpoint direction.
		/// </summary>
		public USBEndpointDirection Direction
		{
			get
			{
				return this.endpointData.Direction;
			}
		}


		internal ZalteFenEndpoint(ZalteFenDevice usbDevice, ZalteFenEndpointListItem endpointData)
		{
			this.usbDevice = usbDevice;
			this.endpointData = endpointData;
		}

		/// <summary>
		/// Begins a data transfer; the buffer is pinned until the transfer is finished.
		/// </summary>
		public virtual bool BeginTransfer(byte[] data, int offset, int len, ZalteFenTransfer transferData)
		{
			return BeginDataTransfer(data, offset, len, transferData, false, new GCHandle());
		}

		/// <summary>
		/// Begins a data transfer on a buffer the caller has pinned with gcHandle.
		/// </summary>
		public virtual bool BeginTransfer(byte[] data, int offset, int len, ZalteFenTransfer transferData,
			GCHandle gcHandle)
		{
			return BeginDataTransfer(data, offset, len, transferData, true, gcHandle);
		}

		/// <summary>
		/// Finishes a completed transfer.
		/// </summary>
		public virtual void FinishTransfer(ZalteFenTransfer transferData)
		{
			// Parameter validation
			if (transferData == null) throw new ArgumentNullException("transferData");
			if (transferData.TransferState != USBTransferState.Pending) throw new ZalteFenTransferException("Invalid transfer state.");
			if (!transferData.CompletionEvent.WaitOne(0, false)) throw new ZalteFenTransferException("The transfer has not finished yet.");

			CompleteTransfer(transferData, usbDevice.DeviceHandle);
		}

		/// <summary>
		/// Cancels the outstanding I/O of the device and finishes every pending transfer of this
		/// endpoint once it has completed. The handle is passed in, as the device is being disposed.
		/// </summary>
		internal void AbortAndFinishPendingTransfers(IntPtr deviceHandle)
		{
			ZalteFenTransfer[] transfers;

			Win32API.CancelIo(deviceHandle);
			lock (pendingTransfers)
			{
				transfers = pendingTransfers.ToArray();
			}
			foreach (ZalteFenTransfer transferData in transfers)
			{
				transferData.CompletionEvent.WaitOne();
				CompleteTransfer(transferData, deviceHandle);
			}
		}

		// Same checks and flow as the control endpoint, but on this endpoint's address.
		private bool BeginDataTransfer(byte[] data, int offset, int len, ZalteFenTransfer transferData,
			bool isPinned, GCHandle gcHandle)
		{
			// Parameter validation
			if (offset < 0) throw new ArgumentOutOfRangeException("offset", "Offset must be non-negative.");
			if (len < 0) throw new ArgumentOutOfRangeException("len", "Length must be non-negative.");
			if (transferData == null) throw new ArgumentNullException("transferData");
			if (data == null && len != 0) throw new ArgumentNullException("data");
			if (data != null && data.Length < offset + len) throw new ArgumentException("Data buffer is too small.");

			// Validate the transfer-data
			if (transferData.TransferState == USBTransferState.Pending) throw new ZalteFenTransferException("Invalid transfer state.");
			if (transferData.EndpointAddress != Descriptor.bEndpointAddress) throw new ZalteFenTransferException("Invalid endpoint address.");
			if (data == null && Direction == USBEndpointDirection.IN) throw new ZalteFenTransferException("In case of an IN transfer the data buffer must be non-null.");

			// Begin the transfer
			lock (pendingTransfers)
			{
				transferData.Reinitialize();
				transferData.SetupPacket.wLength = (ushort)len;

				int r, br;
				IntPtr dataPtr = IntPtr.Zero;
				if (data != null)
				{
					dataPtr = isPinned ? gcHandle.AddrOfPinnedObject() : transferData.LockAndGetPointer(data);
					dataPtr = (IntPtr)((long)dataPtr + offset);
				}

				r = Win32API.DeviceIoControl(usbDevice.DeviceHandle, 0x22002Fu, transferData.UnmanagedPointer,
					ZalteFenTransfer.Size, dataPtr, len, out br, transferData.Overlapped.UnmanagedPointer);

				// The request must have been queued; anything else counts as an error.
				if (r != 0 || Marshal.GetLastWin32Error() != Win32API.ERROR_IO_PENDING)
				{
					transferData.TransferState = USBTransferState.Error;
					transferData.Unlock();
					return false;
				}

				transferData.TransferState = USBTransferState.Pending;
				pendingTransfers.Add(transferData);
			}
			return true;
		}

		// Reads the result of a completed transfer and sets its final state.
		private void CompleteTransfer(ZalteFenTransfer transferData, IntPtr deviceHandle)
		{
			lock (pendingTransfers)
			{
				int br;
				Win32API.GetOverlappedResult(deviceHandle, transferData.Overlapped.UnmanagedPointer, out br, 0);
				transferData.TransferredBytes = br;

				pendingTransfers.Remove(transferData);
				transferData.Unlock();

				if (transferData.NtStatus == 0)
				{
					transferData.TransferState = USBTransferState.Completed;
				}
				else
				{
					transferData.TransferState = USBTransferState.Error;
				}
			}
		}
	}
}
