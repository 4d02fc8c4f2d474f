#pragma warning disable 1591

using System;
using System.Runtime.InteropServices;
using std;

/// <summary>
/// Holds the last EWS error code; a static field starts at 0, which is enNoError.
/// </summary>
internal static unsafe class NativeModule
{
	// the state of the last EWS procedure.
	internal static enEwsError FsmErrorCode;

	// std::string on NativeVector's 24 bytes: a 16-byte inline buffer or a heap pointer at 0, size at 16, capacity at 20.
	private static int* Size(NativeVector* str)
	{
		return (int*)((byte*)str + 16);
	}

	private static int* Capacity(NativeVector* str)
	{
		return (int*)((byte*)str + 20);
	}

	private static byte* Data(NativeVector* str)
	{
		// A capacity above 15 means the text no longer fits the 16-byte buffer with its
		// terminator, so offset 0 holds a heap pointer instead.
		return *Capacity(str) > 15 ? *(byte**)str : (byte*)str;
	}

	// back to the inline buffer keeping newsize characters, freeing heap memory of a built string.
	internal static void Tidy(NativeVector* str, bool built, uint newsize)
	{
		if (built && *Capacity(str) > 15)
		{
			byte* heap = *(byte**)str;
			// newsize must be at most 15, as the terminator is then written at that index in the
			// 16-byte inline buffer.
			Buffer.MemoryCopy(heap, str, 16, newsize);
			DeleteArray(heap);
		}

		*Capacity(str) = 15;
		*Size(str) = (int)newsize;
		((byte*)str)[newsize] = 0;
	}

	// count characters of source from pos on, at most what it holds.
	internal static void Assign(NativeVector* str, NativeVector* source, uint pos, uint count)
	{
		// Clamps count to what source holds after pos: size 10, pos 4, count 100 copies 6.
		count = Math.Min(count, (uint)*Size(source) - pos);
		byte* from = Data(source) + pos;
		if (count > *Capacity(str))
		{
			// Drops to the inline buffer first; the new block gets one extra byte for the
			// terminator.
			Tidy(str, true, 0);
			*(byte**)str = (byte*)Marshal.AllocHGlobal((int)count + 1);
			*Capacity(str) = (int)count;
		}

		Buffer.MemoryCopy(from, Data(str), count, count);
		*Size(str) = (int)count;
		Data(str)[count] = 0;
	}

	internal static void DeleteArray(void* block)
	{
		Marshal.FreeHGlobal((IntPtr)block);
	}
}
