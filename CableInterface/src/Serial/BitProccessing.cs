/*
 * Bit values: bit adds an error marker; ebit adds hold and invert.
 */
namespace CableInterface.Serial {
	public enum bit : byte {zero = 0, one = 1, err = 2};
	public enum ebit : byte {zero = 0, one = 1, err = 2, hold = 3, invert = 4};
}
