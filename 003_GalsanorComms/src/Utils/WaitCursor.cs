using System;
using System.Threading;
using System.Windows.Forms;

namespace Galsanor.WinUtils {
	/// <summary>
	/// Shows the wait cursor on the UI thread until disposed.
	/// </summary>
	public class WaitCursor : IDisposable {
		readonly Cursor saved = Cursor.Current;

		public WaitCursor() { Cursor.Current = Cursors.WaitCursor; }

		public void Dispose() { Cursor.Current = saved; }
	}

	/// <summary>
	/// Marks a call to the server in progress, from any thread: the application shows the wait
	/// cursor until the last such call ends.
	/// </summary>
	public class RemoteCallGuard : IDisposable {
		static int calls;
		bool disposed;

		public RemoteCallGuard() {
			if (Interlocked.Increment(ref calls) == 1) Application.UseWaitCursor = true;
		}

		public void Dispose() {
			if (disposed) return;
			disposed = true;
			if (Interlocked.Decrement(ref calls) == 0) Application.UseWaitCursor = false;
		}
	}
}
