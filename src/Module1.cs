/*
 * Holds three kinds of code: startup and shutdown bookkeeping for a mixed native and managed
 * module, a small binary command frame format, and an NMEA sentence parser; Main starts the
 * Windows Forms window. Module loading stores a fallback error text in a GCHandle kept inside a
 * native block and counts domains. On failure it undoes the count and rethrows with that text,
 * while unload and process exit run exit callbacks and clear the same flags. ParseNmea splits a
 * sentence into 28-byte NativeBlock fields and hands them to a per-type parser that writes into
 * one fixed-layout NMEA block. The Get and Format accessors read that block back at the same byte
 * offsets, and a NativeBlock built by the managed ConstructNativeBlock owns a copy that
 * DestroyNativeBlock must release.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using CrtImplementationDetails;

internal static partial class Module1
{
	/// <summary>
	/// The first OnAppDomainUnload that gets past exitRegistered sets this to 1 through
	/// Interlocked.Exchange, so the unload work runs once; ResetExitGuard puts it back to 0.
	/// FixedAddressValueType keeps each of these statics at one address for the life of the domain.
	/// </summary>
	[FixedAddressValueType]
	internal static int exitGuard;

	[FixedAddressValueType]
	internal static Progress.State atexitState;

	[FixedAddressValueType]
	internal static bool domainStarted;

	[FixedAddressValueType]
	internal static Progress.State threadExitState;

	/// <summary>
	/// OnAppDomainUnload does nothing while this is 0; ResetExitRegistered sets it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int exitRegistered;

	[FixedAddressValueType]
	internal static Progress.State moduleState;

	[FixedAddressValueType]
	internal static Progress.State loadState;

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern unsafe void* _getFiberPtrId();

	/// <summary>
	/// Capacity of the per-domain exit list in entries: _initatexit_app_domain sets it to 32 for a
	/// 128-byte block, so each entry is counted as four bytes.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe uint __exit_list_size_app_domain;

	/// <summary>
	/// Start of the per-domain exit list, kept in the encoded form returned by _encode_pointer.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// End of the used part of that list; right after _initatexit_app_domain it equals the start,
	/// which means no entries yet.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// Raw GCHandle value of the lock object used by the cache lock methods, or null when none is
	/// stored; GetCachedHandleValue turns it back into a GCHandle.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* cachedHandle;

	/// <summary>
	/// Number of EnsureCachedHandle calls not yet matched by DecrementLockDepth or
	/// ReleaseLockDepth; when it drops to 0 the handle is cleared.
	/// </summary>
	[FixedAddressValueType]
	internal static int lockDepth;

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void _amsg_exit(int errorCode);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void __security_init_cookie();

	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void Sleep(uint milliseconds);

	[DllImport("msvcm90.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void ThrowModuleLoadException(string message, Exception innerException);

	[DllImport("msvcm90.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void ThrowModuleLoadException(string message);

	[DllImport("msvcm90.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void CallNativeRoutine();

	[DllImport("msvcm90.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException);

	[DllImport("msvcm90.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void RegisterModuleUninitializer(EventHandler handler);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void _cexit();

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void terminate();

	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe std.locale.facet* ConstructFacet(std.locale.facet* facet);

	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe NativeBlock* ConstructNativeBlock(NativeBlock* block, NativeBlock* source);

	/// <summary>
	/// Frees the text that the managed ConstructNativeBlock(block, text) stored in the first
	/// pointer-sized word of the block, then nulls that word so GetNativeBlockText no longer
	/// returns the freed copy.
	/// </summary>
	public static unsafe void DestroyNativeBlock(NativeBlock* block)
	{
		Marshal.FreeHGlobal(new IntPtr(*(sbyte**)block));
		*(sbyte**)block = null;
	}

	/// <summary>
	/// Returns the first pointer-sized word, the NUL-terminated text; it stays valid only until
	/// DestroyNativeBlock runs on the same block.
	/// </summary>
	public static unsafe sbyte* GetNativeBlockText(NativeBlock* block)
	{
		return *(sbyte**)block;
	}

	/// <summary>
	/// RegisterFacet allocates its 8-byte list nodes here, and DestroyFacNode and RegisterFacet
	/// release them with delete.
	/// </summary>
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* @new(uint size);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void delete(void* pointer);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void DeleteArray(void* pointer);

	/// <summary>
	/// _Fac_tidy_m takes lock kind 0 here around its walk of the facet list and leaves it with
	/// LeaveNativeLock of the same kind.
	/// </summary>
	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void EnterNativeLock(int lockKind);

	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void LeaveNativeLock(int lockKind);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe std.exception* CopyException(std.exception* exception, std.exception* source);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void DestroyException(std.exception* exception);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void abort();

	/// <summary>
	/// _initatexit_m and _initatexit_app_domain pass each new exit-list block through this before
	/// storing it.
	/// </summary>
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* _encode_pointer(void* pointer);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* _decode_pointer(void* pointer);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* _encoded_null();

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe NativeValue* CopyNativeValue(NativeValue* value, NativeValue* source);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern int __CxxQueryExceptionSize();

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int __CxxDetectRethrow(void* exceptionPointers);

	/// <summary>
	/// Fills the header of a FUR payload: packet id, command, then the value in big-endian order.
	/// </summary>
	public static unsafe void genfurcmd(FUR_CMD_NAME command, uint value, FUR_HEADER* header)
	{
		// The packet id comes from getpacketid, so every header gets the same id whatever the
		// command.
		getpacketid(command, &header->PacketId);
		// The command's enum value is truncated to its low byte.
		header->Command = (byte)command;
		// Value bytes go most significant first, so 0x00012C00 is written as 00 01 2C 00, the
		// order parsefur reads back.
		header->Value[0] = (byte)(value >> 24);
		header->Value[1] = (byte)(value >> 16);
		header->Value[2] = (byte)(value >> 8);
		header->Value[3] = (byte)value;
	}

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void __CxxUnregisterExceptionObject(void* exceptionObject, int rethrow);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int __CxxExceptionFilter(void* exceptionPointers, void* type, int flags, void* handler);

	/// <summary>
	/// Writes through the pointer so a caller can fill a header field in place; parsefur asks for
	/// the ACK id to know what to accept, but the command does not change the result.
	/// </summary>
	public static unsafe void getpacketid(FUR_CMD_NAME command, byte* packetId)
	{
		// Every FUR command travels in the same message id.
		*packetId = 0xB4;
	}

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int __CxxRegisterExceptionObject(void* exceptionPointers, void* storage);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe sbyte* GetExceptionMessage(std.exception* exception);

	/// <summary>
	/// Reads a binary frame (A0 A2, payload length, payload, CRC, B0 B3) into data and returns the
	/// payload length, or 0 when the frame is no FUR frame.
	/// </summary>
	public static unsafe uint parsefur(byte* buffer, uint length, FUR_DATA* data)
	{
		byte packetId;
		getpacketid(FUR_CMD_NAME.ACK, &packetId);
		// Fourteen is the smallest frame: two start bytes, two length bytes, a six-byte payload
		// (id, command, four value bytes) and four trailing bytes. The length test comes first, so
		// the || stops before buffer[4] is read from a shorter buffer.
		if (length < 14 || buffer[0] != 0xA0 || buffer[1] != 0xA2 || buffer[4] != packetId)
		{
			return 0;
		}
		// The payload length is big-endian: bytes 00 06 give 6.
		uint payloadLength = (uint)(buffer[2] << 8 | buffer[3]);
		// The eight bytes beyond the payload are the two start bytes, the two length bytes and
		// four trailing bytes; with a 6-byte payload only a 14-byte buffer passes.
		if (payloadLength + 8 != length)
		{
			return 0;
		}
		data->PacketId = buffer[4];
		data->Command = (FUR_CMD_NAME)buffer[5];
		// Rebuilds the value in the same big-endian order genfurcmd writes, so 00 01 2C 00 gives
		// 0x00012C00.
		data->Value = (uint)(buffer[6] << 24 | buffer[7] << 16 | buffer[8] << 8 | buffer[9]);
		// The payload length is returned rather than the value, so a caller tells a parsed frame
		// from a rejected one by testing for 0.
		return payloadLength;
	}

	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe NativeBlock* ConstructNativeBlock(NativeBlock* block);

	/// <summary>
	/// Keeps a NUL-terminated copy of the text and stores its pointer at the start of the block.
	/// </summary>
	public static unsafe NativeBlock* ConstructNativeBlock(NativeBlock* block, sbyte* text)
	{
		// Counts bytes up to the NUL, as strlen would, so the text must be NUL-terminated.
		int length = 0;
		while (text[length] != 0)
		{
			length++;
		}
		// One byte more than the length so the terminator is copied too; empty text gives a
		// one-byte copy holding only the NUL.
		sbyte* copy = (sbyte*)Marshal.AllocHGlobal(length + 1).ToPointer();
		Buffer.MemoryCopy(text, copy, length + 1, length + 1);
		*(sbyte**)block = copy;
		// The caller owns the copy and releases it with DestroyNativeBlock.
		return block;
	}

	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe NativeBlock* AssignNativeBlock(NativeBlock* block, NativeBlock* source);

	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe NativeBlock* AssignNativeBlock(NativeBlock* block, sbyte* text);

	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe sbyte* GetNativeBlockChar(NativeBlock* block, uint index);

	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe uint GetNativeBlockLength(NativeBlock* block);

	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe uint FindInNativeBlock(NativeBlock* block, sbyte character, uint offset);

	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe NativeBlock* SubNativeBlock(NativeBlock* block, NativeBlock* result, uint offset, uint count);

	[DllImport("msvcp90.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int CompareNativeBlock(NativeBlock* block, sbyte* text);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe double atof(sbyte* text);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int atoi(sbyte* text);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* memmove(void* destination, void* source, uint count);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* memcpy(void* destination, void* source, uint count);

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeDllMainUnset()
	{
		// True when a reason has been recorded, that is when the field differs from uint.MaxValue,
		// which stands for none here.
		return __native_dllmain_reason != uint.MaxValue;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeProcessAttach()
	{
		// Reason 1 is process attach and reason 0 process detach, as in the Windows DllMain reason
		// codes.
		return __native_dllmain_reason == 1;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeProcessDetach()
	{
		return __native_dllmain_reason == 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeVcclrItUnset()
	{
		return __native_vcclrit_reason != uint.MaxValue;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ShouldSkipNativeShutdown()
	{
		// Only when a DllMain reason is recorded and no vcclrit reason is does the answer depend
		// on the reason: 1 or 0 give false, and any other value such as 2 gives true. Every other
		// combination gives true.
		if (__native_dllmain_reason != uint.MaxValue && __native_vcclrit_reason == uint.MaxValue)
		{
			return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
		}
		return true;
	}

	internal static unsafe int KeepAliveCookie(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeStartupPending()
	{
		// && binds tighter than ||, so this is true when the per-process part exists but is not
		// initialized, or when the native part exists, is not initialized and its startup state is
		// still uninitialized.
		if (HasPerProcess() && !initializedPerProcess || HasNative() && !initializedNative && __native_startup_state == __enative_startup_state.uninitialized)
		{
			return true;
		}
		return false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsExitHandled()
	{
		return exitHandled;
	}

	internal static void ResetExitRegistered()
	{
		exitRegistered = 0;
	}

	internal static void ResetExitGuard()
	{
		exitGuard = 0;
	}

	internal static void ResetDomainStarted()
	{
		domainStarted = false;
	}

	internal static void ResetModuleState()
	{
		moduleState = Progress.State.NotStarted;
	}

	internal static void ResetThreadExitState()
	{
		threadExitState = Progress.State.NotStarted;
	}

	internal static void ResetLoadState()
	{
		loadState = Progress.State.NotStarted;
	}

	internal static void ResetAtexitState()
	{
		atexitState = Progress.State.NotStarted;
	}

	internal static unsafe void ReportInitializeFailure(LanguageSupport* support)
	{
		// The text is stored before the call, so if InitializeDefaultDomain throws,
		// GetErrorMessage on the same support block returns this text. The block needs a handle
		// from AllocateErrorHandle first.
		SetErrorMessage((NativeHandle*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeDefaultDomain();
	}

	[DebuggerStepThrough]
	internal static unsafe void ReportUnloadRegistrationFailure(LanguageSupport* support)
	{
		// Same order as ReportInitializeFailure: the message comes first, then OnAppDomainUnload
		// is registered for unload events.
		SetErrorMessage((NativeHandle*)support, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(OnAppDomainUnload);
	}

	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	internal static unsafe int OnProcessExit(void* cookie)
	{
		// Callbacks run first while the runtime is still marked as initialized; the flags are
		// cleared after.
		_exit_callback();
		initializedPerProcess = false;
		// _cexit runs only when native startup was begun from here, and the startup state goes
		// back to uninitialized so a later start does not treat it as done.
		if (nativeInitializedFromStartup)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.uninitialized;
			nativeInitializedFromStartup = false;
		}
		initializedNative = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void OnAppDomainUnload(object source, EventArgs arguments)
	{
		// Exchange returns the old guard and leaves 1, so only the first caller sees 0 and later
		// calls return at once; nothing runs while exitRegistered is 0.
		if (exitRegistered != 0 && Interlocked.Exchange(ref exitGuard, 1) == 0)
		{
			// The decrement happens before the callbacks, but its result is kept so the
			// default-domain teardown runs after them and only for the last counted domain: a
			// count going from 1 to 0 triggers it, 2 to 1 does not.
			bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
			_app_exit_callback();
			if (lastDomain)
			{
				UninitializeDefaultDomain();
			}
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void ReleaseLoadLockOnError(LanguageSupport* support, Exception innerException)
	{
		// Undoes the increment made by LoadNativeModule; if this brings the count to 0, the
		// default domain is torn down as on the last unload.
		try
		{
			int remaining = Interlocked.Decrement(ref domainCount);
			RunAppExitCallback();
			if (remaining == 0)
			{
				UninitializeDefaultDomain();
			}
		}
		catch (Exception nestedException)
		{
			// A failure during the cleanup is reported together with the load failure that led to
			// it.
			ThrowNestedModuleLoadException(innerException, nestedException);
		}
		catch
		{
			// The general catch takes throws that are not Exception objects, so there is no nested
			// exception to pass.
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void LoadNativeModule(LanguageSupport* support)
	{
		// Records whether domainCount was incremented, so the error path undoes the increment only
		// when it happened.
		bool flag = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// This generic text is reported unless a later SetErrorMessage call on the same block
			// replaces it before the failure.
			SetErrorMessage((NativeHandle*)support, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			// The increment and the flag sit in the finally of an empty try inside a constrained
			// region, so a thread abort cannot land between them and leave the count raised with
			// the flag still false.
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref domainCount);
				flag = true;
			}
			// Any throw from here reaches the catch clauses below with the flag already true.
			InitializeLanguageSupport(support);
		}
		catch (Exception innerException)
		{
			if (flag)
			{
				ReleaseLoadLockOnError(support, innerException);
			}
			// The error text is read after the cleanup, so it is the last message stored on the
			// block.
			ThrowModuleLoadException(GetErrorMessage((NativeHandle*)support), innerException);
		}
		catch
		{
			if (flag)
			{
				ReleaseLoadLockOnError(support, null);
			}
			ThrowModuleLoadException(GetErrorMessage((NativeHandle*)support), null);
		}
	}

	internal static unsafe LanguageSupport* AllocateLanguageSupport(LanguageSupport* support)
	{
		AllocateErrorHandle((NativeHandle*)support);
		return support;
	}

	internal static unsafe void FreeLanguageSupport(LanguageSupport* support)
	{
		FreeErrorHandle((NativeHandle*)support);
	}

	[DebuggerStepThrough]
	internal static unsafe NativeHandle* AllocateErrorHandle(NativeHandle* handle)
	{
		// A handle with no target is created and its raw value stored in the block's first word;
		// SetErrorMessage and GetErrorMessage depend on it, and FreeErrorHandle releases it.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(void**)handle = intPtr.ToPointer();
		return handle;
	}

	[DebuggerStepThrough]
	internal static unsafe void FreeErrorHandle(NativeHandle* handle)
	{
		// Turns the stored raw value back into the same GCHandle, frees it and nulls the word,
		// after which the block can no longer carry a message.
		IntPtr intPtr = new IntPtr(*(void**)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(void**)handle = null;
	}

	[DebuggerStepThrough]
	internal static unsafe NativeHandle* SetErrorMessage(NativeHandle* handle, string value)
	{
		IntPtr intPtr = new IntPtr(*(void**)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		// Only the target changes; the handle value in the block stays the same.
		gCHandle.Target = value;
		return handle;
	}

	internal static unsafe string GetErrorMessage(NativeHandle* handle)
	{
		IntPtr intPtr = new IntPtr(*(void**)handle);
		GCHandle gCHandle = (GCHandle)intPtr;
		// The cast expects a string target; before any SetErrorMessage the target is null, and so
		// is the result.
		return (string)gCHandle.Target;
	}

	[SpecialName]
	internal static unsafe std._Container_base_aux* AssignContainerBaseAux(std._Container_base_aux* container, std._Container_base_aux* source)
	{
		// Returns the destination unchanged; nothing is copied from source.
		return container;
	}

	internal static unsafe sbyte* GetLogicErrorMessage(std.logic_error* error)
	{
		// The message is the NativeBlock 12 bytes into the error object; GetRuntimeErrorMessage
		// reads the same offset.
		return GetNativeBlockText((NativeBlock*)((byte*)error + 12));
	}

	internal static unsafe sbyte* GetRuntimeErrorMessage(std.runtime_error* error)
	{
		return GetNativeBlockText((NativeBlock*)((byte*)error + 12));
	}

	internal static unsafe void _AtModuleExit_m(delegate*<void> function)
	{
		// A nonzero result from the registration ends the process through abort instead of
		// returning.
		if (_atexit_m_appdomain(function) != 0)
		{
			abort();
		}
	}

	/// <summary>
	/// Lays out a node as the facet list uses it: next pointer at byte 0 and facet pointer at byte
	/// 4, the 8 bytes RegisterFacet allocates.
	/// </summary>
	internal static unsafe std._Fac_node* InitFacNode(std._Fac_node* node, std._Fac_node* next, std.locale.facet* facet)
	{
		*(std._Fac_node**)node = next;
		*(std.locale.facet**)((byte*)node + 4) = facet;
		return node;
	}

	internal static unsafe void _Fac_tidy_m()
	{
		std._Fac_node* ptr = null;
		// Lock kind 0 is used both to enter and to leave.
		int lockKind = 0;
		bool flag = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			RuntimeHelpers.PrepareConstrainedRegions();
			// Taking the lock in the finally of an empty try keeps a thread abort from splitting
			// the lock and the flag, so the outer finally releases only a lock that was taken.
			try
			{
			}
			finally
			{
				EnterNativeLock(lockKind);
				flag = true;
			}
			// Each pass moves the head to the next node before destroying the old one, so the list
			// never points at freed memory, and it ends empty.
			while (facetListHead != null)
			{
				ptr = facetListHead;
				facetListHead = *(std._Fac_node**)facetListHead;
				// Flag 1 asks DestroyFacNode to free the node memory as well.
				DestroyFacNode(ptr, 1u);
			}
		}
		finally
		{
			if (flag)
			{
				LeaveNativeLock(lockKind);
			}
		}
	}

	internal static unsafe void* DestroyFacNode(std._Fac_node* node, uint flags)
	{
		DisposeFacNode(node);
		// Bit 0 of flags decides whether the node memory is freed after DisposeFacNode; either way
		// the same pointer is returned.
		if ((flags & 1) != 0)
		{
			delete(node);
		}
		return node;
	}

	internal static unsafe void RegisterFacet(std.locale.facet* facet)
	{
		std._Fac_node* ptr = null;
		// Only a registration that finds the list empty schedules _Fac_tidy_m at module exit; once
		// tidy has emptied the list, the next registration schedules it again.
		if (facetListHead == null)
		{
			_AtModuleExit_m(&_Fac_tidy_m);
		}
		// Eight bytes hold the next pointer at 0 and the facet at 4, the layout InitFacNode also
		// writes.
		ptr = (std._Fac_node*)@new(8u);
		bool flag = false;
		std._Fac_node* newHead;
		try
		{
			if (ptr != null)
			{
				*(std._Fac_node**)ptr = facetListHead;
				*(std.locale.facet**)((byte*)ptr + 4) = facet;
				newHead = ptr;
			}
			else
			{
				newHead = null;
			}
			// The flag is set last, so if anything in the try throws, the finally frees the new
			// node.
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				delete(ptr);
			}
		}
		// New nodes go in front, so _Fac_tidy_m frees facets in reverse order of registration.
		facetListHead = newHead;
	}

	[SpecialName]
	internal static unsafe NativeRef* AssignAx(NativeRef* reference, NativeRef* source)
	{
		return reference;
	}

	[DebuggerStepThrough]
	internal static unsafe ValueType GetCachedHandleValue()
	{
		// Boxes the GCHandle rebuilt from the stored pointer, or returns null when no pointer is
		// stored.
		if (cachedHandle != null)
		{
			IntPtr intPtr = new IntPtr(cachedHandle);
			return (ValueType)GCHandle.FromIntPtr(intPtr);
		}
		return null;
	}

	[DebuggerStepThrough]
	internal static unsafe void SetCachedHandle(object value)
	{
		// The stored pointer is cleared before StoreCachedHandle runs with the new value.
		cachedHandle = null;
		StoreCachedHandle(value);
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasCachedHandle()
	{
		// True only while the handle has a target, not merely when a pointer is stored.
		return GetCachedHandleTarget() != null;
	}

	[DebuggerStepThrough]
	internal static unsafe void EnsureCachedHandle()
	{
		// A missing target creates a new lock object and restarts the depth at 0, so the first
		// call leaves lockDepth at 1 and each later call adds one.
		if (!HasCachedHandle())
		{
			object value = new object();
			cachedHandle = null;
			StoreCachedHandle(value);
			lockDepth = 0;
		}
		lockDepth++;
	}

	[DebuggerStepThrough]
	internal static void DecrementLockDepth()
	{
		// Each call undoes one EnsureCachedHandle and the handle is cleared at 0, so three ensures
		// need three releases; ReleaseLockDepth does the same.
		lockDepth--;
		if (lockDepth == 0)
		{
			ClearCachedHandle();
		}
	}

	[DebuggerStepThrough]
	internal static void EnterCacheLock()
	{
		// Monitor.Enter throws on a null object, so this needs a target; TryEnterCacheLock checks
		// for one first.
		Monitor.Enter(GetCachedHandleTarget());
	}

	[DebuggerStepThrough]
	internal static void ExitCacheLock()
	{
		// Has to run on the thread that took the lock in EnterCacheLock, since Monitor.Exit throws
		// otherwise.
		Monitor.Exit(GetCachedHandleTarget());
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryEnterCacheLock()
	{
		bool result = false;
		// Without a target nothing is locked and false is returned, so a caller releases only when
		// this returned true.
		if (HasCachedHandle())
		{
			Monitor.Enter(GetCachedHandleTarget());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryExitCacheLock()
	{
		bool result = false;
		if (HasCachedHandle())
		{
			Monitor.Exit(GetCachedHandleTarget());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool InitAndCheckCache()
	{
		// lockDepth rises even when the result is false, so each call still needs a matching
		// release.
		EnsureCachedHandle();
		return HasCachedHandle();
	}

	[DebuggerStepThrough]
	internal static void ReleaseLockDepth()
	{
		lockDepth--;
		if (lockDepth == 0)
		{
			ClearCachedHandle();
		}
	}

	[DebuggerStepThrough]
	internal static unsafe int _initatexit_m()
	{
		int result = 0;
		if (InitAndCheckCache())
		{
			// 128 bytes give the 32 entries recorded below, four bytes per entry.
			IntPtr source = Marshal.AllocHGlobal(128);
			exitListBegin = (delegate*<void>*)_encode_pointer(source.ToPointer());
			// End equal to begin means the list is empty.
			exitListEnd = exitListBegin;
			exitListSize = 32u;
			// 1 reports that the list was created; 0 is returned when no cache handle is
			// available.
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal static unsafe int _initatexit_app_domain()
	{
		// Unlike _initatexit_m, this returns 1 even when no cache handle is available and no list
		// was made.
		if (InitAndCheckCache())
		{
			IntPtr source = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(source.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// typeof(ThisModule).Module is the module that defines ThisModule, so tokens are resolved
		// in this module.
		Type type = typeof(ThisModule);
		return type.Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
	{
		// The pointer value itself is used as a metadata token, cast to int, and resolved to a
		// method in this module whose entry point is returned.
		RuntimeMethodHandle runtimeMethodHandle = GetThisModuleHandle().ResolveMethodHandle((int)methodToken);
		IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}

	/// <summary>
	/// Windows Forms needs a single-threaded apartment on the UI thread.
	/// </summary>
	[STAThread]
	internal static int Main(string[] args)
	{
		// Visual styles and the text-rendering default are set before any form is created, because
		// SetCompatibleTextRenderingDefault throws once a window exists.
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		// Run blocks until the main form closes; 0 is then returned whatever happened in the form.
		Application.Run(new MultiportFirmwareUpdate.Main());
		return 0;
	}

	/// <summary>
	/// Zeroes latitude and longitude, the quality at 24 and the status byte at 28, which
	/// GetGllQuality and GetGllStatus read 88 bytes further into the NMEA block; the time fields
	/// are left as they are.
	/// </summary>
	internal static unsafe GLL* ResetGllData(GLL* gll)
	{
		*(double*)gll = 0.0;
		*(double*)((byte*)gll + 8) = 0.0;
		*(int*)((byte*)gll + 24) = 0;
		*(sbyte*)((byte*)gll + 28) = 0;
		return gll;
	}

	/// <summary>
	/// Zeroes the first byte and the satellite count at 652, sets the mode at 4 and the fix at 8 to
	/// 1, and zeroes the dilution values at 656, 664 and 672, the offsets the GSA getters read 776
	/// bytes higher.
	/// </summary>
	internal static unsafe GSA* ResetGsaData(GSA* gsa)
	{
		*(sbyte*)gsa = 0;
		*(int*)((byte*)gsa + 4) = 1;
		*(int*)((byte*)gsa + 8) = 1;
		*(int*)((byte*)gsa + 652) = 0;
		*(double*)((byte*)gsa + 656) = 0.0;
		*(double*)((byte*)gsa + 664) = 0.0;
		*(double*)((byte*)gsa + 672) = 0.0;
		return gsa;
	}

	/// <summary>
	/// Clears only the four counters after the 80 satellite slots (80 × 16 = 1280): message count,
	/// last message number, announced total and stored count. The slots keep their old values.
	/// </summary>
	internal static unsafe GSV* ResetGsvData(GSV* gsv)
	{
		*(int*)((byte*)gsv + 1280) = 0;
		*(int*)((byte*)gsv + 1284) = 0;
		*(int*)((byte*)gsv + 1288) = 0;
		*(int*)((byte*)gsv + 1292) = 0;
		return gsv;
	}

	/// <summary>
	/// Zeroes position, quality, speed, course, magnetic variation and the time in bytes 0 to 5,
	/// and sets the three date ints at 48, 52 and 56 to 1.
	/// </summary>
	internal static unsafe RMC* ResetRmcData(RMC* rmc)
	{
		*(double*)((byte*)rmc + 16) = 0.0;
		*(double*)((byte*)rmc + 24) = 0.0;
		*(int*)((byte*)rmc + 8) = 0;
		*(double*)((byte*)rmc + 32) = 0.0;
		*(double*)((byte*)rmc + 40) = 0.0;
		*(double*)((byte*)rmc + 64) = 0.0;
		*(int*)((byte*)rmc + 48) = 1;
		*(int*)((byte*)rmc + 52) = 1;
		*(int*)((byte*)rmc + 56) = 1;
		*(sbyte*)rmc = 0;
		*(sbyte*)((byte*)rmc + 1) = 0;
		*(sbyte*)((byte*)rmc + 2) = 0;
		*(short*)((byte*)rmc + 4) = 0;
		return rmc;
	}

	/// <summary>
	/// Zeroes the three speed and course doubles and the byte at 24.
	/// </summary>
	internal static unsafe VTG* ResetVtgData(VTG* vtg)
	{
		*(double*)vtg = 0.0;
		*(double*)((byte*)vtg + 8) = 0.0;
		*(double*)((byte*)vtg + 16) = 0.0;
		*(sbyte*)((byte*)vtg + 24) = 0;
		return vtg;
	}

	/// <summary>
	/// Only frees the station id text at byte 60; the numeric GGA fields are left untouched.
	/// </summary>
	internal static unsafe void ResetGgaData(GGA* gga)
	{
		DestroyNativeBlock((NativeBlock*)((byte*)gga + 60));
	}

	internal static unsafe void ResetNmeaGga(NMEA* nmea)
	{
		// GGA data starts at byte 0 of the NMEA block, so the cast needs no offset.
		ResetGgaData((GGA*)nmea);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool HasMsgFlag(NMEA* nmea, NMEA.MsgType type)
	{
		// Each message type owns bit (1 << type) of the int at 2896; type 3, for example, tests
		// mask 8.
		return (*(int*)((byte*)nmea + 2896) & (1 << (int)type)) != 0;
	}

	/// <summary>
	/// Sets that type's bit without touching the others, so flags from earlier sentences stay until
	/// ClearMsgFlag or ClearMsgFlags.
	/// </summary>
	internal static unsafe void SetMsgFlag(NMEA* nmea, NMEA.MsgType type)
	{
		*(int*)((byte*)nmea + 2896) = *(int*)((byte*)nmea + 2896) | (1 << (int)type);
	}

	internal static unsafe void ClearMsgFlag(NMEA* nmea, NMEA.MsgType type)
	{
		*(int*)((byte*)nmea + 2896) = *(int*)((byte*)nmea + 2896) & ~(1 << (int)type);
	}

	internal static unsafe void ClearMsgFlags(NMEA* nmea)
	{
		*(int*)((byte*)nmea + 2896) = 0;
	}

	internal static unsafe uint GetGsvSequenceId(NMEA* nmea)
	{
		// Reads the int at 2892, just before the flag word; IsGsvFieldSet tests its bits the way
		// HasMsgFlag tests the flags.
		return (uint)(*(int*)((byte*)nmea + 2892));
	}

	internal static unsafe void ClearGsvSequenceId(NMEA* nmea)
	{
		*(int*)((byte*)nmea + 2892) = 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsGsvFieldSet(NMEA* nmea, NMEA.MsgType type)
	{
		// Shifts the word right by the type and tests bit 0, which equals masking with 1 << type.
		return (*(int*)((byte*)nmea + 2892) >> (int)type & 1) != 0;
	}

	internal static unsafe NMEA.MsgType ParseGsv(GSV* Obj, NativeBlock* SeparatedFields, int NumOfFields)
	{
		int i = 0;
		GSV.Satellite* ptr = null;
		NMEA.MsgType result;
		// Fields sit 28 bytes apart, so offsets 28, 56 and 84 are fields 1 to 3: messages in the
		// sequence, this message's number and satellites announced.
		int messageCount = atoi(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + 28)));
		int messageNumber = atoi(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + 56)));
		int satelliteTotal = atoi(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + 84)));
		// Message 1 starts a sequence: the count and total are stored and the stored-satellite
		// counter restarts at 0.
		if (messageNumber == 1)
		{
			*(int*)((byte*)Obj + 1280) = messageCount;
			*(int*)((byte*)Obj + 1288) = satelliteTotal;
			*(int*)((byte*)Obj + 1292) = 0;
		}
		else if (*(int*)((byte*)Obj + 1280) != messageCount || *(int*)((byte*)Obj + 1284) + 1 != messageNumber || *(int*)((byte*)Obj + 1288) != satelliteTotal)
		{
			*(int*)((byte*)Obj + 1292) = 0;
			// A later message must match the stored count and total and follow the last number by
			// one; otherwise the stored counter is reset and the sequence is dropped.
			return NMEA.MsgType.GSVERROR;
		}
		*(int*)((byte*)Obj + 1284) = messageNumber;
		// Points at the first free satellite slot; each slot is 16 bytes holding id, elevation,
		// azimuth and signal strength.
		ptr = (GSV.Satellite*)((byte*)Obj + (*(int*)((byte*)Obj + 1292) * 16));
		// Field 0 is the address, so satellite groups start at field 4 and take four fields each;
		// i % 4 picks the slot member.
		for (i = 4; i < NumOfFields; i++)
		{
			switch (i % 4)
			{
				case 0:
					*(int*)ptr = atoi(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + i * 28)));
					break;
				case 1:
					*(int*)((byte*)ptr + 4) = atoi(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + i * 28)));
					break;
				case 2:
					*(int*)((byte*)ptr + 8) = atoi(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + i * 28)));
					break;
				case 3:
					*(int*)((byte*)ptr + 12) = atoi(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + i * 28)));
					// Only a satellite with an id above 0 advances the counter; a group with id 0
					// stays in the slot and is overwritten by the next group.
					if (*(int*)ptr > 0)
					{
						*(int*)((byte*)Obj + 1292) = *(int*)((byte*)Obj + 1292) + 1;
						// At 80 stored satellites the counter wraps to 0, the slot count that fits
						// before the counters at 1280.
						if (*(int*)((byte*)Obj + 1292) >= 80)
						{
							*(int*)((byte*)Obj + 1292) = 0;
						}
						ptr = (GSV.Satellite*)((byte*)Obj + (*(int*)((byte*)Obj + 1292) * 16));
					}
					break;
			}
		}
		// GSV is returned only once the stored count reaches the announced total, so earlier
		// messages of a sequence return GSVERROR: 10 satellites over messages of 4, 4 and 2 give
		// GSVERROR, GSVERROR, GSV.
		if (*(int*)((byte*)Obj + 1288) == *(int*)((byte*)Obj + 1292))
		{
			result = NMEA.MsgType.GSV;
		}
		else
		{
			result = NMEA.MsgType.GSVERROR;
		}
		return result;
	}

	internal static unsafe NMEA.MsgType ParseTxt(TXT* Obj, NativeBlock* SeparatedFields, int NumOfFields)
	{
		// Nothing is read; ParseNmea passes a null record and uses only the returned type to set
		// the flag.
		return NMEA.MsgType.TXT;
	}

	/// <summary>
	/// Parses one GGA sentence into the GGA record: the time, the position in degrees (south and
	/// west negative), the fix quality, the satellites used, the dilution, the altitude, the geoid
	/// separation, the age of the differential data and the station id.
	/// </summary>
	internal static unsafe NMEA.MsgType ParseGga(GGA* Obj, NativeBlock* SeparatedFields, int NumOfFields)
	{
		// Field 1 reads hhmmss.sss, so 092750.000 gives 9:27:50 and 0 milliseconds.
		double time = atof(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + 28)));
		*(sbyte*)Obj = (sbyte)(time / 10000);
		*(sbyte*)((byte*)Obj + 1) = (sbyte)(time / 100 % 100);
		*(sbyte*)((byte*)Obj + 2) = (sbyte)(time % 100);
		*(short*)((byte*)Obj + 4) = (short)Math.Round(time % 1 * 1000);
		*(double*)((byte*)Obj + 8) = ParseDegrees((NativeBlock*)((byte*)SeparatedFields + 56), (NativeBlock*)((byte*)SeparatedFields + 84));
		*(double*)((byte*)Obj + 16) = ParseDegrees((NativeBlock*)((byte*)SeparatedFields + 112), (NativeBlock*)((byte*)SeparatedFields + 140));
		*(int*)((byte*)Obj + 24) = atoi(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + 168)));
		*(int*)((byte*)Obj + 28) = atoi(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + 196)));
		*(double*)((byte*)Obj + 32) = atof(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + 224)));
		*(double*)((byte*)Obj + 40) = atof(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + 252)));
		*(double*)((byte*)Obj + 48) = atof(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + 308)));
		*(int*)((byte*)Obj + 56) = atoi(GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + 364)));
		// Fields 10 and 12 are skipped above, because offsets 308 and 364 are fields 11 and 13 at
		// the 28-byte stride. The old station id copy is freed before the new one is made, so
		// offset 60 holds one allocation after each parse.
		ResetGgaData(Obj);
		// Offset 392 is field 14; an empty field gives an empty copy rather than no copy.
		ConstructNativeBlock((NativeBlock*)((byte*)Obj + 60), GetNativeBlockText((NativeBlock*)((byte*)SeparatedFields + 392)));
		return NMEA.MsgType.GGA;
	}

	/// <summary>
	/// Turns dddmm.mmmm and its hemisphere letter into degrees; 5321.6802 N gives 53.36134.
	/// </summary>
	internal static unsafe double ParseDegrees(NativeBlock* Value, NativeBlock* Hemisphere)
	{
		double degreesMinutes = atof(GetNativeBlockText(Value));
		// Dividing by 100 and flooring keeps the degrees: 00630.3372 gives 6 degrees and 30.3372
		// minutes.
		double degrees = Math.Floor(degreesMinutes / 100);
		// Minutes become a fraction of a degree: 6 + 30.3372 / 60 gives 6.50562.
		double result = degrees + (degreesMinutes - degrees * 100) / 60;
		// The hemisphere is the field's first byte; an empty field gives NUL and leaves the value
		// positive.
		sbyte hemisphere = *GetNativeBlockText(Hemisphere);
		if (hemisphere == 'S' || hemisphere == 'W')
		{
			// So 00630.3372 W becomes -6.50562.
			result = -result;
		}
		return result;
	}

	/// <summary>
	/// Parses one sentence into the NMEA block. A sentence must start with '$'; its fields up to
	/// the '*' of the checksum are split into NativeBlocks at a 28-byte stride, unused ones empty,
	/// and handed to the parser of the sentence type, whose message flag is then set. Lines without
	/// '$' and sentences of other types give UNKNOWN.
	/// </summary>
	internal static unsafe NMEA.MsgType ParseNmea(NMEA* nmea, sbyte* Sentence)
	{
		// Unused slots up to this count are padded with empty fields, so a parser can read any
		// field below 40 even when the sentence is shorter.
		const int MaxFields = 40;
		NMEA.MsgType result = NMEA.MsgType.UNKNOWN;
		if (*Sentence != '$')
		{
			return result;
		}
		int length = 1;
		// length counts the '$' and stops at the checksum star, a line end or NUL, so the text
		// after '$' has length - 1 bytes plus one spare byte for the final terminator.
		while (Sentence[length] != 0 && Sentence[length] != '*' && Sentence[length] != '\r' && Sentence[length] != '\n')
		{
			length++;
		}
		// The text after '$' is copied with each ',' turned into the end of a field.
		sbyte* text = stackalloc sbyte[length];
		// Both buffers live on the stack of this call; only the copies made by
		// ConstructNativeBlock are on the native heap.
		NativeBlock* SeparatedFields = stackalloc NativeBlock[MaxFields];
		int NumOfFields = 0;
		int start = 0;
		// i runs up to length itself so the last field is closed too. For example,
		// $GPGSV,3,1,10*... has length 13 and yields the four fields GPGSV, 3, 1 and 10, each
		// starting one byte after the previous terminator.
		for (int i = 1; i <= length; i++)
		{
			if (i < length && Sentence[i] != ',')
			{
				text[i - 1] = Sentence[i];
				continue;
			}
			text[i - 1] = 0;
			// Fields beyond the 40th are dropped, but the text is still scanned to its end.
			if (NumOfFields < MaxFields)
			{
				ConstructNativeBlock(SeparatedFields + NumOfFields, text + start);
				NumOfFields++;
			}
			start = i;
		}
		for (int i = NumOfFields; i < MaxFields; i++)
		{
			// text + length - 1 is the final terminator, so each padding field gets its own empty
			// copy.
			ConstructNativeBlock(SeparatedFields + i, text + length - 1);
		}
		// The sentence type is the end of the address field, such as GSV in GPGSV.
		string address = new string(GetNativeBlockText(SeparatedFields));
		if (address.EndsWith("GGA"))
		{
			// GGA data sits at offset 0 of the NMEA block and GSV at 1456.
			result = ParseGga(AsGga(nmea), SeparatedFields, NumOfFields);
		}
		else if (address.EndsWith("GSV"))
		{
			result = ParseGsv(GetGsv(nmea), SeparatedFields, NumOfFields);
		}
		else if (address.EndsWith("TXT"))
		{
			result = ParseTxt(null, SeparatedFields, NumOfFields);
		}
		// GSVERROR also differs from UNKNOWN, so an incomplete GSV sequence sets its own flag bit.
		if (result != NMEA.MsgType.UNKNOWN)
		{
			SetMsgFlag(nmea, result);
		}
		// All 40 blocks own a copy, padding included, so each one is freed before returning.
		for (int i = 0; i < MaxFields; i++)
		{
			DestroyNativeBlock(SeparatedFields + i);
		}
		return result;
	}

	internal static unsafe GGA* AsGga(NMEA* nmea)
	{
		return (GGA*)nmea;
	}

	internal static unsafe GLL* GetGll(NMEA* nmea)
	{
		return (GLL*)((byte*)nmea + 88);
	}

	internal static unsafe GSA* GetGsa(NMEA* nmea)
	{
		return (GSA*)((byte*)nmea + 776);
	}

	internal static unsafe GSV* GetGsv(NMEA* nmea)
	{
		return (GSV*)((byte*)nmea + 1456);
	}

	internal static unsafe RMC* GetRmc(NMEA* nmea)
	{
		return (RMC*)((byte*)nmea + 2752);
	}

	internal static unsafe VTG* GetVtg(NMEA* nmea)
	{
		return (VTG*)((byte*)nmea + 2832);
	}

	internal static unsafe ZDA* GetZda(NMEA* nmea)
	{
		return (ZDA*)((byte*)nmea + 2864);
	}

	/// <summary>
	/// Reads the GGA time at offset 0. Tenths are milliseconds / 100, truncated, so 9:27:50 with
	/// 750 ms prints 09:27:50.7 and 999 ms prints .9.
	/// </summary>
	internal static unsafe string FormatUtcTime(NMEA* nmea)
	{
		NMEATime* value = (NMEATime*)nmea;
		int tenths = *(short*)((byte*)value + 4) / 100;
		sbyte second = *(sbyte*)((byte*)value + 2);
		sbyte minute = *(sbyte*)((byte*)value + 1);
		sbyte hour = *(sbyte*)value;
		return hour.ToString("D2") + ":" + minute.ToString("D2") + ":" + second.ToString("D2") + "." + tenths.ToString("D1");
	}

	/// <summary>
	/// The GGA getters read the offsets ParseGga writes: latitude 8, longitude 16, quality 24,
	/// satellites 28, dilution 32, altitude 40, geoid separation 48, differential age 56 and
	/// station id text 60.
	/// </summary>
	internal static unsafe double GetLatitude(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 8);
	}

	internal static unsafe double GetLongitude(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 16);
	}

	internal static unsafe GGA.GGAQuality GetGgaQuality(NMEA* nmea)
	{
		return (GGA.GGAQuality)(*(int*)((byte*)nmea + 24));
	}

	internal static unsafe int GetSatelliteCount(NMEA* nmea)
	{
		return *(int*)((byte*)nmea + 28);
	}

	internal static unsafe double GetHdop(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 32);
	}

	internal static unsafe double GetAltitude(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 40);
	}

	internal static unsafe double GetGeoidSeparation(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 48);
	}

	internal static unsafe int GetDgpsAge(NMEA* nmea)
	{
		return *(int*)((byte*)nmea + 56);
	}

	/// <summary>
	/// The text is copied into a new string; it comes from the block that each ParseGga frees and
	/// refills.
	/// </summary>
	internal static unsafe string GetGgaStationIdText(NMEA* nmea)
	{
		return new string(GetNativeBlockText((NativeBlock*)((byte*)nmea + 60)));
	}

	/// <summary>
	/// GLL starts at 88: latitude 88, longitude 96, time 104, quality 112, status 116 and fix time
	/// 120.
	/// </summary>
	internal static unsafe double GetGllLatitude(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 88);
	}

	internal static unsafe double GetGllLongitude(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 96);
	}

	internal static unsafe string FormatGllUtcText(NMEA* nmea)
	{
		NMEATime* value = (NMEATime*)((byte*)nmea + 104);
		int tenths = *(short*)((byte*)value + 4) / 100;
		sbyte second = *(sbyte*)((byte*)value + 2);
		sbyte minute = *(sbyte*)((byte*)value + 1);
		sbyte hour = *(sbyte*)value;
		return hour.ToString("D2") + ":" + minute.ToString("D2") + ":" + second.ToString("D2") + "." + tenths.ToString("D1");
	}

	internal static unsafe GLL.GLLQuality GetGllQuality(NMEA* nmea)
	{
		return (GLL.GLLQuality)(*(int*)((byte*)nmea + 112));
	}

	internal static unsafe sbyte GetGllStatus(NMEA* nmea)
	{
		return *(sbyte*)((byte*)nmea + 116);
	}

	/// <summary>
	/// Same format as FormatUtcTime, read from the second time in the GLL record.
	/// </summary>
	internal static unsafe string FormatGllFixTimeText(NMEA* nmea)
	{
		NMEATime* value = (NMEATime*)((byte*)nmea + 120);
		int tenths = *(short*)((byte*)value + 4) / 100;
		sbyte second = *(sbyte*)((byte*)value + 2);
		sbyte minute = *(sbyte*)((byte*)value + 1);
		sbyte hour = *(sbyte*)value;
		return hour.ToString("D2") + ":" + minute.ToString("D2") + ":" + second.ToString("D2") + "." + tenths.ToString("D1");
	}

	/// <summary>
	/// GSA starts at 776: mode at +4, fix at +8, satellite ids from +12, count at +652, and the
	/// three dilution values at +656, +664 and +672.
	/// </summary>
	internal static unsafe GSA.GSAMode GetGsaMode(NMEA* nmea)
	{
		return (GSA.GSAMode)(*(int*)((byte*)nmea + 780));
	}

	internal static unsafe GSA.GSAFix GetGsaFix(NMEA* nmea)
	{
		return (GSA.GSAFix)(*(int*)((byte*)nmea + 784));
	}

	internal static unsafe int GetGsaSatelliteCount(NMEA* nmea)
	{
		return *(int*)((byte*)nmea + 1428);
	}

	internal static unsafe int[] GetGsaSatelliteIds(NMEA* nmea)
	{
		// The array length comes from the stored count; ids sit four bytes apart from 788, which
		// leaves room for 160 before the count at 1428.
		int[] array = new int[*(int*)((byte*)nmea + 1428)];
		for (int i = 0; i < array.Length; i++)
		{
			array[i] = *(int*)((byte*)nmea + 788 + i * 4);
		}
		return array;
	}

	internal static unsafe double GetGsaPdop(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 1432);
	}

	internal static unsafe double GetGsaHdop(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 1440);
	}

	internal static unsafe double GetGsaVdop(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 1448);
	}

	/// <summary>
	/// The GSV counters sit after the 80 slots: message number at 2740, announced total at 2744,
	/// stored satellites at 2748.
	/// </summary>
	internal static unsafe int GetGsvMessageNumber(NMEA* nmea)
	{
		return *(int*)((byte*)nmea + 2740);
	}

	internal static unsafe int GetGsvSatelliteTotal(NMEA* nmea)
	{
		return *(int*)((byte*)nmea + 2744);
	}

	/// <summary>
	/// Index selects a 16-byte slot from 1456; valid slots are 0 to 79, matching the wrap in
	/// ParseGsv.
	/// </summary>
	internal static unsafe int GetSatelliteId(NMEA* nmea, int Index)
	{
		return *(int*)((byte*)nmea + 1456 + Index * 16);
	}

	internal static unsafe int GetSatelliteElevation(NMEA* nmea, int Index)
	{
		return *(int*)((byte*)nmea + 1456 + Index * 16 + 4);
	}

	internal static unsafe int GetSatelliteAzimuth(NMEA* nmea, int Index)
	{
		return *(int*)((byte*)nmea + 1456 + Index * 16 + 8);
	}

	internal static unsafe int GetSatelliteSnr(NMEA* nmea, int Index)
	{
		return *(int*)((byte*)nmea + 1456 + Index * 16 + 12);
	}

	internal static unsafe int GetGsvSatelliteCount(NMEA* nmea)
	{
		return *(int*)((byte*)nmea + 2748);
	}

	/// <summary>
	/// RMC time is at 2752 and the date at 2800. The date prints the int at +8, then +4, then +0
	/// padded to four digits, followed by the time as in FormatUtcTime.
	/// </summary>
	internal static unsafe string FormatRmcDateTime(NMEA* nmea)
	{
		NMEADate* ptr = (NMEADate*)((byte*)nmea + 2800);
		NMEATime* ptr2 = (NMEATime*)((byte*)nmea + 2752);
		int tenths = *(short*)((byte*)ptr2 + 4) / 100;
		sbyte second = *(sbyte*)((byte*)ptr2 + 2);
		sbyte minute = *(sbyte*)((byte*)ptr2 + 1);
		sbyte hour = *(sbyte*)ptr2;
		return (*(int*)((byte*)ptr + 8)).ToString() + "/" + (*(int*)((byte*)ptr + 4)) + "/" + (*(int*)ptr).ToString("D4") + " " + hour.ToString("D2") + ":" + minute.ToString("D2") + ":" + second.ToString("D2") + "." + tenths.ToString("D1");
	}

	/// <summary>
	/// RMC values: quality at 2760, latitude 2768, longitude 2776, speed 2784, course 2792 and
	/// magnetic variation 2816, the offsets ResetRmcData clears counting from 2752.
	/// </summary>
	internal static unsafe double GetRmcLatitude(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 2768);
	}

	internal static unsafe double GetRmcLongitude(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 2776);
	}

	internal static unsafe RMC.RMCQuality GetRmcQuality(NMEA* nmea)
	{
		return (RMC.RMCQuality)(*(int*)((byte*)nmea + 2760));
	}

	internal static unsafe double GetRmcSpeed(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 2784);
	}

	internal static unsafe double GetRmcCourse(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 2792);
	}

	internal static unsafe double GetRmcMagneticVariation(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 2816);
	}

	/// <summary>
	/// VTG starts at 2832, with true course, magnetic course and speed in knots at +0, +8 and +16.
	/// </summary>
	internal static unsafe double GetVtgTrueCourse(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 2832);
	}

	internal static unsafe double GetVtgMagneticCourse(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 2840);
	}

	internal static unsafe double GetVtgSpeedKnots(NMEA* nmea)
	{
		return *(double*)((byte*)nmea + 2848);
	}

	/// <summary>
	/// ZDA time is at 2864 and the date at 2872, printed in the same order as FormatRmcDateTime.
	/// </summary>
	internal static unsafe string FormatZdaDateTime(NMEA* nmea)
	{
		NMEADate* ptr = (NMEADate*)((byte*)nmea + 2872);
		NMEATime* ptr2 = (NMEATime*)((byte*)nmea + 2864);
		int tenths = *(short*)((byte*)ptr2 + 4) / 100;
		sbyte second = *(sbyte*)((byte*)ptr2 + 2);
		sbyte minute = *(sbyte*)((byte*)ptr2 + 1);
		sbyte hour = *(sbyte*)ptr2;
		return (*(int*)((byte*)ptr + 8)).ToString() + "/" + (*(int*)((byte*)ptr + 4)) + "/" + (*(int*)ptr).ToString("D4") + " " + hour.ToString("D2") + ":" + minute.ToString("D2") + ":" + second.ToString("D2") + "." + tenths.ToString("D1");
	}
}
