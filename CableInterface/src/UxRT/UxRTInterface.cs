/*
 * Declares calls to get and release UxRT and to look up its COM port name.
 */
using System;

namespace CableInterface.UxRT{

	public interface UxRTInterface {
		void getUxRT(Boolean USRT);
		String getCOMPortName(Boolean USRT);
		void releaseUxRT();
	}
}
