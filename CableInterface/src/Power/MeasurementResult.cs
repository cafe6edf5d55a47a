/*
 * Plain holder for one named measurement with its value and bounds; the parameterless constructor
 * gives an empty name and zeros.
 */
using System;

namespace CableInterface.Power {
	public class MeasurementResult {
		public String Name;
		public double Value;
		public double Min;
		public double Max;
		public MeasurementResult() {
			Name = "";
			Value = 0;
			Min = 0;
			Max = 0;
		}
		public MeasurementResult(String Name, double Value, double Min, double Max) {
			this.Name = Name;
			this.Value = Value;
			this.Min = Min;
			this.Max = Max;
		}
	}
}
