namespace Windows.Win32.NetworkManagement.IpHelper
{
    using global::System;
    /// <inheritdoc cref="MIB_IF_ROW2"/>
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [global::System.Runtime.CompilerServices.InlineArray(257)]
    internal partial struct __char_257
    {
        public char _0;

        /// <summary>Returns the characters before the first NUL, or all of them when there is none.</summary>
        public override readonly string ToString()
        {
            ReadOnlySpan<char> chars = this;
            int end = chars.IndexOf('\0');
            return new string(end < 0 ? chars : chars[..end]);
        }
    }

    /// <inheritdoc cref="MIB_IF_ROW2"/>
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [global::System.Runtime.CompilerServices.InlineArray(32)]
    internal partial struct __byte_32
    {
        public byte _0;
    }

    /// <inheritdoc cref="MIB_IPINTERFACE_ROW"/>
    [global::System.Runtime.CompilerServices.InlineArray(16)]
    internal partial struct __uint_16
    {
        public uint _0;
    }
}
