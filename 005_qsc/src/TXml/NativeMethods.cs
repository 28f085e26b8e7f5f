/*
 * Gives callers one set of LoadLibrary, GetProcAddress and FreeLibrary calls, each routed by
 * isUnix to the kernel32 imports or to dlopen, dlsym and dlclose from libdl.so.2. isUnix is read
 * once, when the type is first used. A P/Invoke entry is bound only on its first call, so the
 * imports for the other platform are never looked up.
 */
using System;
using System.Runtime.InteropServices;

namespace TXml {
	/// <summary>
	/// Loads the connector library and finds its exports: kernel32 on Windows, libdl elsewhere
	/// (Mono on Linux, where the library is a shared object).
	/// </summary>
	internal static class NativeMethods {
		/// <summary>
		/// RTLD_NOW makes dlopen resolve every symbol at load time, so a missing symbol makes the
		/// load fail instead of failing later at the first call.
		/// </summary>
		private const int RTLD_NOW = 2;

		private static readonly bool isUnix =
			Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;

		public static IntPtr LoadLibrary(string path) {
			return isUnix ? dlopen(path, RTLD_NOW) : LoadLibraryW(path);
		}

		public static IntPtr GetProcAddress(IntPtr hModule, string name) {
			return isUnix ? dlsym(hModule, name) : GetProcAddressA(hModule, name);
		}

		public static bool FreeLibrary(IntPtr hModule) {
			// dlclose returns 0 on success, so its result is turned into the success bool that
			// FreeLibrary gives on Windows.
			return isUnix ? dlclose(hModule) == 0 : FreeLibraryW(hModule);
		}

		[DllImport("kernel32", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr LoadLibraryW(string path);

		/// <summary>
		/// GetProcAddress takes only an ANSI name, so the import uses CharSet.Ansi, and
		/// ExactSpelling stops the marshaller from looking for an A or W suffixed entry.
		/// </summary>
		[DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
		private static extern IntPtr GetProcAddressA(IntPtr hModule, string name);

		[DllImport("kernel32", EntryPoint = "FreeLibrary", SetLastError = true)]
		private static extern bool FreeLibraryW(IntPtr hModule);

		[DllImport("libdl.so.2")]
		private static extern IntPtr dlopen(string path, int flags);

		[DllImport("libdl.so.2")]
		private static extern IntPtr dlsym(IntPtr handle, string name);

		[DllImport("libdl.so.2")]
		private static extern int dlclose(IntPtr handle);
	}
}
