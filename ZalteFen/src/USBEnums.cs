namespace ZalteFen
{
	/// <summary>
	/// Transfer direction of a setup packet; the value is shifted into bit 7 of bmRequestType.
	/// </summary>
	public enum USBTransferDirection
	{
		HostToDevice = 0,
		DeviceToHost = 1
	}

	/// <summary>
	/// Request type of a setup packet (bits 5-6 of bmRequestType).
	/// </summary>
	public enum USBRequestType
	{
		Standard,
		Class,
		Vendor
	}

	/// <summary>
	/// Request target of a setup packet (low bits of bmRequestType).
	/// </summary>
	public enum Recipient
	{
		Device,
		Interface,
		Endpoint,
		Other
	}

	/// <summary>
	/// Endpoint transfer type, in the order of bmAttributes bits 0-1.
	/// </summary>
	public enum USBEndpointType
	{
		Control,
		Isochronous,
		Bulk,
		Interrupt
	}

	/// <summary>
	/// Endpoint direction as seen from the host.
	/// </summary>
	public enum USBEndpointDirection
	{
		IN,
		OUT
	}

	/// <summary>
	/// State of a ZalteFenTransfer.
	/// </summary>
	public enum USBTransferState
	{
		NotStarted,
		Pending,
		Completed,
		Error
	}
}
