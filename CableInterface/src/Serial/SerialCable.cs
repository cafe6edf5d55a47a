using System;

namespace CableInterface.Serial{
	public delegate void errorProcDelegate(Exception ex);

	//What the cable is supporting
	public enum SerialInterfaceType {BitBangDevice, SerialEngine};

	//Interface for all things serial line
	public interface SerialInterface {
	    /// <summary>
	    /// The type tells callers whether to treat the interface as a SerialCable or a
	    /// BitBangDevice.
	    /// </summary>
	    SerialInterfaceType getSerialInterfaceType();
	}
	
	//Interface for serial cables with their own engine
	public interface SerialCable : SerialInterface {
	    event errorProcDelegate Error;
	    Specifications getSpecifications();
	    /// <summary>
	    /// domain corresponds to the domainindex that getFreq reports in FreqStatus.
	    /// </summary>
	    void setFreq(int domain, int clkfreq, int asyncfreq);
	    FreqStatus getFreq();
	    void setSyncConfig(int config);
	    int getSyncConfig();
	    void reset();
	    OutputConnector[] getOutputConnectors();
	    InputConnector[] getInputConnectors();
	    GraphConnector getGraphConnector();
	    void start();
	    void close();
	}
}
