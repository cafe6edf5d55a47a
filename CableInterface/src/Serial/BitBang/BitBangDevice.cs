using System;

namespace CableInterface.Serial.BitBang
{
	/// <summary>
	/// read and write return OverlappedIO objects whose progress is tracked through Started,
	/// Complete and BytesTransferred.
	/// </summary>
	public interface BitBangDevice : SerialInterface {
		//Perform a overlapped Serial Write operation
		CableInterface.Serial.BitBang.OverlappedWrite write(byte[] data, uint BaudRate);

		//Perform a overlapped Serial read operation
		CableInterface.Serial.BitBang.OverlappedRead read(int desiredNum);
		
		//Get BaudRate limits
		int getMinBaudRate();
		/// <summary>
		/// These limits are int while write takes a uint baud rate, so passing them on needs a
		/// cast.
		/// </summary>
		int getMaxBaudRate();

		//Close the Cable
		void close();

		//Get LineMask of this Device
		LineMask getLineMask();

		//Process Timing of OutputLine Patterns -> processedOutputPatterns
		processedOutputData processOutputTiming(qualifiedOutputPattern[] outputpatterns, long startTime, long endTime);
		//Process Timing of InputLine Timing Data -> outputPattern (editPage)
		outputPair[][] processInputTiming(Byte[] data, qualifiedInputPattern[] inputpatterns, long startTime, long endTime);


	}

}
