using System;
using System.Runtime.InteropServices;

namespace ZalteFen
{
	/// <summary>
	/// Represents a USB control transfer setup packet.
	/// </summary>
	public class USBSetupPacket
	{
		/// <summary>
		/// Views eight bytes of unmanaged memory at ptr+offset; the owner of ptr must keep it
		/// allocated while this object is used.
		/// </summary>
		private IntPtr ptr;
		private int offset;

		/// <summary>
		/// Specifies the transfer direction.
		/// </summary>
		public USBTransferDirection Direction
		{
			set
			{
                byte data;

                data = Marshal.ReadByte(this.ptr, this.offset);
				// Only bit 7 of bmRequestType is replaced; type and recipient bits are kept.
				data &= 0x7F;
				data |= (byte)((byte)value << 7);
				Marshal.WriteByte(this.ptr, this.offset, data);
			}

			internal get
			{
				return (USBTransferDirection)((Marshal.ReadByte(this.ptr, this.offset) & 0x80) >> 7);
			}
		}

		/// <summary>
		/// Specifies the request type.
		/// </summary>
		public USBRequestType RequestType
		{
			set
			{
                byte data;

                data = Marshal.ReadByte(this.ptr, this.offset);
				// Clears bits 5-6 and inserts the two low bits of the request type, leaving
				// direction and recipient untouched.
				data &= 0x9F;
				data |= (byte)((((byte)value & 0x03) << 5));
				Marshal.WriteByte(this.ptr, this.offset, data);
			}
		}

		/// <summary>
		/// Specifies the request target.
		/// </summary>
		public Recipient Recipient
		{
			set
			{
                byte data;

                data = Marshal.ReadByte(this.ptr, this.offset);
				// Recipient occupies bits 0-1 here; bits 2-4 are preserved.
				data &= 0xFC;
				data |= (byte)((byte)value & 0x03);
				Marshal.WriteByte(this.ptr, this.offset, data);
			}
		}

		/// <summary>
		/// The request type.
		/// </summary>
		public byte bmRequestType
		{
			set
			{
				Marshal.WriteByte(this.ptr, this.offset, value);
			}
		}

		/// <summary>
		/// The request being performed.
		/// </summary>
		public byte bRequest
		{
			set
			{
				Marshal.WriteByte(this.ptr, this.offset + 1, value);
			}
		}

		/// <summary>
		/// The specified value that varies according to request.
		/// </summary>
		public UInt16 wValue
		{
			set
			{
				// Multi-byte fields are written in machine byte order at offsets 2, 4 and 6.
				Marshal.WriteInt16(this.ptr, this.offset + 2, (short)value);
			}
		}

		/// <summary>
		/// The specified value that varies according to request.
		/// </summary>
		public UInt16 wIndex
		{
			set
			{
				Marshal.WriteInt16(this.ptr, this.offset + 4, (short)value);
			}
		}

		/// <summary>
		/// The number of bytes to transfer if there is a data stage.
		/// </summary>
		internal UInt16 wLength
		{
			set
			{
				Marshal.WriteInt16(this.ptr, this.offset + 6, (short)value);
			}
		}


		/// <summary>
		/// Needed space for the unmanaged data structure in bytes.
		/// </summary>
		public static int Size
		{
			get
			{
				return 8;
			}
		}


		internal USBSetupPacket(IntPtr ptr, int offset)
		{
			this.ptr = ptr;
			this.offset = offset;
		}
	}
}
