namespace ZalteFen
{
	/// <summary>
	/// A bulk endpoint; its transfers run through ZalteFenEndpoint.
	/// </summary>
	public class ZalteFenBulkEndpoint : ZalteFenEndpoint
	{
		internal ZalteFenBulkEndpoint(ZalteFenDevice usbDevice, ZalteFenEndpointListItem endpointData)
			: base(usbDevice, endpointData)
		{
		}
	}
}
