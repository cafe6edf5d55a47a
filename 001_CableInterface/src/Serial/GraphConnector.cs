namespace CableInterface.Serial{
	//Connect a TestPattern to a Scope, etc
	public interface Graph{
		void refresh(line theLine, outputPair[] pattern);
		void refresh(line theLine, int length);
		void extendTo(long time);
		void shutDown();
		void disable();
		void enable();
	}

	/// <summary>
	/// Forwards every call to the connected Graph. With none connected, each call does nothing.
	/// </summary>
	public class GraphConnector : Graph {
		private Graph theGraph;
		//Connect a Graph (packet based OutputStream)
		public void connectGraph(Graph theGraph){
			lock(this) {
				this.theGraph = theGraph;
			}
		}
		//Disconnect a Graph
		public void disconnectGraph() {
			lock (this) {
				theGraph = null;
			}
		}
		public void refresh(line theLine, outputPair[] pattern){
			if (theGraph!=null) {
				theGraph.refresh(theLine, pattern);
			}
		}
		public void refresh(line theLine, int length){
			if (theGraph!=null) {
				theGraph.refresh(theLine, length);
			}
		}
		public void extendTo(long time){
			if (theGraph!=null) {
				theGraph.extendTo(time);
			}
		}

		/// <summary>
		/// Only forwards the call. The Graph stays connected afterwards until disconnectGraph is
		/// called.
		/// </summary>
		public void shutDown(){
			if (theGraph!=null) {
				theGraph.shutDown();
			}
		}

		public void disable() {
			if (theGraph!=null) {
				theGraph.disable();
			}
		}
		public void enable() {
			if (theGraph!=null) {
				theGraph.enable();
			}
		}
	}
}
