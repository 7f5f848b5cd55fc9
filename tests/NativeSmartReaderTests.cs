/*
 * Checks NativeSmartReader against the file named by MXSMARTREADER_DEVICES. The file holds one
 * line per disk as index|model|serial|firmware|attributes, with space-separated attributes written
 * as id:value:worst:raw. Each test gets its own temporary file, set in the constructor and removed
 * in Dispose. Both tests call CheckForSmartDevicesInstance before reading SmartDevices.
 */
namespace Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using MxSMARTReaderModule;
    using Xunit;

    /// <summary>
    /// Reads disks through the SMART reader stand-in, which takes them from MXSMARTREADER_DEVICES.
    /// </summary>
    public class NativeSmartReaderTests : IDisposable
    {
        public NativeSmartReaderTests()
        {
            Environment.SetEnvironmentVariable("MXSMARTREADER_DEVICES", this._devices);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MXSMARTREADER_DEVICES", null);
            File.Delete(this._devices);
        }

        [Fact]
        public void ListsTheDisksWithTheirIdentityAndSmartValues()
        {
            File.WriteAllText(this._devices, "0|Model A|SN-A|FW1|5:100:100:0 9:98:97:4294967297\n2|Model B|SN-B|FW2|\n");
            using (var reader = new NativeSmartReader())
            {
                reader.CheckForSmartDevicesInstance();
                var devices = reader.SmartDevices.ToList();

                // Index 1 is absent from the file, so the indexes keep their gap, and disk B is
                // listed even with an empty attribute list.
                Assert.Equal(new byte[] { 0, 2 }, devices.Select(device => device.PhysicalDeviceIndex));
                Assert.Equal(new[] { "Model A", "SN-A", "FW1" }, new[] { devices[0].Model, devices[0].Serial, devices[0].Firmware });
                Assert.Equal("Model B", devices[1].Model);
                var values = devices[0].GetSmartValues().ToList();
                Assert.Equal(new byte[] { 5, 9 }, values.Select(value => value.Id));
                // 4294967297 is 2^32 + 1, so RawValue must hold more than 32 bits.
                Assert.Equal(new ulong[] { 97, 4294967297 }, new ulong[] { values[1].Worst, values[1].RawValue });
                // A second enumeration yields the same objects, so the devices are kept rather
                // than rebuilt on each read.
                Assert.Equal(new[] { true, true }, devices.Zip(reader.SmartDevices, ReferenceEquals));
            }
        }

        [Fact]
        public void MoreValuesThanCachedThrowOnceThenAllAreRead()
        {
            File.WriteAllText(this._devices, "0|Model A|SN-A|FW1|5:100:100:0\n");
            using (var reader = new NativeSmartReader())
            {
                reader.CheckForSmartDevicesInstance();
                NativeSmartDevice device = reader.SmartDevices.Single();
                Assert.Single(device.GetSmartValues());

                File.WriteAllText(this._devices, "0|Model A|SN-A|FW1|5:100:100:0 9:98:98:10 194:35:40:35\n");

                // The first read after the file grows from one to three values throws exactly
                // Exception, and the next read returns all three.
                Assert.Throws<Exception>(() => device.GetSmartValues());
                Assert.Equal(new byte[] { 5, 9, 194 }, device.GetSmartValues().Select(value => value.Id));
            }
        }

        private readonly string _devices = Path.GetTempFileName();
    }
}
