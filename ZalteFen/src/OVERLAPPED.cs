using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalteFen
{
	/// <summary>
	/// Summary description for OVERLAPPED.
	/// </summary>
	class OVERLAPPED : IDisposable
	{
		// Unmanaged memory required by the object
		private IntPtr ptr;

		// Flag indicating whether the object had been disposed
		private int isDisposed;

		/// <summary>
		/// Gets or sets the Internal field in the native structure.
		/// </summary>
		public IntPtr Internal
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return Marshal.ReadIntPtr(ptr, 0);
			}

			set
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				Marshal.WriteIntPtr(ptr, 0, value);
			}
		}

		/// <summary>
		/// Gets or sets the InternalHigh field in the native structure.
		/// </summary>
		public IntPtr InternalHigh
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return Marshal.ReadIntPtr(ptr, IntPtr.Size);
			}

			set
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				Marshal.WriteIntPtr(ptr, IntPtr.Size, value);
			}
		}

		/// <summary>
		/// Gets or sets the Offset field in the native structure.
		/// </summary>
		public uint Offset
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				// Offset follows the two pointer-sized fields. On 64-bit that is byte 16, and on
				// 32-bit it is byte 8.
				return (uint)Marshal.ReadInt32(ptr, 2*IntPtr.Size);
			}
			
			set
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				Marshal.WriteInt32(ptr, 2*IntPtr.Size, (int)value);
			}
		}

		/// <summary>
		/// Gets or sets the OffsetHigh field in the native structure.
		/// </summary>
		public uint OffsetHigh
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return (uint)Marshal.ReadInt32(ptr, 2*IntPtr.Size + 4);
			}

			set
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());


				Marshal.WriteInt32(ptr, 2*IntPtr.Size + 4, (int)value);
			}
		}

		/// <summary>
		/// Gets or sets the hEvent field in the native structure.
		/// </summary>
		public IntPtr hEvent
		{
			set
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				// hEvent starts after the two pointers plus 8 bytes for Offset and OffsetHigh.
				// That is byte 24 on 64-bit and byte 16 on 32-bit.
				Marshal.WriteIntPtr(ptr, 2*IntPtr.Size + 8, value);
			}
		}

		/// <summary>
		/// Gets the required size of an OVERLAPPED structure on the host.
		/// </summary>
		public static int Size
		{
			get
			{
				// Example: 8 + 3*8 = 32 bytes on 64-bit, and 8 + 3*4 = 20 bytes on 32-bit.
				return 8 + 3*IntPtr.Size;
			}
		}

		/// <summary>
		/// Gets a pointer to the OVERLAPPED-structure.
		/// </summary>
		public IntPtr UnmanagedPointer
		{
			get
			{
				if (isDisposed != 0) throw new ObjectDisposedException(ToString());

				return ptr;
			}
		}

		/// <summary>
		/// Constructor for the OVERLAPPED-structure.
		/// </summary>
		internal OVERLAPPED()
		{
			// The memory is zeroed, because the kernel reads these fields when the structure is
			// passed to an I/O call.
			int sz = Size;
			ptr = Marshal.AllocHGlobal(sz);

			// Initialize to zero
			for (int i = 0; i < sz; i++)
				Marshal.WriteByte(ptr, i, 0);
		}

		/// <summary>
		/// Destructor of the class.
		/// </summary>
		~OVERLAPPED()
		{
			// Shares the isDisposed flag with Dispose so the memory is freed only once.
			if (Interlocked.Exchange(ref isDisposed, 1) == 0)
			{
				Marshal.FreeHGlobal(ptr);
			}
		}

		/// <summary>
		/// Cleans up the OVERLAPPED-structure.
		/// </summary>
		public void Dispose()
		{
			if (Interlocked.Exchange(ref isDisposed, 1) == 0)
			{
				Marshal.FreeHGlobal(ptr);
			}
			GC.SuppressFinalize(this);
		}
	}
}
