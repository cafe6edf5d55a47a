/*
 * Lets a consumer pull bits through a fixed OutputConnector while the source behind it is swapped
 * or removed.
 */
namespace CableInterface.Serial {
	//Connect TestPatterns to Serial Line modules:
	public interface OutputBitstream {
		//Fetch a packet of data
		CableInterface.Serial.bit[] fetch(int num);

		int getLength();
	}

	public class OutputConnector : OutputBitstream {
		private OutputBitstream theOutputBitstream;

		//Connect an OutputBitStream
		public void connectOutputBitstream(OutputBitstream theOutputBitstream){
			lock(this){
			this.theOutputBitstream = theOutputBitstream;
			}
		}
		//Disconnect an OutputBitStream
		public void disconnectOutputBitstream(){
			lock (this){
				theOutputBitstream = null;
			}
		}
		public CableInterface.Serial.bit[] fetch(int num){
			// Reading the field once keeps a concurrent disconnect from nulling it between check
			// and call; these reads skip the lock.
			OutputBitstream source = theOutputBitstream;
			if (source!=null) {
				return source.fetch(num);
			}
			else {
				// With no source, fetch returns an empty array and getLength returns zero.
				return new CableInterface.Serial.bit[0];
			}
		}
		public int getLength(){
			OutputBitstream source = theOutputBitstream;
			if (source!=null) {
				return source.getLength();
			}
			else {
				return 0;
			}
		}
	}
}
