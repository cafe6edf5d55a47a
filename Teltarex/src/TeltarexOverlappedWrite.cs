/*
 * Performs a write in two steps over the cable: StartIO begins the transfer and keeps its handle,
 * and WaitForIO blocks on that handle, then records the bytes written and the end tick. StartIO
 * must run first.
 */
using System;
using CableInterface.Serial.BitBang;

namespace Teltarex
{
    class TeltarexOverlappedWrite : OverlappedWrite
    {
        TeltarexCable theCable;
        /// <summary>
        /// Transfer handle set by StartIO; null until it runs.
        /// </summary>
        ZalteFen.ZalteFenTransfer wrTransfer;

        public TeltarexOverlappedWrite(TeltarexCable theCable, byte[] data, UInt32 BaudRate) : base(data, BaudRate)
        {
            this.theCable = theCable;
        }

        public override void StartIO()
        {
            p_Started = true;
            IOStart = DateTime.Now.Ticks;
            try
            {
                wrTransfer = theCable.BeginWriteTransfer(p_buf);
            }
            catch (Exception e)
            {
                throw new CableInterface.Serial.CableException(e.Message);
            }
        }

        public override void WaitForIO()
        {
            // Repeat calls after completion return at once, keeping the first byte count and end
            // time.
            if (p_Complete) return;

            try
            {
                this.p_BytesTransferred = theCable.WaitForWriteTransfer(p_buf, wrTransfer);
            }
            catch (Exception e)
            {
                throw new CableInterface.Serial.CableException(e.Message);
            }

            p_Complete = true;
            IOEnd = DateTime.Now.Ticks;
        }
    }
}
