/*
 * Declares the JTAG access contract a cable hands out: the sixteen TAP controller states, how TDO
 * bits are treated, and data scan modes. IJTAG groups chain settings, device selection, IR and DR
 * scans, header and trailer bit patterns, state moves and run-test clocking behind one interface
 * that an implementation opens before use and closes or shuts down afterwards.
 */
using System;
using DeviceDatabase;


namespace CableInterface.JTAG
{	
	public enum TAPControllerState
  {
    Test_Logic_Reset,
    Run_Test_Idle,
    Select_DR_Scan,
    Capture_DR,
    Shift_DR,	
    Exit1_DR,
    Pause_DR,
    Exit2_DR,
    Update_DR,
    Select_IR_Scan,
    Capture_IR,
    Shift_IR,
    Exit1_IR,
    Pause_IR,
    Exit2_IR,
    Update_IR
  };
  public enum TDOMode
  {
    Read,
    Verify
  };
  public enum ScanDRMode {
    Normal,
    Begin,
    Continue,
    End
  };
	public delegate void ProgressDelegate(int progress);
	public delegate void MessageDelegate(String text);

	/// <summary>
	/// The device database is write-only here; device details come back through SelectedDeviceData
	/// or the indexer.
	/// </summary>
	public interface IJTAG
	{
		JTAGDeviceDatabase DeviceDatabase { set; }
		bool DetectJTAGChain { get; set; }
		bool StateTransitionBeforeShift { get; set; }
		bool StateTransitionAfterShift { get; set; }
		bool UseCustomHeadersAndTrailers { get; set; }
		bool InstructionLengthCheck { get; set; }
    bool StableStateCheck { get; set; }
		TDOMode TDOMode { get; set; }

    double TCKFrequency { get; set; }

		TAPControllerState CurrentState { get; }
		TAPControllerState IREndState { get; set; }
    TAPControllerState DREndState { get; set; }

		bool IsOpened { get; }

	  	int TimeOut { get; set; }
	  	int MaxJTAGDeviceNumber { get; set; }
	  	int DeviceCount { get; }
	  	int SelectedDevice { get; set; }
		
	  	JTAGDeviceData SelectedDeviceData { get; }	
    JTAGDeviceData this [int i] { get; }

		void Open();
		void Close();

	        /// <summary>
	        /// Each of the four buffers has its own offset, so a scan can start partway into a
	        /// caller's array; ScanDR also takes a ScanDRMode.
	        /// </summary>
	        void ScanIR(byte[] tdi, int tdiOffset, byte[] tdo, int tdoOffset, byte[] mask, int maskOffset, byte[] smask, int smaskOffset, int bitSize);
		void ScanDR(byte[] tdi, int tdiOffset, byte[] tdo, int tdoOffset, byte[] mask, int maskOffset, byte[] smask, int smaskOffset, int bitSize, ScanDRMode mode);
		/// <summary>
		/// Header and trailer setters take whole arrays without offsets, unlike the scan calls.
		/// </summary>
		void SetHDR(byte[] tdi, byte[] tdo, byte[] mask, byte[] smask, int bitSize);
		void SetHIR(byte[] tdi, byte[] tdo, byte[] mask, byte[] smask, int bitSize);
		void SetTDR(byte[] tdi, byte[] tdo, byte[] mask, byte[] smask, int bitSize);
		void SetTIR(byte[] tdi, byte[] tdo, byte[] mask, byte[] smask, int bitSize);

		/// <summary>
		/// The TAP state can be set by a path of states, an enum value or a raw integer.
		/// </summary>
		void SetTAPControllerState(int[] statePath);
		void SetTAPControllerState(TAPControllerState state);
		void SetTAPControllerState(int state);
		void ResetTAPController();

		/// <summary>
		/// One RunTest names the run and end states; the other takes only a clock count.
		/// </summary>
		void RunTest(TAPControllerState runState, long clkCount, TAPControllerState endState);
		void RunTest(long clkCount);

		double SetDefaultTCKFrequency();
		void Abort();
		void ShutDown();
	}
}
