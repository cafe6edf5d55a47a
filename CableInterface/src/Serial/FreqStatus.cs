/*
 * Holds a chosen frequency domain index with its clock and asynchronous frequencies as integers.
 */
namespace CableInterface.Serial{
	public class FreqStatus {
		public int clkfreq;
		public int asyncfreq;
		public int domainindex;
		public FreqStatus(int domainindex, int clkfreq, int asyncfreq) {
			this.clkfreq = clkfreq;
			this.asyncfreq = asyncfreq;
			this.domainindex = domainindex;
		}		
	}
}
