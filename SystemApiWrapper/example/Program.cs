namespace SystemApiWrapper.Example
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Builds a status block from an NTSTATUS code in hex, such as C0000022, and prints its status.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var status = (NtStatusEnum)uint.Parse(args[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            Console.WriteLine(new NativeIoStatusBlock(status).Status);
        }
    }
}
