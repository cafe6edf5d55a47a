using System;
using CableInterface.Serial;
using CableInterface.Serial.BitBang;
using ZalteFen;

namespace Teltarex
{
    /// <summary>
    /// A Teltarex cable on an opened ZalteFenDevice. Its bit-bang data is written on the device's
    /// bulk OUT endpoint.
    /// </summary>
    public class TeltarexCable
    {
        ZalteFenEndpoint writeEndpoint;

        public TeltarexCable(ZalteFenDevice theDevice)
        {
            for (int i = 0; i < theDevice.EndpointCount && writeEndpoint == null; i++)
            {
                if (theDevice[i] is ZalteFenBulkEndpoint && theDevice[i].Direction == USBEndpointDirection.OUT)
                {
                    writeEndpoint = theDevice[i];
                }
            }
        }

        // Returns the write operation; the caller runs it with StartIO and WaitForIO.
        public OverlappedWrite write(byte[] data, UInt32 BaudRate)
        {
            return new TeltarexOverlappedWrite(this, data, BaudRate);
        }

        // Starts a transfer of the whole buffer on the bulk OUT endpoint.
        public ZalteFenTransfer BeginWriteTransfer(byte[] data)
        {
            ZalteFenTransfer transfer = new ZalteFenTransfer();
            transfer.EndpointAddress = writeEndpoint.Descriptor.bEndpointAddress;
            if (!writeEndpoint.BeginTransfer(data, 0, data.Length, transfer))
            {
                transfer.Dispose();
                throw new CableException("Unable to start the write transfer.");
            }
            return transfer;
        }

        // Waits for the transfer to complete and finishes it; returns the bytes transferred.
        public UInt32 WaitForWriteTransfer(byte[] data, ZalteFenTransfer transfer)
        {
            transfer.CompletionEvent.WaitOne();
            writeEndpoint.FinishTransfer(transfer);

            USBTransferState state = transfer.TransferState;
            UInt32 bytesTransferred = (UInt32)transfer.TransferredBytes;
            transfer.Dispose();
            if (state != USBTransferState.Completed)
            {
                throw new CableException("The write transfer failed.");
            }
            return bytesTransferred;
        }
    }
}
