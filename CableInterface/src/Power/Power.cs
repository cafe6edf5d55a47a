namespace CableInterface.Power{
	//Power res alert types
	public enum AlertType {NoAlert, OverCurrent, ReverseCurrent};
	//Plower Line types
	public enum PowerLine {Vcc50, Vcc33, JTAG};
	//The different power line state support
	public enum PowerLineState {NotSupported, DontCare, On, Off};

	//Delegates used for events
	public delegate void MeasurementDoneDelegate (MeasurementResult[] res);
	/// <summary>
	/// NoAlert is value zero, so an unset AlertType means no alert.
	/// </summary>
	public delegate void AlertDelegate(AlertType alert);
	public delegate void PowerChangedDelegate();

	/// <summary>
	/// Limits are in mA. SetPower and GetPower exchange one PowerLineState per line.
	/// </summary>
	public interface PowerInterface {
		//Set the values for the power lines
		void SetPower(PowerLineState[] stat);
		//Get the values for the powe lines
		PowerLineState[] GetPower();
		//Enable Measurment, may be impossible
		void EnableMeasurement();
		//Disable Measurment, may be impossible
		void DisableMeasurement();
		//Determine capabilities
		bool isMeasurementCapable();
		bool isPowerLimitCapable();
		//Set the limit if availible
		void SetPowerLimit(int mA);
		//Get the limit -- in mA
		int GetPowerLimit();
		//Get the possible limits, returns null if none. If not capable all limits are possible
		//May or may not be linked to PowerLineState[]
		int[] GetPowerLimits();
		//Close the interface
		void ClosePowerInterface();
		//Events for stat changes
		event MeasurementDoneDelegate MeasurementDone;
		/// <summary>
		/// MeasurementDone delivers every result of one measurement together as a MeasurementResult
		/// array.
		/// </summary>
		event AlertDelegate Alert;
		event PowerChangedDelegate PowerChanged;
		//Get the power line types supported as primary -- others are still possible
		PowerLine[] GetPrimaryPowerLines();

	}
}
