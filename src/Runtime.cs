using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Threading;

namespace Python
{
    internal delegate void EmitNoticeHandler(NoticeEventArgs e);

    public sealed partial class Runtime
    {
        private static NoticeEventHandler fo;
        private static Dispatcher targetDispatcher;

		private static EmitNoticeHandler emitNotice = new EmitNoticeHandler(EmitNotice);

        /// <summary>
        /// Called once on the application's UI thread, which then receives the notices.
        /// </summary>
        public unsafe static void Start()
        {
		    targetDispatcher = Dispatcher.CurrentDispatcher;
		    AdjustPath();
		    Module1.Py_Initialize();
		    // Release the lock so that Run can take it from any thread.
		    Module1.PyEval_SaveThread();
        }

        public static void Stop()
        {
		    // Py_Finalize needs the lock held, so take it first.
		    Module1.PyGILState_Ensure();
			Module1.Py_Finalize();
        }

        public unsafe static void Run(string source) {
			IntPtr hglobal = IntPtr.Zero;

			// Ensure lets any thread run source. The release in finally pairs with it even when
			// HandleException throws.
			PyGILState_STATE gstate = Module1.PyGILState_Ensure();

			try
			{

				System.IntPtr ptr2 = Marshal.StringToHGlobalAnsi(source);
				hglobal = ptr2;
				if (hglobal == IntPtr.Zero) {
				    throw new Exception("Run: failed to convert source");

				}

			    // A result of -1 means the script raised an exception.
			    if (-1 == Module1.PyRun_SimpleStringFlags((sbyte*)hglobal.ToPointer(),0))
			    {
			        HandleException("Run: failed");
				}
			}
			finally
			{

			    if (hglobal != IntPtr.Zero) {
				    Marshal.FreeHGlobal(hglobal);
				}
	            Module1.PyGILState_Release(gstate);
			}
		}

        public static event NoticeEventHandler Notice
		{
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
			add
			{
			    fo =(NoticeEventHandler) Delegate.Combine(fo,value);
			}
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove
			{
			    fo = (NoticeEventHandler)Delegate.Remove(fo,value);
			}
		}

        protected static void raise_Notice(object value0, NoticeEventArgs value1)
		{
		    // The local copy stops a concurrent remove from nulling the delegate between the check
		    // and the call.
		    NoticeEventHandler fo2 = fo;
			if (fo2 != null)
			{
			    fo2(value0, value1);
			}
		}

        public unsafe static void OnNotice(string type, Hashtable data) {
			// Release the interpreter lock before queuing so the UI thread can take it while this
			// script thread waits; it is restored before returning to the script.
			_ts* n = Module1.PyEval_SaveThread();
            // BeginInvoke does not wait, so subscribers run later on the UI thread.
            // targetDispatcher must be set before any notice arrives.
            targetDispatcher.BeginInvoke(emitNotice, new object[]
			{
			    new NoticeEventArgs(type, data)
			});

			Module1.PyEval_RestoreThread(n);
		}

		// PyRun_SimpleStringFlags has already printed the traceback and cleared the error.
		private static void HandleException(string message) {
			throw new Exception(message);
		}

		public static void EmitNotice(NoticeEventArgs ev) {
			// Runs on the dispatcher thread, so handlers may touch UI objects.
			NoticeEventHandler fo2 = fo;
			if (fo2 != null)
			{
			    fo2(null, ev);
			}
		}

		private unsafe static _object* Import(string name) {
			IntPtr hglobal = IntPtr.Zero;

			try
			{

				System.IntPtr ptr2 = Marshal.StringToHGlobalAnsi(name);
				hglobal = ptr2;
				if (hglobal == IntPtr.Zero) {
				    throw new Exception("Import: failed to convert name");

				}

	    		// The returned module is a new reference that the caller owns.
	    		_object* obj2 = Module1.PyImport_ImportModule((sbyte*)hglobal.ToPointer());
				if (obj2 == null) {
				    throw new Exception("Import: failed to import module");
				}
				return obj2;
			}
			finally
			{

			    if (hglobal != IntPtr.Zero) {
				    Marshal.FreeHGlobal(hglobal);
				}
			}
		}

		private unsafe static void AdjustPath() {
			IntPtr zero = IntPtr.Zero;
			string path = Directory.GetCurrentDirectory();
			// Entries are separated by Path.PathSeparator, for example "dir;dir\python32.zip" on Windows.
			string s = String.Format("{0}{1}{2}", path, Path.PathSeparator, Path.Combine(path, "python32.zip"));
			zero = IntPtr.Zero;
			// Py_SetPath takes wide characters, hence the Unicode conversion.
			System.IntPtr ptr2 = Marshal.StringToHGlobalUni(s);
			zero = ptr2;
			if (ptr2 == IntPtr.Zero) {
			    throw new Exception("CLRToPyString: failed to derive pointer");

			}

			Module1.Py_SetPath((char*)zero.ToPointer());
		}
    }
}
