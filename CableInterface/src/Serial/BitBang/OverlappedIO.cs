using System;

namespace CableInterface.Serial.BitBang
{
		public abstract class OverlappedIO
		{
			// Begin and end IO timing to be filled out by calling function
			public long IOStart;
			public long IOEnd;

			// track overlapped state
			protected bool p_Complete;
			protected bool p_Started;

			// track the read versus write status
			protected bool p_ReadOperation;

			// track the progress of the overlapped IO procedure
			protected uint p_BytesTransferred;
			protected uint p_BytesToTransfer;

			//Buffer used by the IO operation
			protected byte[] p_buf;

			/// <summary>
			/// Both flags start false until a subclass starts and finishes the operation.
			/// </summary>
			public OverlappedIO() {

				p_Complete = false;
				p_Started = false;
			}

			// Return the status of the IO operation
			public bool Complete {
				get {
					return p_Complete;
				}
			}
			public bool Started {
				get {
					return p_Started;
				}
			}

			// Return the bytes requested by the read operation
			public int BytesToTransfer {
				get {
					// Counts are stored as uint, so a count above int.MaxValue reads back as
					// negative.
					return (int)p_BytesToTransfer;
				}
			}

			// Return the bytes actually returned by the read operation
			public int BytesTransferred {
				get {
					return (int)p_BytesTransferred;
				}
			}
				
			//Abstract methods to be implemented by subclasses
			public abstract void StartIO();
			public abstract void WaitForIO();
		}
	
}
