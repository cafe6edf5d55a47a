using System;

namespace ZalteFen
{
	/// <summary>
	/// Base class of the exceptions thrown by the ZalteFen-library.
	/// </summary>
	public class ZalteFenException : Exception
	{
		public ZalteFenException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Thrown when a device cannot be opened or configured.
	/// </summary>
	public class ZalteFenDeviceException : ZalteFenException
	{
		public ZalteFenDeviceException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Thrown when a transfer is used in an invalid way.
	/// </summary>
	public class ZalteFenTransferException : ZalteFenException
	{
		public ZalteFenTransferException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Thrown when an endpoint does not support the requested operation.
	/// </summary>
	public class ZalteFenEndpointException : ZalteFenException
	{
		public ZalteFenEndpointException(string message) : base(message)
		{
		}
	}
}
