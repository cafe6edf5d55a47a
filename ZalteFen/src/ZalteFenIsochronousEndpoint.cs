/*
 * Wraps an isochronous endpoint: the constructor just hands the device and endpoint entry to the
 * base class, and every transfer override throws ZalteFenEndpointException.
 */
using System.Runtime.InteropServices;

namespace ZalteFen
{
    public class ZalteFenIsochronousEndpoint : ZalteFenEndpoint
	{

		// constructor
		internal ZalteFenIsochronousEndpoint(ZalteFenDevice usbDevice,
			ZalteFenEndpointListItem endpointData) :
			base(usbDevice, endpointData)
		{
		}

        public override bool BeginTransfer(byte[] data, int offset, int len, ZalteFenTransfer transferData)
		{
			throw new ZalteFenEndpointException("Isochronous endpoints not supported.");
		}

		/// <summary>
		/// The overload taking a caller-supplied GCHandle fails the same way, so no pinned-buffer
		/// path reaches the device.
		/// </summary>
		public override bool BeginTransfer(byte[] data, int offset, 
			int len, ZalteFenTransfer transferData,
			GCHandle gcHandle)
		{
			throw new ZalteFenEndpointException("Isochronous endpoints not supported.");
		}

        /// <summary>
        /// Also throws, so code that finishes transfers on any endpoint type must catch
        /// ZalteFenEndpointException.
        /// </summary>
        public override void FinishTransfer(ZalteFenTransfer transferData)
		{
			throw new ZalteFenEndpointException("Isochronous endpoints not supported.");
		}
	}
}
