/*
 * Exception type for JTAG errors, offering the three standard ApplicationException constructor
 * forms.
 */
using System;

namespace CableInterface.JTAG
{
	public class JTAGException : ApplicationException
	{
		public JTAGException() {}
		public JTAGException(string message) : base(message) {}
		public JTAGException(string message, Exception innerException) : base(message, innerException) {}
	}
}
