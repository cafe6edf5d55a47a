/*
 * Exception for cable errors; only a message-taking constructor is provided.
 */
using System;

namespace CableInterface.Serial {
	//Exception class
	public class CableException : ApplicationException {
		public CableException(String s) : base(s) {
		}
	}
}
