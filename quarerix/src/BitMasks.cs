/// <summary>
/// Masks an int so that only its top eight bits remain.
/// </summary>
internal static class BitMasks
{
	public static int ExtractHighByte(int value)
	{
		// -16777216 is 0xFF000000, so 0x12345678 gives 0x12000000, not shifted down.
		return value & -16777216;
	}
}
