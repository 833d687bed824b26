namespace Windows.Win32.Foundation
{
    /// <summary>A one-byte Boolean (BOOLEAN in winnt.h): zero is FALSE, any other value TRUE.</summary>
    internal readonly partial struct BOOLEAN
    {
        internal readonly byte Value;

        internal BOOLEAN(byte value) => this.Value = value;

        internal BOOLEAN(bool value) => this.Value = value ? (byte)1 : (byte)0;

        public static implicit operator bool(BOOLEAN value) => value.Value != 0;

        public static implicit operator BOOLEAN(bool value) => new BOOLEAN(value);
    }
}
