namespace Windows.Win32.Foundation
{
    using global::System;

    /// <summary>An opaque handle, such as the notification handle returned by the Notify* IP Helper functions.</summary>
    internal readonly partial struct HANDLE : IEquatable<HANDLE>
    {
        internal readonly nint Value;

        internal HANDLE(nint value) => this.Value = value;

        /// <summary>Gets a value indicating whether this handle is zero.</summary>
        internal bool IsNull => this.Value == default;

        public bool Equals(HANDLE other) => this.Value == other.Value;

        public override bool Equals(object? obj) => obj is HANDLE other && this.Equals(other);

        public override int GetHashCode() => this.Value.GetHashCode();

        public static bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

        public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);
    }
}
