namespace SystemApiWrapper
{
    public struct NativeIoStatusBlock
    {
        public NativeIoStatusBlock(NtStatusEnum status) : this(status, System.IntPtr.Zero) { }
        /// <summary>
        /// Casting through uint to int keeps all 32 status bits, so 0xC0000001 becomes a negative
        /// int held sign-extended in the pointer-sized field.
        /// </summary>
        public NativeIoStatusBlock(NtStatusEnum status, nint information) : this(new System.IntPtr((int)(uint)status), information) { }
        public NativeIoStatusBlock(nint pointer) : this(pointer, System.IntPtr.Zero) { }
        public NativeIoStatusBlock(nint pointer, nint information)
        {
            _pointer = pointer;
            _information = information;
        }

        /// <summary>
        /// Reverses the constructor's cast, so ToInt32 yields -1073741823 and the uint cast
        /// restores 0xC0000001.
        /// </summary>
        public NtStatusEnum Status => (NtStatusEnum)(uint)_pointer.ToInt32();

        /// <summary>
        /// Holds either a converted status or a raw pointer value passed in directly.
        /// </summary>
        private System.IntPtr _pointer;
        private System.IntPtr _information;
    }
}
