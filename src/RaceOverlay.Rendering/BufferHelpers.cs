/*
 * Views a buffer value as a run of elements of another type, either as a read-only span or as a
 * reference to one element, reading and writing the caller's own storage.
 */
using System.Runtime.CompilerServices;

namespace RaceOverlay.Rendering
{
    internal sealed class BufferHelpers
    {
        /// <summary>
        /// The length is not checked, so it must not exceed the number of elements that fit inside
        /// the buffer.
        /// </summary>
        internal static System.ReadOnlySpan<TElement> AsReadOnlySpan<TBuffer, TElement>(in TBuffer buffer, int length)
            => System.Runtime.InteropServices.MemoryMarshal
                .CreateReadOnlySpan(
                    in System.Runtime.CompilerServices.Unsafe.As<TBuffer, TElement>(
                        ref System.Runtime.CompilerServices.Unsafe.AsRef(in buffer)),
                    length);
        /// <summary>
        /// The index is added unchecked to the buffer's start, so it must stay inside the buffer;
        /// writes through the result change the buffer.
        /// </summary>
        internal static ref TElement ElementRef<TBuffer, TElement>(ref TBuffer buffer, int index)
            => ref System.Runtime.CompilerServices.Unsafe.Add(
                ref System.Runtime.CompilerServices.Unsafe.As<TBuffer, TElement>(ref buffer), index);
    }
}
