/*
 * Base for reads: allocates a buffer sized to the requested byte count; subclasses return the
 * data.
 */
using System;

namespace CableInterface.Serial.BitBang
{
	public abstract class OverlappedRead : OverlappedIO
	{
		public OverlappedRead(int bytesToRead) : base() {
			p_BytesToTransfer = (uint)bytesToRead;
			p_BytesTransferred = 0;
			p_buf = new byte[p_BytesToTransfer];
		}
		public abstract Byte[] getData();
	}
	
}
