namespace SystemApiWrapper
{
    /// <summary>
    /// NTSTATUS codes; the error codes have the high bit set.
    /// </summary>
    public enum NtStatusEnum : uint
    {
        Success = 0x00000000,
        Pending = 0x00000103,
        AccessDenied = 0xC0000022,
    }
}
