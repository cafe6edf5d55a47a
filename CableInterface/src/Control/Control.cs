/*
 * Declares a contract for setting and reading a cable's clock and reset lines and its clock
 * frequency, with a change event and a close call.
 */
namespace CableInterface.Control{
	public enum RSTState {NotSupported, High, Low};
	public enum CLKState {NotSupported, On, Off};

	public delegate void ControlChangedDelegate();

	public interface ControlInterface{
		void SetCLK(CLKState stat);
		void SetRST(RSTState stat);
		CLKState GetCLK();
		RSTState GetRST();
		void SetCLKFreq(double freq);
		double GetCLKFreq();

		event ControlChangedDelegate ControlChanged;

		void CloseControlInterface();
	}
}
