using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalteFen
{
	/// <summary>
	/// Represents a USB transfer.
	/// </summary>
	public class ZalteFenTransfer : System.IDisposable
	{
		/// <summary>
		/// Unmanaged block of 20 bytes: setup packet at 0-7, endpoint address at 8, NT status at
		/// 12-15, USBD status at 16-19.
		/// </summary>
		private IntPtr ptr;
		private USBSetupPacket setupPacket;
		private OVERLAPPED overlapped;
		private ManualResetEvent completionEvent;
		private USBTransferState transferState;
		private int transferredBytes;
		private bool isLocked;
		private GCHandle lockHandle;
		private int isDisposed;

		/// <summary>
		/// Provides access to the setup packet.
		/// </summary>
		public USBSetupPacket SetupPacket
		{
			get
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}
				return this.setupPacket;
			}
		}

		/// <summary>
		/// Provides access to the result of the transfer.
		/// </summary>
		internal OVERLAPPED Overlapped
		{
			get
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}
				return this.overlapped;
			}
		}

		/// <summary>
		/// Specifies the transfer endpoint to use.
		/// </summary>
		public Byte EndpointAddress
		{
			internal get
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}

				return Marshal.ReadByte(
					this.ptr, USBSetupPacket.Size);
			}

			set
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}

				Marshal.WriteByte(
					this.ptr, USBSetupPacket.Size, value);
			}
		}

		/// <summary>
		/// Returns the (generic) NT status after the transfer finished.
		/// </summary>
		public UInt32 NtStatus
		{
			get
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}

				return (UInt32)Marshal.ReadInt32(
					this.ptr, USBSetupPacket.Size + 4);
			}

			internal set
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}

				Marshal.WriteInt32(
					this.ptr, USBSetupPacket.Size + 4, (int)value);
			}
		}

		/// <summary>
		/// Returns the USBD status after the transfer finished.
		/// </summary>
		public UInt32 USBDStatus
		{
			get
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}

				return (UInt32)Marshal.ReadInt32(
					this.ptr, USBSetupPacket.Size + 8);
			}

			internal set
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}

				Marshal.WriteInt32(
					this.ptr, USBSetupPacket.Size + 8, (int)value);
			}
		}

		/// <summary>
		/// Provides the event to signal the completion of the transfer.
		/// </summary>
		public ManualResetEvent CompletionEvent
		{
			get
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}
				return this.completionEvent;
			}
		}

		/// <summary>
		/// Specifies the state of the transfer.
		/// </summary>
		public USBTransferState TransferState
		{
			get
			{

                USBTransferState val;
                lock (this.lockObject)
                {
                    // test if the object has been disposed
                    if (this.isDisposed != 0)
                    {
                        throw new ObjectDisposedException(this.ToString());
                    }

                    val = this.transferState;
                }


                return val;
			}

			internal set
			{
                lock (this.lockObject)
                {
                    // test if the object has been disposed
                    if (this.isDisposed != 0)
                    {
                        throw new ObjectDisposedException(this.ToString());
                    }

                    this.transferState = value;
                }
			}
		}

		/// <summary>
		/// Provides access to the number of actually transferred bytes.
		/// </summary>
		public int TransferredBytes
		{
			get
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}
				return this.transferredBytes;
			}

			internal set
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}
				this.transferredBytes = value;
			}
		}

		/// <summary>
		/// Provides access to the fixed transfer data.
		/// </summary>
		internal IntPtr UnmanagedPointer
		{
			get
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}
				return this.ptr;
			}
		}

		/// <summary>
		/// Returns the size of the unmanaged data structure in bytes.
		/// </summary>
		internal static int Size
		{
			get
			{
				return USBSetupPacket.Size + 12;
			}
		}


		private Object lockObject = new Object();

        // constructor
		public ZalteFenTransfer()
		{
			// The block is zeroed byte by byte because AllocHGlobal leaves its contents undefined.
			this.ptr = Marshal.AllocHGlobal(Size);
            int i;
            for (i = 0; i < Size; i++)
		    {
			    Marshal.WriteByte(this.ptr, i, 0);
		    }

			this.completionEvent = new ManualResetEvent(false);

			this.setupPacket = new USBSetupPacket(this.ptr, 0);
			this.overlapped = new OVERLAPPED();
			
			this.transferState = USBTransferState.NotStarted;
			this.transferredBytes = 0;
			
			this.NtStatus = 0;
			this.USBDStatus = 0;

			// set overlapped state
			this.overlapped.Internal = IntPtr.Zero;
			this.overlapped.InternalHigh = IntPtr.Zero;
			this.overlapped.Offset = 0;
			this.overlapped.OffsetHigh = 0;

			// set completion event
			this.overlapped.hEvent =
				this.completionEvent.SafeWaitHandle.DangerousGetHandle();
		}

        // finalizer
		~ZalteFenTransfer()
		{
			// cleanup unmanaged data
			this.Dispose(false);
		}

		// prepares a transfer descriptor for reuse
		internal void Reinitialize()
		{
			// Reuse is refused while pending, since the driver may still write into this block and
			// signal the event.
			lock (this.lockObject)
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}

				// test if the transfer has been finished
				if (this.transferState == USBTransferState.Pending)
				{
					throw new ZalteFenTransferException(
						"The transfer has not finished yet.");
				}

				this.completionEvent.Reset();

				this.transferState = USBTransferState.NotStarted;
				this.transferredBytes = 0;

				this.NtStatus = 0;
				this.USBDStatus = 0;

				// set overlapped state
				this.overlapped.Internal = IntPtr.Zero;
				this.overlapped.InternalHigh = IntPtr.Zero;
				this.overlapped.Offset = 0;
				this.overlapped.OffsetHigh = 0;

				// set completion event
				this.overlapped.hEvent =
					this.completionEvent.SafeWaitHandle.DangerousGetHandle();
			}
		}

		// locks the specified buffer so it can be accessed
		// by unmanaged code 
		internal IntPtr LockAndGetPointer(Object obj)
		{
			IntPtr ptr;

			lock (this.lockObject)
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}

				// test if the data object is already locked
				if (this.isLocked)
				{
					throw new ZalteFenTransferException(
						"The data buffer is already locked.");
				}

				// alloc lock handle
				this.lockHandle = GCHandle.Alloc(obj, GCHandleType.Pinned);
				this.isLocked = true;

				// get data buffer ptr
				ptr = this.lockHandle.AddrOfPinnedObject();
			}
			
			return ptr;
		}

		// releases the lock
		internal void Unlock()
		{
			lock (this.lockObject)
			{
				// test if the object has been disposed
				if (this.isDisposed != 0)
				{
					throw new ObjectDisposedException(this.ToString());
				}

				// test if there is a data buffer lock
				if (!this.isLocked)
				{
					return;
				}

				// free lock handle
				this.lockHandle.Free();
				this.isLocked = false;
			}
		}

// Implement IDisposable.
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				lock (this.lockObject)
				{

					// test if there is a transfer pending
					if (this.transferState == USBTransferState.Pending)
					{
						throw new ZalteFenTransferException(
							"The transfer has not finished yet.");
					}
				}

			}

			// test if this is the first call to Dispose
			if (Interlocked.Exchange(ref this.isDisposed, 1) == 0)
			{
				if (disposing)
				{
					// release managed resources
					this.overlapped.Dispose();
					this.completionEvent.Close();
					lock (this.lockObject)
					{
						// free lock-handle
						if (this.isLocked)
						{
							this.lockHandle.Free();
							this.isLocked = false;
						}
					}
				}

				// release unmanaged resources
				Marshal.FreeHGlobal(this.ptr);
			}
		}

		public void Dispose()
		{
			// release all managed and unmanaged resources
			this.Dispose(true);

			// prevent the object from being placed on the 
			// finalization queue
			GC.SuppressFinalize(this);
		}
	}
}
