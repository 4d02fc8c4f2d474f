#pragma warning disable 1591

using System;
using System.Runtime.InteropServices;

// logging levels, lowest first.
public enum enMessageType
{
	enDebug,
	enInfo,
	enError,
	enFatal
}

// enXmlMessage is the EwsRequest and EwsResponse trace flags together.
public enum enEwsTracing
{
	enNone = 0,
	enXmlMessage = 3,
	/// <summary>
	/// A bit apart from the two trace flags (1 and 2), so it can be or-ed with enXmlMessage.
	/// </summary>
	enErrorOnly = 4
}

public enum enEwsError
{
	enNoError,
	enServiceSetupFailed,
	enCalendarSetupFailed,
	enProcedureSetupFailed
}

// the native host's listener: its callback function pointers (cdecl, strings as UTF-16).
[StructLayout(LayoutKind.Sequential)]
public struct ManagedListener
{
	/// <summary>
	/// Sequential layout: the order of these pointers must match the native host's struct.
	/// </summary>
	public IntPtr Message;
	public IntPtr HandleEwsError;
	public IntPtr CalendarResults;
	public IntPtr CalendarEvent;
	public IntPtr CommandMatched;
	public IntPtr ListeningActive;

	[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
	public delegate void MessageCallback(string line, enMessageType type);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void HandleEwsErrorCallback(enEwsError error);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void CalendarResultsCallback(int count);

	// start and end as Unix seconds (UTC).
	[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
	public delegate void CalendarEventCallback(string subject, long start, long end);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
	public delegate void CommandMatchedCallback(string command);

	/// <summary>
	/// U1 marshals the bool as one byte, not the default four-byte Win32 BOOL.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void ListeningActiveCallback([MarshalAs(UnmanagedType.U1)] bool active);
}
