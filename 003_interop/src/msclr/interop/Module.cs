/*
 * Collects the native-interop surface used by the rest of the program: unmanaged entry points
 * declared as externs, managed helpers that read or write the leading word of fixed-size native
 * records, lock helpers built on a pinned GC handle, and a retrying connection to an HPC cluster
 * head through the shared HpcGlobals.Scheduler. marshal_context holds objects for later disposal,
 * while NativeBuffer and HGlobalUnicodeString each own one unmanaged allocation released by
 * Dispose. The structs at the end are sized byte blocks that give pointers a type and a size;
 * managed code here touches at most their first eight bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module
{
    /// <summary>
    /// FixedAddressValueType keeps this static at one address for its whole lifetime, so a pointer
    /// to it stays valid; GetHeldObject treats a non-null value as the IntPtr form of a GCHandle.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* gcHandlePointer;

    /// <summary>
    /// DecodePointer reverses EncodePointer within the same process, so a value stored encoded must
    /// pass through it before it is dereferenced.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* DecodePointer(void* Ptr);

    /// <summary>
    /// The value EncodePointer returns is not a usable address until it has been passed back
    /// through DecodePointer.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* EncodePointer(void* Ptr);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ReleaseContainer(std._Container_base0* container);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.locale.LocaleId* InitLocaleId(std.locale.LocaleId* id, ulong value);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern void RunNativeRoutine();

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void NativeTextRoutineA(sbyte* text);

    /// <summary>
    /// The time externs take pointers to the fixed-size structs declared at the end, so callers
    /// must supply storage of at least each struct's declared Size.
    /// </summary>
    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Int32 SystemTimeToTzSpecificLocalTime(_TIME_ZONE_INFORMATION* timeZone, _SYSTEMTIME* universalTime, _SYSTEMTIME* localTime);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe UInt32 GetTimeZoneInformation(_TIME_ZONE_INFORMATION* timeZone);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Int32 FileTimeToSystemTime(_FILETIME* fileTime, _SYSTEMTIME* systemTime);

    /// <summary>
    /// findData must point at a full 320-byte _WIN32_FIND_DATAA block, which the call fills.
    /// </summary>
    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* FindFirstFileA(sbyte* fileName, _WIN32_FIND_DATAA* findData);

    /// <summary>
    /// size is the destination capacity in bytes including the terminator; a nonzero return means
    /// the copy did not happen.
    /// </summary>
    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Int32 strcpy_s(sbyte* destination, ulong size, sbyte* source);

    /// <summary>
    /// length is in and out: the buffer size in characters going in, the count written coming out.
    /// </summary>
    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe UInt32 MsiGetProductInfoW(char* product, char* property, char* value, UInt32* length);

    /// <summary>
    /// This native Sleep is separate from the Thread.Sleep that ConnectToCluster uses for its
    /// waits.
    /// </summary>
    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(UInt32 milliseconds);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Int32 atoi(sbyte* text);

    /// <summary>
    /// A wideLength of -1 treats wideText as null-terminated, and the returned count then includes
    /// the terminator; a multiByteLength of 0 asks only for the needed size.
    /// </summary>
    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Int32 WideCharToMultiByte(UInt32 codePage, UInt32 flags, char* wideText, Int32 wideLength, sbyte* multiByteText, Int32 multiByteLength, sbyte* defaultChar, Int32* usedDefaultChar);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void NativeTextRoutineB(sbyte* text);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* NativeTextLookupA(Int32 code);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* NativeTextLookupB(Int32 code);

    /// <summary>
    /// The @ prefix lets the C# keyword new serve as the method name.
    /// </summary>
    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* @new(UInt64 size);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* AllocateNative(UInt64 size);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* exceptionObject, Int32 state);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern Int32 __CxxQueryExceptionSize();

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Int32 __CxxDetectRethrow(void* exceptionPointers);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Int32 __CxxRegisterExceptionObject(void* exceptionPointers, void* storage);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Int32 __CxxExceptionFilter(void* exceptionPointers, void* type, Int32 flags, void* copy);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _CxxThrowException(void* exceptionObject, _s__ThrowInfo* throwInfo);

    /// <summary>
    /// FreeOpaqueHandle and NativeBuffer both release their native memory through this call.
    /// </summary>
    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void FreeNative(void* pointer);

    /// <summary>
    /// count is in bytes, and the result is null when value does not occur within them.
    /// </summary>
    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* memchr(void* buffer, Int32 value, ulong count);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* pointer);

    /// <summary>
    /// Unlike memcpy, the source and destination ranges may overlap.
    /// </summary>
    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* memmove(void* destination, void* source, ulong count);

    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Int32 __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

    /// <summary>
    /// terminate does not return to its caller.
    /// </summary>
    [DllImport("msvcrt", SetLastError = true, CallingConvention = CallingConvention.Cdecl), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    /// <summary>
    /// Unlike the one-pointer extern delete, this overload has an empty body and frees neither
    /// pointer.
    /// </summary>
    internal static unsafe void delete(void* pointer, void* place)
    {
    }

    /* Summary: The function ConnectToCluster retries the connection */
    internal static void ConnectToCluster(String strClusterHeadName)
    {
        // Each failed attempt is followed by a sleep that starts at one second and grows by half
        // each time, and the loop ends once the summed sleeps pass fifteen seconds. Traced: sleeps
        // of 1000, 1500, 2250, 3375 and 5062.5 ms bring the total to 13187.5; the next 7593.75
        // would overshoot, so it is cut to 1813.5, the total reaches 15001 and the loop stops
        // after six connect attempts.
        double dWaitTimeout;
        double dWaitTime;
        double dTotalWait;
        bool bLoopContinueFlag;
        // err keeps the most recent failure; it is only read when bConnected is false, and every
        // failed attempt has set it by then.
        Exception err;
        bool bConnected = false;

        dWaitTimeout = 15000;  /* Total wait in ms */
        dWaitTime = 1000;      /* Starting wait time */
        dTotalWait = 0;
        bLoopContinueFlag = true;
        err = null;
        while (bLoopContinueFlag)
        {
            // Reset on each pass so a stale success can never skip the retry logic.
            bConnected = false;

            try
            {
                // The lazy Scheduler getter can throw ApplicationException while constructing;
                // that is not a credential error, so it is retried like a failed Connect.
                HpcGlobals.Scheduler.Connect(strClusterHeadName);
                bConnected = true;
            }
            catch(Exception _err)
            {
                err = _err;
            }
            if (!bConnected)
            {
                // Credential errors will not fix themselves, so they skip the waits and fall
                // through to the loop exit with bConnected still false.
                if (!(err is System.Security.Authentication.InvalidCredentialException))
                {
                    // The cast truncates, so a wait of 5062.5 sleeps 5062 ms while the total still
                    // adds the full double.
                    Thread.Sleep((Int32)dWaitTime);
                    dTotalWait += dWaitTime;
                    // Tested after sleeping, so the last sleep is taken even when it ends the loop
                    // with no further attempt.
                    if (dTotalWait > dWaitTimeout)
                    {
                        bLoopContinueFlag = false;
                        // continue re-tests the loop condition, now false, so the while exits with
                        // bConnected false and the throw below runs.
                        continue;
                    }
                    dWaitTime = dWaitTime * 1.5;
                    if (dTotalWait + dWaitTime > dWaitTimeout)
                    {
                        // The +1 makes the next total strictly exceed the timeout, so the check
                        // above stops the loop after that sleep rather than allowing another round
                        // at exactly 15000.
                        dWaitTime = dWaitTimeout - dTotalWait + 1;
                    }
                    continue;
                }
            }
            // Reached on success or on a credential error; either way the loop ends here.
            bLoopContinueFlag = false;
        }
        if (!bConnected)
        {
            // Only the base error's message text is carried over; the exception itself is not
            // attached as InnerException.
            throw new ApplicationException(String.Format("Error: Unable to connect to cluster {0}. Check your internet connectivity, and that the cluster is online. (Base error: {1})", strClusterHeadName, err.Message));
        }
    }

    /// <summary>
    /// When both pointers name the same block nothing is done and target is returned as is;
    /// otherwise target is tidied before source is copied into it.
    /// </summary>
    internal static unsafe std.NativeBlock32* AssignNativeBlock(std.NativeBlock32* target, std.NativeBlock32* _Right)
    {
        if (target != _Right)
        {
            TidyBlock(target, true, 0UL);
            CopyBlock(target, _Right);
        }
        return target;
    }

    /// <summary>
    /// Uses the same tidy call as NativeBlock32.DestroyBlock, so both release paths behave alike.
    /// </summary>
    internal static unsafe void DestroyNativeBlock(std.NativeBlock32* block)
    {
        TidyBlock(block, true, 0UL);
    }

    internal static unsafe void DestroyIterator(std.NativeIterator* iterator)
    {
        ReleaseIterator(iterator);
    }

    internal static unsafe void DestroyFacet(std.NativeFacet* facet)
    {
        ReleaseFacet(facet);
    }

    /// <summary>
    /// The handle's first eight bytes are taken as the address to free; the NativeHandle8 storage
    /// itself stays with the caller.
    /// </summary>
    internal static unsafe void FreeOpaqueHandle(msclr.interop.details.NativeHandle8* handle)
    {
        FreeNative((void*)*(long*)handle);
    }

    /// <summary>
    /// Only the first eight of the sixteen source bytes are copied into _Ans, and _Ans is then
    /// returned.
    /// </summary>
    internal static unsafe std.NativeRecordTarget* CopyRecord16(std.NativeRecord16* source, std.NativeRecordTarget* _Ans)
    {
        *(long*)_Ans = *(long*)source;
        return _Ans;
    }

    /// <summary>
    /// Equality means the leading eight bytes match; any bytes past them are not compared.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool EqualsHandle(std.NativeComparable* left, std.NativeComparable* _Right)
    {
        return *(long*)left == *(long*)_Right;
    }

    /// <summary>
    /// The node address becomes the handle's leading word: a node at 0x1000 yields a handle whose
    /// first eight bytes hold 0x1000.
    /// </summary>
    internal static unsafe std.NativeListHandle* InitListNode(std.NativeListHandle* handle, std.NativeListNode* _Pnode, std.NativeListHead* _Plist)
    {
        *(long*)handle = (long)_Pnode;
        return handle;
    }

    /// <summary>
    /// Returns a boxed GCHandle rebuilt from the pinned pointer, or null when none has been stored;
    /// callers must unbox it to GCHandle to reach its Target.
    /// </summary>
    [DebuggerStepThrough, SecurityCritical]
    internal static unsafe ValueType GetHeldObject()
    {
        ValueType result;
        if (gcHandlePointer != null)
        {
            IntPtr _SafeGcHandle = new IntPtr(gcHandlePointer);
            result = GCHandle.FromIntPtr(_SafeGcHandle);
        }
        else
        {
            result = null;
        }
        return result;
    }

    [DebuggerStepThrough, SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasLockObject()
    {
        // EnterLock and ExitLock call GetLockObject again, so this check covers only the result of
        // this call.
        return GetLockObject() != null;
    }

    [DebuggerStepThrough, SecurityCritical]
    internal static void EnterLock()
    {
        // Monitor.Enter throws ArgumentNullException on a null object, so callers that have not
        // checked HasLockObject should use TryEnterLock.
        Monitor.Enter(GetLockObject());
    }

    [DebuggerStepThrough, SecurityCritical]
    internal static void ExitLock()
    {
        // Must pair with an earlier EnterLock on the same thread, because Monitor.Exit throws
        // SynchronizationLockException otherwise.
        Monitor.Exit(GetLockObject());
    }

    [SecurityCritical, DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        // Returns false without locking when no lock object exists, so the caller knows to skip
        // the exit; a true result must be matched by TryExitLock or ExitLock.
        bool result = false;
        if (HasLockObject())
        {
            EnterLock();
            result = true;
        }
        return result;
    }

    [SecurityCritical, DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        // True only when a lock object existed and Exit completed; if this thread did not hold the
        // lock, Monitor.Exit throws instead of returning false.
        bool result = false;
        if (HasLockObject())
        {
            ExitLock();
            result = true;
        }
        return result;
    }
}

namespace msclr.interop
{
    /// <summary>
    /// Base of NativeBuffer and HGlobalUnicodeString; _Needs_Context is one static flag shared by
    /// every instance and starts true.
    /// </summary>
    internal class context_node_base
    {
        public context_node_base()
        {
        }

        public static bool _Needs_Context = true;
    }

    internal class marshal_context : IDisposable
    {
        /// <summary>
        /// __clean_up disposes these in insertion order; entries that are not IDisposable stay in
        /// the list but are passed over.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public marshal_context()
        {
        }

        /// <summary>
        /// The list is not emptied afterwards, so a second Dispose disposes the same items again.
        /// </summary>
        private void __clean_up()
        {
            LinkedList<object>.Enumerator enumerator = _clean_up_list.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    IDisposable idisposable_current = enumerator.Current as IDisposable;
                    if (idisposable_current != null)
                    {
                        idisposable_current.Dispose();
                    }
                }
                while (enumerator.MoveNext());
            }
        }

        /// <summary>
        /// On the false path nothing is touched, because list items may already have been finalized
        /// by then.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                __clean_up();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because the list has already been cleaned up by this
            // point.
            GC.SuppressFinalize(this);
        }

        public class CleanupMarkerI
        {
            public CleanupMarkerI()
            {
            }
        }

        public class CleanupMarkerJ
        {
            public CleanupMarkerJ()
            {
            }
        }
    }

    internal class NativeBuffer : context_node_base, IDisposable
    {
        /// <summary>
        /// _ptr keeps its value after being freed, so Dispose must run at most once per instance.
        /// </summary>
        private unsafe sbyte* _ptr;

        private unsafe void ReleaseBuffer()
        {
            Module.FreeNative((void*)_ptr);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches free the same pointer; ReleaseBuffer is the same FreeNative call.
            if (disposing)
            {
                Module.FreeNative((void*)_ptr);
            }
            else
            {
                ReleaseBuffer();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class HGlobalUnicodeString : context_node_base, IDisposable
    {
        private IntPtr _ip;

        /// <summary>
        /// Copies _from_object into unmanaged UTF-16 memory and writes its address to *_to_object;
        /// that pointer is valid only until Dispose. A null string yields IntPtr.Zero, which
        /// FreeHandle then skips.
        /// </summary>
        public unsafe HGlobalUnicodeString(char** _to_object, string _from_object)
        {
            IntPtr handle = Marshal.StringToHGlobalUni(_from_object);
            _ip = handle;
            *_to_object = (char*)_ip.ToPointer();
        }

        /// <summary>
        /// FreeHGlobal matches the StringToHGlobalUni allocation; _ip keeps its value after
        /// freeing, so Dispose must run at most once.
        /// </summary>
        private void FreeHandle()
        {
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches call FreeHandle, so the memory is released whether or not the call
            // comes from Dispose.
            if (disposing)
            {
                FreeHandle();
            }
            else
            {
                FreeHandle();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace std
{
    /// <summary>
    /// Size reserves 32 bytes though the only field covers the first eight; the remaining bytes are
    /// reachable only through a pointer to the block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [UnsafeValueType]
    [NativeCppClass]
    internal struct NativeBlock32
    {
        private long value;

        [SpecialName]
        public static unsafe void DestroyBlock(NativeBlock32* block)
        {
            // Performs the same tidy as Module.DestroyNativeBlock and the first step of
            // AssignNativeBlock.
            Module.TidyBlock(block, true, 0UL);
        }
    }

    [NativeCppClass]
    internal struct NativeAssignable
    {
        /// <summary>
        /// The empty body means assignment through this member copies nothing.
        /// </summary>
        [SpecialName]
        public static unsafe void AssignFrom(NativeAssignable* target, NativeAssignable* source)
        {
        }
    }
}

/// <summary>
/// Sizes 41, 49, 50, 51 and 22 are not multiples of eight; StructLayout Size sets the reserved byte
/// count while the long field sets the alignment.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 41)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeRecord41
{
    private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 49)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeRecord49
{
    private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 50)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeRecord50
{
    private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 51)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeRecord51
{
    private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 22)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeRecord22
{
    private long value;
}

/// <summary>
/// These records hold an int field and so align on four bytes; NativeRecord20A and NativeRecord20B
/// share a size but stay distinct pointer types.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct NativeRecord20A
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct NativeRecord20B
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct NativeRecord28
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
internal struct NativeRecord12
{
    private int value;
}

/// <summary>
/// Sixteen bytes fits two 64-bit pointers, as in the Windows EXCEPTION_POINTERS pair;
/// __FrameUnwindFilter takes a pointer to it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _EXCEPTION_POINTERS
{
    private long value;
}

/// <summary>
/// Eight bytes, as in the Windows FILETIME pair of 32-bit halves, which FileTimeToSystemTime reads.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct _FILETIME
{
    private int value;
}

/// <summary>
/// Sixteen bytes for the eight 16-bit SYSTEMTIME fields, hence the short field.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[UnsafeValueType]
[NativeCppClass]
internal struct _SYSTEMTIME
{
    private short value;
}

/// <summary>
/// 172 bytes is the Windows TIME_ZONE_INFORMATION size; GetTimeZoneInformation and
/// SystemTimeToTzSpecificLocalTime both take it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 172)]
[NativeCppClass]
[UnsafeValueType]
internal struct _TIME_ZONE_INFORMATION
{
    private int value;
}

/// <summary>
/// 320 bytes covers WIN32_FIND_DATAA with its fixed-length ANSI name buffers, which FindFirstFileA
/// fills.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 320)]
[UnsafeValueType]
[NativeCppClass]
internal struct _WIN32_FIND_DATAA
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
[UnsafeValueType]
internal struct _s__CatchableType
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
[UnsafeValueType]
[NativeCppClass]
internal struct _s__RTTIBaseClassDescriptor2
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct _s__RTTIClassHierarchyDescriptor
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
internal struct _s__RTTICompleteObjectLocator2
{
    private int value;
}

/// <summary>
/// Of the exception-handling descriptors above, this is the one passed to _CxxThrowException.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct _s__ThrowInfo
{
    private int value;
}

/// <summary>
/// distGuidDirInfoStruct, distJobIdElem and distNodeInfoStruct are opaque here; only their sizes of
/// 64, 8 and 1080 bytes are fixed.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
[UnsafeValueType]
internal struct distGuidDirInfoStruct
{
    private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct distJobIdElem
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 1080)]
[UnsafeValueType]
[NativeCppClass]
internal struct distNodeInfoStruct
{
    private long value;
}

namespace msclr.interop.details
{
    /// <summary>
    /// Exactly one 64-bit word, which FreeOpaqueHandle reads as the address to free.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeHandle8
    {
        private long value;
    }
}

namespace std
{
    /// <summary>
    /// Each error category struct is a single eight-byte word that no managed code in this class
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct _Generic_error_category
    {
        private long value;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct _Iostream_error_category
    {
        private long value;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeRecord8
    {
        private long value;
    }

    [StructLayout(LayoutKind.Sequential, Size = 48)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct NativeRecord48
    {
        private long value;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct _System_error_category
    {
        private long value;
    }

    /// <summary>
    /// Source type of Module.CopyRecord16, which copies only its first half.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    internal struct NativeRecord16
    {
        private long value;
    }
}
