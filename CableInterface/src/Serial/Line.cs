namespace CableInterface.Serial{
	//Logical Line used in this implementation
	//Port bits to DI, do, RST bits are hardware defined.
	public enum line {CLK = 0, DO = 1, RST = 2, DI = 4, HIDDEN = 3};
	//The supported edges of the CLK Line, ASYNC determines a pure async configuration
	public enum edge {ASYNC, RISING, FALLING, MASTER};
}
