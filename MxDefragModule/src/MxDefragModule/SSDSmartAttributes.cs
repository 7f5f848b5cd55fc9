namespace MxDefragModule
{
	/// <summary>
	/// Smart attributes identifying ssd devices
	/// </summary>
	internal enum SSDSmartAttributes : byte
	{
		/// <summary>
		/// The values are SMART attribute IDs, which the byte type keeps within 0 to 255.
		/// </summary>
		ProgamFailCount1 = 171,
		EraseFailBlockCount = 172,
		WearRangeDelta = 177,
		ProgramFailCount2 = 181,
		EraseFailCount = 182,
		AvailableReservedSpace = 232,
		SandForceInternal1 = 233,
		SandForceInternal2 = 234,
	}
}
