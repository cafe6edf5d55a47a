namespace CableInterface.Serial{
	/// <summary>
	/// One timed line value: data is zero, one or err from the bit enum.
	/// </summary>
	public struct outputPair{
		public long time;
		public CableInterface.Serial.bit data;
		public outputPair(long newTime, CableInterface.Serial.bit newData) {
			time = newTime;
			data = newData;
		}
	};

	//Struct for transmitting a Pattern with a target port
	public struct qualifiedOutputPattern{
		public outputPair[] pattern;
		/// <summary>
		/// mask names the port bits this pattern drives.
		/// </summary>
		public byte mask;

		public qualifiedOutputPattern(CableInterface.Serial.outputPair[] pattern, byte mask) {
			this.pattern = pattern;
			this.mask = mask;
		}
	}


	//Struct for transmitting a Pattern with a target port
	public struct qualifiedInputPattern{
		/// <summary>
		/// Holds times only. processInputTiming fills in the values from the captured data.
		/// </summary>
		public long[] pattern;
		public byte mask;

		public qualifiedInputPattern(long[] pattern, byte mask) {
			this.pattern = pattern;
			this.mask = mask;
		}
	}

	//Multiple Uart Channels-> The LineMask class determines the availible lines on a device and their byte placement
	public class LineMask{
		public byte CLK;
		public byte DO;
		public byte RST;
		public byte DI;
		public LineMask(byte CLK, byte DO, byte RST, byte DI) {
			this.CLK = CLK;
			this.DO = DO;
			this.RST = RST;
			this.DI = DI;
		}
	}

	//Struct for transmiting a processed pattern
	public struct processedOutputData {
		public byte[] data;
		public int baudRate;
		/// <summary>
		/// Travels with data and baudRate as one processOutputTiming result.
		/// </summary>
		public long error;

		public processedOutputData(byte[] data, int baudRate, long error) {
			this.data = data;
			this.baudRate = baudRate;
			this.error = error;
		}
	}
}
