namespace MxSMARTReaderModule
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// One SMART attribute as the native reader writes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeSmartInfo
    {
        public byte Id;
        public byte Value;
        public byte Worst;
        public ulong RawValue;
    }
}
