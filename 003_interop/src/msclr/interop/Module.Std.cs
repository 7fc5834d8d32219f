using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial class Module
{
    /// <summary>
    /// Releases a native string block: the 32 bytes are cleared, leaving an empty block.
    /// </summary>
    internal static unsafe void TidyBlock(std.NativeBlock32* block, [MarshalAs(UnmanagedType.U1)] bool built, ulong newSize)
    {
        *block = default(std.NativeBlock32);
    }

    /// <summary>
    /// Copies the 32 bytes of the source block into the target.
    /// </summary>
    internal static unsafe void CopyBlock(std.NativeBlock32* target, std.NativeBlock32* source)
    {
        *target = *source;
    }

    /// <summary>
    /// The iterator owns no memory, so destroying it releases nothing.
    /// </summary>
    internal static unsafe void ReleaseIterator(std.NativeIterator* iterator)
    {
    }

    /// <summary>
    /// The facet owns no memory, so destroying it releases nothing.
    /// </summary>
    internal static unsafe void ReleaseFacet(std.NativeFacet* facet)
    {
    }

    /// <summary>
    /// The lock object is the target of the GCHandle that gcHandlePointer holds, or null.
    /// </summary>
    internal static object GetLockObject()
    {
        ValueType held = GetHeldObject();
        return held == null ? null : ((GCHandle)held).Target;
    }
}

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeIterator
    {
        private long value;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeFacet
    {
        private long value;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeRecordTarget
    {
        private long value;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeComparable
    {
        private long value;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeListHandle
    {
        private long value;
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct NativeListNode
    {
        private long value;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    internal struct NativeListHead
    {
        private long value;
    }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    [NativeCppClass]
    internal struct _Container_base0
    {
    }

    internal struct locale
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        internal struct LocaleId
        {
            private long value;
        }
    }
}
