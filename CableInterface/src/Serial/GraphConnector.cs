/*
 * Forwards graph calls to a swappable Graph, so a caller can hold one GraphConnector while a scope
 * or similar view is attached or detached.
 */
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

	public class GraphConnector : Graph {
		private Graph theGraph;
		//Connect a Graph (packet based OutputStream)
		public void connectGraph(Graph theGraph){
			// Connect and disconnect lock on this instance, but the forwarding methods never take
			// that lock.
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
			// Every forwarding method reads the field once into a local and skips the call when
			// nothing is connected, so calls made while disconnected are silently dropped.
			Graph graph = theGraph;
			if (graph!=null) {
				graph.refresh(theLine, pattern);
			}
		}
		public void refresh(line theLine, int length){
			Graph graph = theGraph;
			if (graph!=null) {
				graph.refresh(theLine, length);
			}
		}
		public void extendTo(long time){
			Graph graph = theGraph;
			if (graph!=null) {
				graph.extendTo(time);
			}
		}

		public void shutDown(){
			Graph graph = theGraph;
			if (graph!=null) {
				graph.shutDown();
			}
		}

		public void disable() {
			Graph graph = theGraph;
			if (graph!=null) {
				graph.disable();
			}
		}
		public void enable() {
			Graph graph = theGraph;
			if (graph!=null) {
				graph.enable();
			}
		}
	}
}
