/*
 * Starts a Windows service process that first calls into a native library, passing it this
 * assembly's file path. ServiceHost's static constructor makes that call before Main runs; Main
 * then initializes an embedded assembly loader and passes one ProtectorService to ServiceBase.Run.
 * NativeLibraryLoader keeps a static flag so that several static constructors can ask for the
 * native call, but it runs only until one attempt succeeds. Both helper classes also offer a
 * per-character complement transform and a Base64-to-UTF-16 decoder.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using ServiceImpl;

namespace Service {
	static class ServiceHost
	{
		public const string ServiceName = "LANProtector";

		public const string ServerServiceName = "LANProtectorServer";

		/// <summary>
		/// Runs before Main, so the native call happens before the embedded assembly loader is
		/// initialized and before any service object exists.
		/// </summary>
		static ServiceHost()
		{
			NativeLibraryLoader.LoadNativeLibrary();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static void Main()
		{
			StartServiceHost();
			ServiceBase[] services = new ServiceBase[1];
			services[0] = new ProtectorService();
			RunServices(services);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void StartServiceHost()
		{
			AssemblyLoading.EmbeddedAssemblyLoader.Initialize();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void RunServices(object services)
		{
			ServiceBase.Run((ServiceBase[])services);
		}
	}
}

/// <summary>
/// Any first use of this class runs its static constructor, which requests the native call; after
/// one success, further requests return at once.
/// </summary>
internal class PreloadTrigger
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	static PreloadTrigger()
	{
		NativeLibraryLoader.LoadNativeLibrary();
	}
}

internal class InitTrigger
{
	static InitTrigger()
	{
		NativeLibraryLoader.LoadNativeLibrary();
	}
}

internal class StringDecoder
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	static StringDecoder()
	{
		NativeLibraryLoader.LoadNativeLibrary();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static void SetFlag(bool value)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static string Decode(string p)
	{
		string text = "";
		// An empty input returns "" without entering the loop.
		for (int num = 0; num < GetLength(p); num++)
		{
			// Each char is cut to its low byte and subtracted from 255. For example, 'A' (65)
			// becomes (char)190, and U+0141 also becomes 190 because its low byte is 0x41.
			text = (string)ConcatObjects(text, (object)(char)(255 - (byte)CharAt(p, num)));
		}
		return text;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static string FromBase64Unicode(string p)
	{
		byte[] array = FromBase64(p);
		// Encoding.Unicode reads UTF-16 little-endian. Invalid Base64 makes FromBase64String throw
		// FormatException.
		string result = (string)GetString2(GetUnicodeEncoding(), array, 0, array.Length);
		return result;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static int ZeroValue()
	{
		return 0;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static object NullValue()
	{
		return null;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static void Reset()
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static char CharAt(object p, int p1)
	{
		return ((string)p)[p1];
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static object ConcatObjects(object p, object p1)
	{
		return string.Concat(p, p1);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static int GetLength(object p)
	{
		return ((string)p).Length;
	}

	internal static bool ReturnTrue()
	{
		return true;
	}

	internal static bool ReturnFalse()
	{
		return false;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static byte[] FromBase64(object p)
	{
		return Convert.FromBase64String((string)p);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static object GetUnicodeEncoding()
	{
		return Encoding.Unicode;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static object GetString2(object p, byte[] p1, int p2, int p3)
	{
		return ((Encoding)p).GetString(p1, p2, p3);
	}
}

internal class NativeLibraryLoader
{
	/// <summary>
	/// True once a native call has been started and has not thrown. It is shared by every caller in
	/// the process.
	/// </summary>
	static bool loaded;

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static void LoadNativeLibrary()
	{
		if (loaded) {
			return;
		}
		try {
			// Setting the flag before the call makes nested requests from other static
			// constructors, triggered while the call runs, return at once. The catch clears it so
			// that a later request retries.
			loaded = true;
			// Assembly.Location is the full path of the file this assembly was loaded from. It is
			// an empty string when the assembly was loaded from a byte array.
			ab((string)GetAssemblyLocation(GetTypeFromHandle(typeof(NativeLibraryLoader).TypeHandle).Assembly));
		}
		catch {
			loaded = false;
			ShowMessage("Can't find native library!  Please install the  native library to your local directory or to your system(32) directory.", "'CommLib.dll' not found!");
			// Application.Exit runs only after the user dismisses the message box, because
			// MessageBox.Show blocks until then.
			ExitApplication();
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static void SetLoaded(bool value)
	{
	}

	/// <summary>
	/// The string is marshaled as a BSTR in both directions, and the int is passed by value.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining), DllImport("CommLib.dll", CharSet = CharSet.Unicode)]
	internal static extern bool z([In][Out][MarshalAs(UnmanagedType.BStr)] string p0, int p1);

	[MethodImpl(MethodImplOptions.NoInlining), DllImport("Cryptlib.dll", CharSet = CharSet.Unicode)]
	internal static extern bool aa([In][Out][MarshalAs(UnmanagedType.BStr)] string p0, int p1);

	[MethodImpl(MethodImplOptions.NoInlining), DllImport("Cryptlib.dll", CharSet = CharSet.Unicode)]
	internal static extern void ab([In][MarshalAs(UnmanagedType.BStr)] string p0);

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static string DecodeText(string p)
	{
		string text = "";
		// This applies the same 255-minus-low-byte transform as StringDecoder.Decode, so both
		// produce identical output for the same input.
		for (int i = 0; i < GetTextLength(p); i++)
		{
			text = (string)ConcatText(text, (object)(char)(255 - (byte)GetCharAt(p, i)));
		}
		return text;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static string FromBase64Text(string p)
	{
		byte[] p2 = DecodeBase64Bytes(p);
		// This works like StringDecoder.FromBase64Unicode: UTF-16 little-endian decoding of the
		// Base64 bytes.
		string p3 = (string)DecodeUnicodeString(GetUnicodeEncodingObject(), p2, 0, p2.Length);
		return p3;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static int GetZeroValue()
	{
		return 0;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static object GetNullValue()
	{
		return null;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static void ResetState()
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static Type GetTypeFromHandle(RuntimeTypeHandle p)
	{
		return Type.GetTypeFromHandle(p);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static object GetAssemblyLocation(object p)
	{
		return ((Assembly)p).Location;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static DialogResult ShowMessage(object p, object p2)
	{
		return MessageBox.Show((string)p, (string)p2);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static void ExitApplication()
	{
		Application.Exit();
	}

	internal static bool AlwaysTrue()
	{
		return true;
	}

	internal static bool AlwaysFalse()
	{
		return false;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static char GetCharAt(object p, int p2)
	{
		return ((string)p)[p2];
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static object ConcatText(object p, object p2)
	{
		return string.Concat(p, p2);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static int GetTextLength(object p)
	{
		return ((string)p).Length;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static byte[] DecodeBase64Bytes(object p)
	{
		return Convert.FromBase64String((string)p);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static object GetUnicodeEncodingObject()
	{
		return Encoding.Unicode;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static object DecodeUnicodeString(object p, byte[] p2, int p3, int p4)
	{
		return ((Encoding)p).GetString(p2, p3, p4);
	}
}
