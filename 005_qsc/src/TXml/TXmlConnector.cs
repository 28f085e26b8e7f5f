using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace TXml {
	/// <summary>
	/// Encapsulates the TXmlConnector.dll library.
	/// </summary>
	sealed class TXmlConnector : RawConnector {
		#region Private fields

		private static readonly Encoding utf8 = Encoding.UTF8;
		private static readonly XmlReaderSettings xrSettings = new XmlReaderSettings {
			CheckCharacters = false, CloseInput = true, IgnoreWhitespace = true
		};

		/// <summary>
		/// Native callback delegate
		/// </summary>
		private RawConnector.CallbackDelegate _Callback;

		/// <summary>
		/// Handle keeping the native callback delegate alive
		/// </summary>
		private GCHandle callbackHandle;

		#endregion

		#region Public fields

		/// <summary>
		/// Returns if the connection to core is initialized
		/// </summary>
		public bool IsInitialized { get; private set; }

		#endregion

		#region Construction and destruction

		/// <summary>
		/// Initializes a new instance of this class, loads the library automatically
		/// </summary>
		/// <param name="dllPath">Path to the TXmlConnector.dll</param>
		public unsafe TXmlConnector(string dllPath)
			: base(dllPath) {
			// The delegate is kept in a field and pinned by a GCHandle so it is not collected
			// while native code holds a pointer to it.
			_Callback = CallbackImpl;
			callbackHandle = GCHandle.Alloc(_Callback);
		}

		/// <summary>
		/// Disposes the current connector and unloads the library
		/// </summary>
		protected override void Dispose(bool disposing) {
			// The library is uninitialized before being unloaded. The handle is freed only after
			// unloading, when no more callbacks can come.
			if (IsInitialized) UnInitialize();
			base.Dispose(disposing);
			if (!IsLoaded && _Callback != null) {
				callbackHandle.Free();
				_Callback = null;
			}
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Initializes the library with the log directory and level
		/// </summary>
		/// <returns>If the function succeeded - null, otherwise - error message</returns>
		public unsafe string Initialize(string logPath, int logLevel) {
			string retval;
			fixed (byte* p = ToNative(logPath)) retval = UtilizeResult(_Initialize(p, logLevel));
			if (retval == null) IsInitialized = true;
			return retval;
		}

		/// <summary>
		/// Sends a command made of the given parts, joined in order
		/// </summary>
		/// <returns>The library's reply</returns>
		public unsafe string SendCommand(params string[] parts) {
			fixed (byte* p = ToNative(string.Concat(parts))) return UtilizeResult(_SendCommand(p));
		}

		/// <summary>
		/// Closes the current library
		/// </summary>
		/// <returns>If the function succeeded - null, otherwise - error message</returns>
		public unsafe string UnInitialize() {
			string retval = UtilizeResult(_UnInitialize());
			if (retval == null) IsInitialized = false;
			return retval;
		}

		/// <summary>
		/// Changes logging level
		/// </summary>
		/// <param name="logLevel">Diagnostic message level</param>
		/// <returns>If the function succeeded - null, otherwise - error message</returns>
		public unsafe string SetLogLevel(int logLevel) {
			return UtilizeResult(_SetLogLevel(logLevel));
		}
		#endregion

		#region Native strings

		/// <summary>
		/// UTF-8 text with the terminating zero the library expects
		/// </summary>
		private static byte[] ToNative(string s) {
			var data = new byte[utf8.GetByteCount(s) + 1];
			utf8.GetBytes(s, 0, s.Length, data, 0);
			return data;
		}

		/// <summary>
		/// Length of a zero-terminated string returned by the library, without the zero
		/// </summary>
		private static unsafe int GetDataLength(byte* pData) {
			int length = 0;
			while (pData[length] != 0) length++;
			return length;
		}

		/// <summary>
		/// Takes a string returned by the library and frees it with the library's FreeMemory
		/// </summary>
		/// <returns>null for a null pointer, otherwise the text</returns>
		private unsafe string UtilizeResult(byte* pData) {
			if (pData == null) return null;
			try {
				return utf8.GetString(pData, GetDataLength(pData));
			}
			finally {
				_FreeMemory(pData);
			}
		}

		#endregion

		#region Callbacks
		/// <summary>
		/// Receives a message from the core and invokes UserCallback
		/// </summary>
		/// <param name="pData">A pointer to the message</param>
		/// <returns>Always returns true</returns>
		private unsafe bool CallbackImpl(byte* pData) {
			// The reader reads the native buffer directly, with no copy.
			var xr = XmlReader.Create(new UnmanagedMemoryStream(pData, GetDataLength(pData)), xrSettings);
			try {
				callback(xr);
			}
			finally {
				xr.Close();
				// The native message is freed even if the callback throws. The callback must not
				// keep the reader or data past its return.
				_FreeMemory(pData);
			}
			return true;
		}

		/// <summary>
		/// Sets the callback to receive messages to
		/// </summary>
		/// <param name="callback">
		/// A function to be called when a message is received
		/// </param>
		public void SetCallback(Callback callback) {
			if (callback == null) throw new ArgumentNullException("callback");
			// The callback is stored before native registration, so the first message already
			// finds it.
			this.callback = callback;
			if (!_SetCallback(_Callback))
				throw new TXmlConnectorException("SetCallback failed");
		}

		/// <summary>
		/// Receive callback function type
		/// </summary>
		public delegate void Callback(XmlReader xr);
		private Callback callback;
		#endregion
	}
}
