using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

// The start-up and clean-up state of the decompiled C++/CLI module in its plainest working form:
// no native runtime is started, so the native parts report that they have nothing to do.
internal static partial class Module1
{
	internal static uint __native_dllmain_reason = uint.MaxValue;

	internal static uint __native_vcclrit_reason = uint.MaxValue;

	internal static bool initializedPerProcess;

	internal static bool initializedNative;

	internal static __enative_startup_state __native_startup_state;

	internal static bool exitHandled;

	internal static bool nativeInitializedFromStartup;

	internal static int domainCount;

	internal static unsafe std._Fac_node* facetListHead;

	internal static unsafe delegate*<void>* exitListBegin;

	internal static unsafe delegate*<void>* exitListEnd;

	internal static uint exitListSize;

	private static readonly List<IntPtr> appDomainExitList = new List<IntPtr>();

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasPerProcess()
	{
		return false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasNative()
	{
		return false;
	}

	internal static void InitializeDefaultDomain()
	{
	}

	internal static void UninitializeDefaultDomain()
	{
	}

	internal static unsafe void InitializeLanguageSupport(LanguageSupport* support)
	{
	}

	internal static void _exit_callback()
	{
	}

	/// <summary>
	/// Runs the functions registered with _atexit_m_appdomain, the last registered first.
	/// </summary>
	internal static unsafe void _app_exit_callback()
	{
		for (int i = appDomainExitList.Count - 1; i >= 0; i--)
		{
			((delegate*<void>)appDomainExitList[i].ToPointer())();
		}
		appDomainExitList.Clear();
	}

	internal static unsafe int _atexit_m_appdomain(delegate*<void> function)
	{
		appDomainExitList.Add(new IntPtr(function));
		return 0;
	}

	internal static unsafe void DisposeFacNode(std._Fac_node* node)
	{
	}

	internal static unsafe object GetCachedHandleTarget()
	{
		if (cachedHandle == null)
		{
			return null;
		}
		return GCHandle.FromIntPtr(new IntPtr(cachedHandle)).Target;
	}

	internal static unsafe void StoreCachedHandle(object value)
	{
		cachedHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	internal static unsafe void ClearCachedHandle()
	{
		if (cachedHandle != null)
		{
			GCHandle.FromIntPtr(new IntPtr(cachedHandle)).Free();
			cachedHandle = null;
		}
	}
}
