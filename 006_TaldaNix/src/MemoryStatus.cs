using System;
using System.Runtime.InteropServices;

namespace TaldaNix
{
	/// <summary>
	/// Объем физической и виртуальной памяти (всего и свободно, в байтах) на момент создания,
	/// для сообщения о нехватке памяти.
	/// </summary>
	internal sealed class MemoryStatus
	{
		[StructLayout(LayoutKind.Sequential)]
		private struct MEMORYSTATUSEX
		{
			public uint dwLength;
			public uint dwMemoryLoad;
			public ulong ullTotalPhys;
			public ulong ullAvailPhys;
			public ulong ullTotalPageFile;
			public ulong ullAvailPageFile;
			public ulong ullTotalVirtual;
			public ulong ullAvailVirtual;
			public ulong ullAvailExtendedVirtual;
		}

		[DllImport("kernel32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

		public readonly ulong TotalPhys;
		public readonly ulong AvailPhys;
		public readonly ulong TotalVirtual;
		public readonly ulong AvailVirtual;

		public MemoryStatus()
		{
			var ms = new MEMORYSTATUSEX();
			ms.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
			// Called while reporting a crash: on failure the values simply stay 0.
			GlobalMemoryStatusEx(ref ms);
			TotalPhys = ms.ullTotalPhys;
			AvailPhys = ms.ullAvailPhys;
			TotalVirtual = ms.ullTotalVirtual;
			AvailVirtual = ms.ullAvailVirtual;
		}
	}
}
