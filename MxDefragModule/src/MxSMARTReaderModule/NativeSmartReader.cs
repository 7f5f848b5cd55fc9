/*
 * Owns one native SMART reader instance and exposes its functions through pairs of imports from a
 * 32-bit and a 64-bit library, picking the pair from the process pointer size on every call. The
 * constructor creates the instance, and Dispose or the finalizer destroys it once. Device lookups
 * wrap each native device pointer in a NativeSmartDevice and keep a list, so a device with the
 * same model, serial and firmware comes back as the same object. The static forwarders let
 * NativeSmartDevice read strings and SMART values from its raw pointer without holding the reader.
 */
namespace MxSMARTReaderModule
{
    using System;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;

    internal class NativeSmartReader : IDisposable
    {
        #region native code

        /// <summary>
        /// Both library names are declared, but an import is resolved only on its first call, so a
        /// process loads just the library its pointer size selects.
        /// </summary>
        private const string MxSMARTReader32 = "MxSMARTReader32.dll";
        private const string MxSMARTReader64 = "MxSMARTReader64.dll";

        [DllImport(MxSMARTReader32, EntryPoint = "CreateMxSMARTReaderInstance")]
        private static extern IntPtr CreateMxSMARTReaderInstance32();

        [DllImport(MxSMARTReader64, EntryPoint = "CreateMxSMARTReaderInstance")]
        private static extern IntPtr CreateMxSMARTReaderInstance64();

        [DllImport(MxSMARTReader32, EntryPoint = "DestroyMxSMARTReaderInstance")]
        private static extern void DestroyMxSMARTReaderInstance32(IntPtr instance);

        [DllImport(MxSMARTReader64, EntryPoint = "DestroyMxSMARTReaderInstance")]
        private static extern void DestroyMxSMARTReaderInstance64(IntPtr instance);

        [DllImport(MxSMARTReader32, EntryPoint = "CheckForSmartDevicesInstance")]
        private static extern void CheckForSmartDevicesInstance32(IntPtr instance);

        [DllImport(MxSMARTReader64, EntryPoint = "CheckForSmartDevicesInstance")]
        private static extern void CheckForSmartDevicesInstance64(IntPtr instance);

        [DllImport(MxSMARTReader32, EntryPoint = "GetSmartDeviceInstance")]
        private static extern IntPtr GetSmartDeviceInstance32(IntPtr instance, byte physicalDriveIndex);

        [DllImport(MxSMARTReader64, EntryPoint = "GetSmartDeviceInstance")]
        private static extern IntPtr GetSmartDeviceInstance64(IntPtr instance, byte physicalDriveIndex);


        [DllImport(MxSMARTReader32, EntryPoint = "ReadSmartValuesOfDevice")]
        private static extern Int32 ReadSmartValuesOfDevice32(IntPtr device, IntPtr values, Int32 arraySize);

        [DllImport(MxSMARTReader64, EntryPoint = "ReadSmartValuesOfDevice")]
        private static extern Int32 ReadSmartValuesOfDevice64(IntPtr device, IntPtr values, Int32 arraySize);

        [DllImport(MxSMARTReader32, EntryPoint = "GetModelNumberOfDevice")]
        private static extern Int32 GetModelNumberOfDevice32(IntPtr device, IntPtr modelNumberBuffer, Int32 arraySize);

        [DllImport(MxSMARTReader64, EntryPoint = "GetModelNumberOfDevice")]
        private static extern Int32 GetModelNumberOfDevice64(IntPtr device, IntPtr modelNumberBuffer, Int32 arraySize);

        [DllImport(MxSMARTReader32, EntryPoint = "GetSerialNumberOfDevice")]
        private static extern Int32 GetSerialNumberOfDevice32(IntPtr device, IntPtr serialNumberBuffer, Int32 arraySize);

        [DllImport(MxSMARTReader64, EntryPoint = "GetSerialNumberOfDevice")]
        private static extern Int32 GetSerialNumberOfDevice64(IntPtr device, IntPtr serialNumberBuffer, Int32 arraySize);

        [DllImport(MxSMARTReader32, EntryPoint = "GetFirmwareRevOfDevice")]
        private static extern Int32 GetFirmwareRevOfDevice32(IntPtr device, IntPtr firmwareRevBuffer, Int32 arraySize);

        [DllImport(MxSMARTReader64, EntryPoint = "GetFirmwareRevOfDevice")]
        private static extern Int32 GetFirmwareRevOfDevice64(IntPtr device, IntPtr firmwareRevBuffer, Int32 arraySize);

        #endregion //native code

        #region public

        ~NativeSmartReader()
        {
            // Releases the native instance if Dispose was never called.
            this.Dispose();
        }

        public void Dispose()
        {
            // Destroys the instance at most once; the field is zeroed so a second Dispose or the
            // finalizer does nothing.
            if (this._instance != IntPtr.Zero)
            {
                if (Is64)
                {
                    DestroyMxSMARTReaderInstance64(this._instance);
                }
                else
                {
                    DestroyMxSMARTReaderInstance32(this._instance);
                }

                this._instance = IntPtr.Zero;
            }
        }

        public NativeSmartReader()
        {
            // Is64 picks the library for the current process, e.g. an 8-byte IntPtr selects the
            // 64-bit import.
            if (Is64)
            {
                this._instance = CreateMxSMARTReaderInstance64();
            }
            else
            {
                this._instance = CreateMxSMARTReaderInstance32();
            }
        }

        public void CheckForSmartDevicesInstance()
        {
            // Forwards to the native instance through the import that matches the process bitness.
            if (Is64)
            {
                CheckForSmartDevicesInstance64(this._instance);
            }
            else
            {
                CheckForSmartDevicesInstance32(this._instance);
            }
        }

        public NativeSmartDevice GetSmartDeviceInstance(byte physicalDriveIndex)
        {
            // Returns null when the native side gives no device for the index. Otherwise the new
            // wrapper is compared by model, serial and firmware against earlier ones, which reads
            // those strings natively; on a match the earlier wrapper is returned, keeping its own
            // pointer and index, and the new one is dropped.
            if (Is64)
            {
                IntPtr dev = GetSmartDeviceInstance64(this._instance, physicalDriveIndex);
                if (dev != IntPtr.Zero)
                {
                    NativeSmartDevice nsd = new NativeSmartDevice(dev, physicalDriveIndex);
                    if (this._nativeDevices.Contains(nsd))
                    {
                        return this._nativeDevices[this._nativeDevices.IndexOf(nsd)];
                    }
                    else
                    {
                        this._nativeDevices.Add(nsd);
                        return nsd;
                    }
                }
            }
            else
            {
                IntPtr dev = GetSmartDeviceInstance32(this._instance, physicalDriveIndex);

                if (dev != IntPtr.Zero)
                {
                    NativeSmartDevice nsd = new NativeSmartDevice(dev, physicalDriveIndex);
                    if (this._nativeDevices.Contains(nsd))
                    {
                        return this._nativeDevices[this._nativeDevices.IndexOf(nsd)];
                    }
                    else
                    {
                        this._nativeDevices.Add(nsd);
                        return nsd;
                    }
                }
            }

            return null;
        }

        public IEnumerable<NativeSmartDevice> SmartDevices
        {
            get
            {
                // Probes indexes 0 through 254 lazily, one native lookup per step; since
                // duplicates resolve to the cached wrapper, the same object can be yielded for
                // more than one index.
                for (byte i = 0; i < 255; i++)
                {
                    var dev = this.GetSmartDeviceInstance(i);
                    if (dev != null)
                    {
                        yield return dev;
                    }
                }
            }
        }
        #endregion

        #region internal

        /// <summary>
        /// These static forwarders take a raw device pointer, so NativeSmartDevice calls them
        /// directly; each returns the native function's count unchanged.
        /// </summary>
        internal static Int32 ReadSmartValuesOfDevice(IntPtr device, IntPtr values, Int32 arraySize)
        {
            if (Is64)
            {
                return ReadSmartValuesOfDevice64(device, values, arraySize);
            }
            else
            {
                return ReadSmartValuesOfDevice32(device, values, arraySize);
            }
        }

        internal static Int32 GetModelNumberOfDevice(IntPtr device, IntPtr modelNumberBuffer, Int32 arraySize)
        {
            if (Is64)
            {
                return GetModelNumberOfDevice64(device, modelNumberBuffer, arraySize);
            }
            else
            {
                return GetModelNumberOfDevice32(device, modelNumberBuffer, arraySize);
            }
        }

        internal static Int32 GetSerialNumberOfDevice(IntPtr device, IntPtr serialNumberBuffer, Int32 arraySize)
        {
            if (Is64)
            {
                return GetSerialNumberOfDevice64(device, serialNumberBuffer, arraySize);
            }
            else
            {
                return GetSerialNumberOfDevice32(device, serialNumberBuffer, arraySize);
            }
        }

        internal static Int32 GetFirmwareRevOfDevice(IntPtr device, IntPtr firmwareRevBuffer, Int32 arraySize)
        {
            if (Is64)
            {
                return GetFirmwareRevOfDevice64(device, firmwareRevBuffer, arraySize);
            }
            else
            {
                return GetFirmwareRevOfDevice32(device, firmwareRevBuffer, arraySize);
            }
        }
        #endregion

        #region private

        /// <summary>
        /// IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one.
        /// </summary>
        private static bool Is64 { get { return IntPtr.Size == 8; } }

        /// <summary>
        /// Created by the constructor and zeroed by Dispose.
        /// </summary>
        private IntPtr _instance = IntPtr.Zero;
        /// <summary>
        /// Every wrapper handed out, used to return one object per device identity; this class
        /// never removes entries from it.
        /// </summary>
        private List<NativeSmartDevice> _nativeDevices = new List<NativeSmartDevice>();

        #endregion //private
    }
}
