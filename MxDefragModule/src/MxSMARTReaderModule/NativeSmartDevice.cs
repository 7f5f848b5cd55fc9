/*
 * Wraps a native SMART device pointer together with its physical drive index, reading the model,
 * serial and firmware strings and the SMART value array through NativeSmartReader's static
 * forwarders. Strings use a two-call pattern, first asking for the length and then filling an
 * unmanaged buffer, and are cached once a read returns a non-empty value. Equality and hashing
 * depend only on model, serial and firmware, which lets NativeSmartReader reuse one wrapper for
 * every device with the same identity.
 */
namespace MxSMARTReaderModule
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    internal class NativeSmartDevice : IEquatable<NativeSmartDevice>
    {
        #region public

        public NativeSmartDevice(IntPtr nativeDevice, byte physicalDeviceIndex)
        {
            this._device = nativeDevice;
            this._physicalDeviceIndex = physicalDeviceIndex;
        }

        public byte PhysicalDeviceIndex
        {
            get
            {
                return this._physicalDeviceIndex;
            }
        }

        public string Model
        {
            get
            {
                // An empty cached value counts as unread, so a device that reports an empty model
                // is queried on every access. The first call, with no buffer, returns the length
                // in characters; the buffer holds that many UTF-16 characters plus one, e.g. size
                // 20 allocates 42 bytes.
                if (string.IsNullOrEmpty(this._model))
                {
                    Int32 size = NativeSmartReader.GetModelNumberOfDevice(this._device, IntPtr.Zero, 0);

                    IntPtr p = Marshal.AllocHGlobal((1 + size) * 2);
                    size = NativeSmartReader.GetModelNumberOfDevice(this._device, p, size);

                    // The length returned by the filling call bounds the string.
                    this._model = Marshal.PtrToStringUni(p, size);
                    Marshal.FreeHGlobal(p);
                }

                return this._model;
            }
        }

        public string Serial
        {
            get
            {
                if (string.IsNullOrEmpty(this._serial))
                {
                    Int32 size = NativeSmartReader.GetSerialNumberOfDevice(this._device, IntPtr.Zero, 0);

                    IntPtr p = Marshal.AllocHGlobal((1 + size) * 2);
                    size = NativeSmartReader.GetSerialNumberOfDevice(this._device, p, size);

                    this._serial = Marshal.PtrToStringUni(p, size);
                    Marshal.FreeHGlobal(p);
                }

                return this._serial;
            }
        }

        public string Firmware
        {
            get
            {
                if (string.IsNullOrEmpty(this._firmware))
                {
                    Int32 size = NativeSmartReader.GetFirmwareRevOfDevice(this._device, IntPtr.Zero, 0);

                    IntPtr p = Marshal.AllocHGlobal((1 + size) * 2);
                    size = NativeSmartReader.GetFirmwareRevOfDevice(this._device, p, size);

                    this._firmware = Marshal.PtrToStringUni(p, size);
                    Marshal.FreeHGlobal(p);
                }

                return this._firmware;
            }
        }

        public IEnumerable<NativeSmartInfo> GetSmartValues()
        {
            // A zero _maxSize means the count has not been asked for yet; the sizing call passes
            // no buffer.
            if (this._maxSize == 0)
            {
                this._maxSize = NativeSmartReader.ReadSmartValuesOfDevice(this._device, IntPtr.Zero, 0);
            }

            IntPtr mem = Marshal.AllocHGlobal(this._maxSize * Marshal.SizeOf(typeof(NativeSmartInfo)));
            Int32 size = NativeSmartReader.ReadSmartValuesOfDevice(this._device, mem, this._maxSize);

            // When the device reports more entries than the buffer holds, the larger count is kept
            // and the call throws after freeing the buffer, so a repeated call allocates enough.
            if (size > this._maxSize)
            {
                this._maxSize = size;
                Marshal.FreeHGlobal(mem);
                throw new Exception("more SMART data available");
            }

            List<NativeSmartInfo> retVal = new List<NativeSmartInfo>();
            for (Int32 item = 0; item < size; item++)
            {
                // Entries are copied one by one at multiples of the marshalled struct size, e.g.
                // entry 3 starts at mem plus three times that size.
                long itemLocation = mem.ToInt64() + item * Marshal.SizeOf(typeof(NativeSmartInfo));
                IntPtr info = new IntPtr(itemLocation);

                NativeSmartInfo nsi = (NativeSmartInfo)Marshal.PtrToStructure(info, typeof(NativeSmartInfo));
                retVal.Add(nsi);
            }

            Marshal.FreeHGlobal(mem);
            return retVal;
        }
        #endregion

        #region IEquatable
        public bool Equals(NativeSmartDevice other)
        {
            if (other == null)
            {
                return false;
            }

            // Compares identity strings, not the pointer or index; each property may trigger
            // native reads on first use.
            return this.Model == other.Model && this.Serial == other.Serial && this.Firmware == other.Firmware;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as NativeSmartDevice);
        }

        public override int GetHashCode()
        {
            // Concatenating the same three strings keeps the hash consistent with Equals.
            return (this.Model + this.Serial + this.Firmware).GetHashCode();
        }
        #endregion

        #region private

        private byte _physicalDeviceIndex;
        /// <summary>
        /// Capacity in entries for GetSmartValues; 0 until the first sizing call.
        /// </summary>
        private Int32 _maxSize = 0;
        private string _model;
        private string _serial;
        private string _firmware;
        private IntPtr _device = IntPtr.Zero;

        #endregion //private
    }
}
