namespace Windows.Win32.Networking.WinSock
{
    using global::System;
    using global::System.Diagnostics.CodeAnalysis;

    /// <inheritdoc cref="IN6_ADDR"/>
    [global::System.Runtime.CompilerServices.InlineArray(16)]
    internal partial struct __byte_16
    {
        public byte _0;

        /// <summary>Gets the sixteen bytes as a read-only span over this value.</summary>
        [UnscopedRef]
        internal readonly ReadOnlySpan<byte> AsReadOnlySpan() => this;
    }

    /// <inheritdoc cref="SOCKADDR_IN"/>
    [global::System.Runtime.CompilerServices.InlineArray(8)]
    internal partial struct __byte_8
    {
        public byte _0;
    }
}
