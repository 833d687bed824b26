namespace Windows.Win32
{
    using global::System;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// The trailing array of a variable-length native table (declared with one element in C, such
    /// as Table[ANY_SIZE]); the count lives in the table's own header field.
    /// </summary>
    /// <typeparam name="T">The row type.</typeparam>
    internal struct VariableLengthInlineArray<T>
        where T : unmanaged
    {
        internal T e0;

        /// <summary>Gets the row at <paramref name="index"/>; the caller keeps it within the table's count.</summary>
        [UnscopedRef]
        internal ref T this[int index] => ref Unsafe.Add(ref this.e0, index);

        /// <summary>Gets the first <paramref name="length"/> rows, the table's entry count, as a span.</summary>
        [UnscopedRef]
        internal Span<T> AsSpan(int length) => MemoryMarshal.CreateSpan(ref this.e0, length);
    }
}
