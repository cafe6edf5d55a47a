/*
 * Base for writes: keeps the caller's data array itself as the buffer and sets the byte count from
 * its length.
 */
namespace CableInterface.Serial.BitBang
{
			public abstract class OverlappedWrite : OverlappedIO
			{
				protected uint p_BaudRate;
				public uint BaudRate {
					get {
						return p_BaudRate;
					}
				}
				public OverlappedWrite(byte[] data, uint BaudRate) : base() {
					p_BaudRate = BaudRate;
					p_buf = data;
					p_BytesToTransfer = (uint)p_buf.Length;
					p_BytesTransferred = 0;
				}
			}
			
}
