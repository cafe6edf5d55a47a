using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZalteFen
{
  /// <summary>
  /// Summary description for ZalteFenControlEndpoint.
  /// </summary>
  public class ZalteFenControlEndpoint : ZalteFenEndpoint
  {
    internal ZalteFenControlEndpoint(ZalteFenDevice usbDevice, ZalteFenEndpointListItem endpointData)
      : base(usbDevice, endpointData)
    {
    }

    /// <summary>
    /// Begins a Control-Endpoint data transfer.
    /// </summary>
    /// <param name="data">Buffer for the transferred data (null not allowed).</param>
    /// <param name="offset">Start offset in the buffer.</param>
    /// <param name="len">Length of the transferred data.</param>
    /// <param name="transferData">Transfer-object.</param>
    unsafe public override bool BeginTransfer(byte[] data, int offset, int len, ZalteFenTransfer transferData)
    {
      // Parameter validation
      if (offset < 0) throw new ArgumentOutOfRangeException("offset", "Offset must be non-negative.");
      if (len < 0) throw new ArgumentOutOfRangeException("len", "Length must be non-negative.");
      if (transferData == null) throw new ArgumentNullException("transferData");
      if (data == null && len != 0) throw new ArgumentNullException("data");
      // For example, with a 64-byte buffer, offset 60 and len 8 ask for 68 bytes and are rejected.
      if (data != null && data.Length < offset + len) throw new ArgumentException("Data buffer is too small.");

      // Validate the transfer-data
      if (transferData.TransferState == USBTransferState.Pending) throw new ZalteFenTransferException("Invalid transfer state.");
      // Control transfers are only valid on endpoint address 0.
      if (transferData.EndpointAddress != 0) throw new ZalteFenTransferException("Invalid endpoint address.");
      // A host-to-device request may have no data stage, so data can be null there, but an IN
      // request needs somewhere to write.
      if (data == null && transferData.SetupPacket.Direction == USBTransferDirection.DeviceToHost) throw new ZalteFenTransferException("In case of an IN transfer the data buffer must be non-null.");

      // Begin the transfer
      lock (pendingTransfers)
      {
        // Prepare the transfer-object
        transferData.Reinitialize();

        // Setup the request-header
        transferData.SetupPacket.wLength = (ushort)len;

        // Generate an I/O-call
        int r, br;
        IntPtr dataPtr;
        r = 0;
        br = 0;

        if (data != null)
          dataPtr = (IntPtr)((long)transferData.LockAndGetPointer(data) + offset);
        else
          dataPtr = IntPtr.Zero;

        // The transfer object acts as the input buffer, and the data area is the output buffer for
        // both directions.
        r = Win32API.DeviceIoControl(usbDevice.DeviceHandle, 0x22002Fu, transferData.UnmanagedPointer,
          ZalteFenTransfer.Size, dataPtr, len, out br, transferData.Overlapped.UnmanagedPointer);

        // The request must have been queued; anything else counts as an error.
        if (r != 0 || Marshal.GetLastWin32Error() != Win32API.ERROR_IO_PENDING)
        {
          transferData.TransferState = USBTransferState.Error;
          transferData.Unlock();
          return false;
        }
        else
        {
          transferData.TransferState = USBTransferState.Pending;
          pendingTransfers.Add(transferData);
        }
      }
      return true;
    }

    /// <summary>
    /// Begins a Control-Endpoint data transfer.
    /// </summary>
    /// <param name="data">Buffer for the transferred data.</param>
    /// <param name="transferData">Transfer-object.</param>
    unsafe public override bool BeginTransfer(byte[] data, int offset, int len, ZalteFenTransfer transferData,
      System.Runtime.InteropServices.GCHandle gcHandle)
    {
      // Parameter validation
      if (offset < 0) throw new ArgumentOutOfRangeException("offset", "Offset must be non-negative.");
      if (len < 0) throw new ArgumentOutOfRangeException("len", "Length must be non-negative.");
      if (transferData == null) throw new ArgumentNullException("transferData");
      if (data == null && len != 0) throw new ArgumentNullException("data");
      if (data != null && data.Length < offset + len) throw new ArgumentException("Data buffer is too small.");

      // Validate the transfer-data
      if (transferData.TransferState == USBTransferState.Pending) throw new ZalteFenTransferException("Invalid transfer state.");
      if (transferData.EndpointAddress != 0) throw new ZalteFenTransferException("Invalid endpoint address.");
      if (data == null && transferData.SetupPacket.Direction == USBTransferDirection.DeviceToHost) throw new ZalteFenTransferException("In case of an IN transfer the data buffer must be non-null.");

      // Begin the transfer
      lock (pendingTransfers)
      {
        // Prepare the transfer-object
        transferData.Reinitialize();

        // Setup the request-header
        transferData.SetupPacket.wLength = (ushort)len;

        // Generate an I/O-call
        int r, br;
        IntPtr dataPtr;
        r = 0;
        br = 0;

        if (data != null)
          dataPtr = (IntPtr)((long)gcHandle.AddrOfPinnedObject() + offset);
        else
          dataPtr = IntPtr.Zero;

        r = Win32API.DeviceIoControl(usbDevice.DeviceHandle, 0x22002Fu, transferData.UnmanagedPointer,
          ZalteFenTransfer.Size, dataPtr, len, out br, transferData.Overlapped.UnmanagedPointer);

        // The request must have been queued; anything else counts as an error.
        if (r != 0 || Marshal.GetLastWin32Error() != Win32API.ERROR_IO_PENDING)
        {
          transferData.TransferState = USBTransferState.Error;
          return false;
        }
        else
        {
          transferData.TransferState = USBTransferState.Pending;
          pendingTransfers.Add(transferData);
        }
      }
      return true;
    }

    /// <summary>
    /// Finishes a pending transfer.
    /// </summary>
    /// <param name="transferData">Transfer-object.</param>
    public override void FinishTransfer(ZalteFenTransfer transferData)
    {
      // Parameter validation
      if (transferData == null) throw new ArgumentNullException("transferData");
      if (transferData.TransferState != USBTransferState.Pending) throw new ZalteFenTransferException("Invalid transfer state.");
      if (!transferData.CompletionEvent.WaitOne(0, false)) throw new ZalteFenTransferException("The transfer has not finished yet.");

      // Finish the transfer
      lock (pendingTransfers)
      {
        // Determine the number of transferred bytes
        int br;
        br = 0;
        Win32API.GetOverlappedResult(usbDevice.DeviceHandle, transferData.Overlapped.UnmanagedPointer, out br, 0);
        // A failed GetOverlappedResult leaves br at 0.
        transferData.TransferredBytes = br;

        // Clean up internal records
        pendingTransfers.Remove(transferData);
        // Unlock runs for both overloads. For the gcHandle overload it depends on Unlock
        // tolerating a transfer that was never locked.
        transferData.Unlock();

        // Determine the host-side status for the transfer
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
