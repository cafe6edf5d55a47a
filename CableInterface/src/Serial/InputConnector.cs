namespace CableInterface.Serial{
	//Connect a TestPattern to a JTAG port
	public interface InputBitstream {
		//Put a chunk of data
		void putBits(bit[] data);
	}

	/// <summary>
	/// The receiver can be swapped while senders keep this connector.
	/// </summary>
	public class InputConnector : InputBitstream {
		private InputBitstream theInputBitstream;

		public void connectInputBitstream(InputBitstream theInputBitstream){
			lock(this) {
				this.theInputBitstream = theInputBitstream;
			}
		}
		public void disconnectInputBitstream() {
			lock (this) {
				theInputBitstream = null;
			}
		}
		/// <summary>
		/// With nothing connected, the data is dropped without notice. The field is read once, so a
		/// receiver that another thread disconnects meanwhile is still called or skipped as a whole.
		/// </summary>
		public void putBits(bit[] data){
			InputBitstream receiver = theInputBitstream;
			if (receiver!=null) {
				receiver.putBits(data);
			}
		}
	}
}
