using System;

namespace CableInterface.Serial {
	//The specs data structure
	public struct Specifications {
		public FreqDomain[] domains;
	}

	//A freqeuncy domain class, making it possible to expand the interface to cables that, e.g., support multiple clocks, or a clock selection mechanism
	public class FreqDomain {
		public int low;
		public int high;
		public String name;
		public SyncConfig[] configs;
		/// <summary>
		/// Returns name, so a domain shows as its name wherever it is turned into text.
		/// </summary>
		public override string ToString() {
			return name;
		}
	}
}
