namespace CableInterface.Serial{
	//Contain a sync config
	public class SyncConfig {
		/// <summary>
		/// Edge settings of one configuration. FreqDomain.configs holds the configurations a domain
		/// offers.
		/// </summary>
		public CableInterface.Serial.edge[] lines;
	}
}
