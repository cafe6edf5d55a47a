namespace ZalteFen
{
	/// <summary>
	/// An interrupt endpoint; its transfers run through ZalteFenEndpoint.
	/// </summary>
	public class ZalteFenInterruptEndpoint : ZalteFenEndpoint
	{
		internal ZalteFenInterruptEndpoint(ZalteFenDevice usbDevice, ZalteFenEndpointListItem endpointData)
			: base(usbDevice, endpointData)
		{
		}
	}
}
