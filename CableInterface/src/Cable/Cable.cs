using System;
using CableInterface.Serial;
using CableInterface.JTAG;
using CableInterface.Power;
using CableInterface.UxRT;
using CableInterface.Control;


namespace CableInterface.Cable {
	//Enum for status values of the different modes
	public enum CableModeStatus {NotSupported, Unavailable, Available, Active};
	//The possible different cable modes.
	public enum CableMode {Serial, JTAG, UART, USRT, Paralell, Power, Control};
	//Cable types
	public enum CableType {FTDI, Cypress, Teltarex, Other};

	/// <summary>
	/// Passes no arguments, so handlers must query the source again for the new state.
	/// </summary>
	public delegate void ChangedDelegate();

	/// <summary>
	/// Each get method returns one access mode. getCableStatus reports for each mode whether it is
	/// not supported, unavailable, available or active.
	/// </summary>
	public interface Cable {
		//Get a description for the cable
		String getDescription();
		//Get the serial number -- if possible.
		String getSerialNumber();
		//Get the cable type
		CableType getCableType();
		//Get the status of all modes
		CableModeStatus [] getCableStatus();
		//Get SerialInterface
		SerialInterface getSerialInterface();
		//Get the JTAG interface
		IJTAG getJtagInterface(DeviceDatabase.JTAGDeviceDatabase devDB);
		//Get the Power interface
		PowerInterface getPowerInterface();
		//Get the UxRT interface
		UxRTInterface getUxRTInterface();
		//Get the Control Interface
		ControlInterface getControlInterface();

		event ChangedDelegate StatusChanged;

	}

	/// <summary>
	/// Changed carries no list, so listeners call GetConnectedCables again to see the new set.
	/// </summary>
	public interface CableManager {
		event ChangedDelegate Changed;
		void Init();
		void ShutDown();
		Cable[] GetConnectedCables();
	}
}
