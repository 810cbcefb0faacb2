using System;
using System.Runtime.InteropServices;

// Types that the decompiled Module1 and FIFOStream name. The native layouts are only as large as
// the offsets that Module1's accessors read; the start-up types are empty placeholders.

namespace CrtImplementationDetails
{
	internal class Progress
	{
		internal enum State
		{
			NotStarted,
			Started,
			Completed
		}
	}

	internal enum __enative_startup_state
	{
		uninitialized,
		initializing,
		initialized
	}

	internal class ThisModule
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct NativeHandle
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct LanguageSupport
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct NativeRef
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct NativeValue
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct _EXCEPTION_POINTERS
	{
	}
}

namespace std
{
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal struct exception
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 40)]
	internal struct logic_error
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 40)]
	internal struct runtime_error
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct _Container_base_aux
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct _Fac_node
	{
	}

	internal struct locale
	{
		[StructLayout(LayoutKind.Sequential, Size = 8)]
		internal struct facet
		{
		}
	}
}

/// <summary>
/// The 28-byte text field of the native layout; its first bytes hold a pointer to the block's own
/// NUL-terminated copy of the text.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct NativeBlock
{
}

/// <summary>
/// One parsed NMEA stream: GGA at 0, GLL at 88, GSA at 776, GSV at 1456, RMC at 2752, VTG at 2832,
/// ZDA at 2864, the GSV sequence at 2892 and the message flags at 2896.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 2900)]
internal struct NMEA
{
	internal enum MsgType
	{
		UNKNOWN,
		GGA,
		GLL,
		GSA,
		GSV,
		RMC,
		VTG,
		TXT,
		ZDA,
		GSVERROR
	}
}

[StructLayout(LayoutKind.Sequential, Size = 88)]
internal struct GGA
{
	internal enum GGAQuality
	{
		Invalid,
		GPS,
		DGPS
	}
}

[StructLayout(LayoutKind.Sequential, Size = 688)]
internal struct GLL
{
	internal enum GLLQuality
	{
		Invalid,
		Autonomous,
		Differential
	}
}

[StructLayout(LayoutKind.Sequential, Size = 680)]
internal struct GSA
{
	internal enum GSAMode
	{
		Manual,
		Automatic
	}

	internal enum GSAFix
	{
		NoFix = 1,
		Fix2D,
		Fix3D
	}
}

/// <summary>
/// 80 satellites of 16 bytes, then the part total, this part, the satellite total and the count.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1296)]
internal struct GSV
{
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct Satellite
	{
	}
}

[StructLayout(LayoutKind.Sequential, Size = 80)]
internal struct RMC
{
	internal enum RMCQuality
	{
		Invalid,
		Autonomous,
		Differential
	}
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct VTG
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct TXT
{
}

[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct ZDA
{
}

/// <summary>
/// Hour, minute and second bytes at 0, 1 and 2, milliseconds at 4.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NMEATime
{
}

/// <summary>
/// Year, month and day as ints at 0, 4 and 8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct NMEADate
{
}

/// <summary>
/// The commands of the firmware update link; ACK and NAK come from the receiver.
/// </summary>
internal enum FUR_CMD_NAME
{
	ENTER = 0,
	DATA = 1,
	END = 2,
	ACK = 3,
	NAK = 4
}

/// <summary>
/// The first six bytes of a FUR payload as they go on the wire; the value is big-endian.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct FUR_HEADER
{
	public byte PacketId;
	public byte Command;
	public fixed byte Value[4];
}

internal struct FUR_DATA
{
	public byte PacketId;
	public FUR_CMD_NAME Command;
	public uint Value;
}

public class DevConfigs
{
	public enum ReceiverBrand
	{
		FENRIMEX_FENRIMEX,
		FENRIMEX_DIRECT,
		AGN900,
		AGN900_BETA
	}
}
