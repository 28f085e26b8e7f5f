/*
 * Loads a native library from a path, binds six of its exports to delegates for subclasses, and
 * unloads it on dispose. A static set of loaded paths, guarded by a lock, keeps any one path
 * loaded at most once across live instances. A later instance for the same path loads a randomly
 * named copy of the library from the temp folder instead. Dispose, or the finalizer, frees the
 * module, deletes any copy and removes the path from the set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
namespace TXml
{
    abstract class RawConnector : IDisposable
    {
        /// <summary>
        /// Paths currently loaded by live instances; it is shared by every instance and is read and
        /// written only under its own lock.
        /// </summary>
        static readonly HashSet<string> loaded = new HashSet<string>();

        #region delegates
        protected unsafe delegate bool CallbackDelegate(byte* pData);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate bool SetCallbackDelegate(CallbackDelegate pCallback);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected unsafe delegate byte* InitializeDelegate(byte* pPath, int logLevel);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected unsafe delegate byte* UnInitializeDelegate();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected unsafe delegate byte* SendCommandDelegate(byte* pData);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected unsafe delegate byte* SetLogLevelDelegate(int logLevel);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected unsafe delegate bool FreeMemoryDelegate(byte* pData);
        #endregion

        protected readonly SetCallbackDelegate _SetCallback;
        protected readonly InitializeDelegate _Initialize;
        protected readonly UnInitializeDelegate _UnInitialize;
        protected readonly SendCommandDelegate _SendCommand;
        protected readonly SetLogLevelDelegate _SetLogLevel;
        protected readonly FreeMemoryDelegate _FreeMemory;
        /// <summary>
        /// True when this instance loaded a temp copy; only copies are deleted on dispose.
        /// </summary>
        readonly bool isCopy;
        string dllPath;
        IntPtr hModule;

        protected bool IsLoaded { get { return hModule != IntPtr.Zero; } }

        /// <summary>
        /// Needs hModule to be already set; throws with the last Win32 error and the path when the
        /// export is missing.
        /// </summary>
        Delegate GetFunction(string name, Type type)
        {
            var ptr = NativeMethods.GetProcAddress(hModule, name);
            if (ptr == IntPtr.Zero)
                throw new TXmlConnectorException("GetProcAddress(\"" + name + "\", " + type + ") error code is "
                    + Marshal.GetLastWin32Error() + " for " + dllPath);
            return Marshal.GetDelegateForFunctionPointer(ptr, type);
        }

        protected RawConnector(string dllPath)
        {
            this.dllPath = dllPath;
            lock (loaded)
            {
                // Loops because a random name could itself already be in the set; the first
                // instance keeps the caller's path.
                while (loaded.Contains(this.dllPath))
                {
                    isCopy = true;
                    this.dllPath = Path.Combine(Path.GetTempPath(), "txcn." + Path.GetRandomFileName() + ".dll");
                }
                loaded.Add(this.dllPath);
            }
            // Copies from the constructor parameter, the source library, to the temp name reserved
            // above, overwriting any existing file.
            if (isCopy)
                File.Copy(dllPath, this.dllPath, true);

            hModule = NativeMethods.LoadLibrary(this.dllPath);
            if (hModule == IntPtr.Zero)
                throw new TXmlConnectorException("LoadLibrary error code is " + Marshal.GetLastWin32Error() + " for " + this.dllPath);

            _SetCallback = (SetCallbackDelegate)GetFunction("SetCallback", typeof(SetCallbackDelegate));
            _SendCommand = (SendCommandDelegate)GetFunction("SendCommand", typeof(SendCommandDelegate));
            _FreeMemory = (FreeMemoryDelegate)GetFunction("FreeMemory", typeof(FreeMemoryDelegate));
            _Initialize = (InitializeDelegate)GetFunction("Initialize", typeof(InitializeDelegate));
            _UnInitialize = (UnInitializeDelegate)GetFunction("UnInitialize", typeof(UnInitializeDelegate));
            _SetLogLevel = (SetLogLevelDelegate)GetFunction("SetLogLevel", typeof(SetLogLevelDelegate));
        }

        protected virtual void Dispose(bool disposing)
        {
            if (hModule != IntPtr.Zero)
            {
                NativeMethods.FreeLibrary(hModule);
                hModule = IntPtr.Zero;
            }
            // dllPath is set to null at the end, so repeated calls skip this block; a failed
            // delete is ignored and leaves the copy on disk.
            if (hModule == IntPtr.Zero && dllPath != null)
            {
                if (isCopy)
                    try { File.Delete(dllPath); }
                    catch { }
                lock (loaded)
                    loaded.Remove(dllPath);
                dllPath = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup is already done, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }

        ~RawConnector()
        {
            Dispose(false);
        }
    }
}
