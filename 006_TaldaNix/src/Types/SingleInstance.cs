/*
 * Keeps one running copy of the application per name by using a named EventWaitHandle and a
 * 32-byte named memory-mapped file. The first caller of TryOccupy creates both, writes the Running
 * marker and waits for signals on a thread-pool thread. Each later caller signals the event, reads
 * the marker to report a running, exiting or unknown owner, and then releases its own handles. A
 * signal makes the owner restore and activate its Window on the dispatcher thread.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace TaldaNix.Types {
	internal sealed class SingleInstance {
		private const int bufferSize = 32;

		public Window Window { get; set; }

		public OccupyResult TryOccupy(string name) {
			if (eventHandle != null)
				throw new InvalidOperationException("Already working");
			bool createdNew;
			// createdNew tells whether this process was the first to open the name, and the rest
			// of the method branches on it.
			eventHandle = new EventWaitHandle(false, EventResetMode.AutoReset, name, out createdNew);
			string memName = name + "$mem";
			if (createdNew) {
				mmf = MemoryMappedFile.CreateNew(memName, bufferSize, MemoryMappedFileAccess.ReadWrite);
				accessor = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Write);
				accessor.WriteArray(0, runningState, 0, runningState.Length);
				// executeOnlyOnce is false, so the wait stays registered and every later signal
				// calls Activate again.
				rwHandle = ThreadPool.RegisterWaitForSingleObject(
					eventHandle, Activate, null, Timeout.Infinite, false);
				return OccupyResult.Success;
			}
			try {
				mmf = MemoryMappedFile.OpenExisting(memName, MemoryMappedFileRights.Read);
				accessor = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
				byte[] state = new byte[bufferSize];
				accessor.ReadArray(0, state, 0, bufferSize);
				// The signal is sent before the marker is checked, so the owner is asked to
				// activate whatever its state.
				eventHandle.Set();
				// Handles are released here because the marker has already been copied into state.
				Free();
				// Only the seven marker bytes are compared. A mismatch with Running leads to a
				// check against Exiting, and a match with neither gives AnotherUnknown.
				for (int i = 0; i < runningState.Length; i++)
					if (state[i] != runningState[i]) {
						for (i = 0; i < exitingState.Length; i++)
							if (state[i] != exitingState[i])
								return OccupyResult.AnotherUnknown;
						return OccupyResult.AnotherExiting;
					}
				return OccupyResult.AnotherRunning;
			} catch {
				Free();
				return OccupyResult.AnotherUnknown;
			}
		}

		private void ShowError() {
			 Program.ShowMessage("Не удалось активировать окно приложения.",
				MessageBoxImage.Exclamation);
		}

		/// <summary>
		/// This runs on a thread-pool thread, so the window work is posted to the window's
		/// dispatcher. With no Window set, the user sees an error message.
		/// </summary>
		private void Activate(object state, bool timeout) {
			Window w = Window;
			if (w == null) {
				ShowError();
			} else
				w.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<Window>(Activate), w);
		}

		private void Activate(Window w) {
			if (w.WindowState == WindowState.Minimized) {
				// A failure to restore the window is ignored, and focusing is still attempted.
				try {
					w.WindowState = WindowState.Normal;
				} catch { }
			}
			w.Focus();
			w.Activate();
		}

		// Is only valid after successful invocation of TryOccupy
		public void SetExitingState() {
			if (rwHandle == null)
				throw new InvalidOperationException("Instance isn't occupied");
			// Снимаем подписку с события активации
			rwHandle.Unregister(eventHandle);
			rwHandle = null;
			// From now on, later instances read Exiting and get AnotherExiting.
			accessor.WriteArray(0, exitingState, 0, exitingState.Length);
		}

		/// <summary>
		/// Each handle is released only if present and then nulled. This makes Free safe to repeat
		/// and lets TryOccupy run again afterwards.
		/// </summary>
		public void Free() {
			if (rwHandle != null) {
				rwHandle.Unregister(eventHandle);
				rwHandle = null;
			}
			if (accessor != null) {
				accessor.Dispose();
				accessor = null;
			}
			if (mmf != null) {
				mmf.Dispose();
				mmf = null;
			}
			if (eventHandle != null) {
				eventHandle.Dispose();
				eventHandle = null;
			}
		}

		private static readonly byte[] runningState = Encoding.ASCII.GetBytes("Running");
		private static readonly byte[] exitingState = Encoding.ASCII.GetBytes("Exiting");

		// Handle to the EventWaitHandle object
		private EventWaitHandle eventHandle;
		// Accessor
		private MemoryMappedFile mmf;
		private MemoryMappedViewAccessor accessor;
		private RegisteredWaitHandle rwHandle;
	}
}
