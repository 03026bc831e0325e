/*
 * Hosts an embedded Python interpreter and relays notices from scripts to handlers on a UI thread.
 * Start captures the calling thread's dispatcher, sets the module path, initializes Python,
 * installs a notice builtin, then releases the interpreter lock. Run takes that lock on any
 * thread. A script's notice call reaches OnNotice, which queues EmitNotice on the captured
 * dispatcher. Start must come before Run and Stop.
 */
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
        /// <summary>
        /// Combined delegate of all Notice subscribers; null when there are none.
        /// </summary>
        private static NoticeEventHandler notice;
        private static Dispatcher targetDispatcher;

		private static EmitNoticeHandler emitNotice = new EmitNoticeHandler(EmitNotice);
		/// <summary>
		/// Static fields keep these delegates reachable; the function pointer handed to Python
		/// stays valid only while its delegate is not collected.
		/// </summary>
		private unsafe static PyCFunction noticeBuiltin = new PyCFunction(NoticeBuiltin);

        /// <summary>
        /// Called once on the application's UI thread, which then receives the notices.
        /// </summary>
        public unsafe static void Start()
        {
		    targetDispatcher = Dispatcher.CurrentDispatcher;
		    // Must precede Py_Initialize, which reads the path set by Py_SetPath.
		    AdjustPath();
		    Module1.Py_Initialize();
		    _object* builtins = Import("builtins");
		    // The definition lives in unmanaged memory and is not freed, because the created
		    // function object refers to it for its lifetime.
		    PyMethodDef* def = (PyMethodDef*)Marshal.AllocHGlobal(sizeof(PyMethodDef));
		    *def = new PyMethodDef { ml_name = Marshal.StringToHGlobalAnsi("notice"), ml_meth = Marshal.GetFunctionPointerForDelegate(noticeBuiltin), ml_flags = 1 /* METH_VARARGS */ };
		    _object* function = Module1.PyCFunction_NewEx(def, null, null);
		    Module1.PyObject_SetAttrString(builtins, "notice", function);
		    // SetAttrString holds its own reference, so the local references to the function and
		    // module are dropped.
		    Module1.Py_DecRef(function);
		    Module1.Py_DecRef(builtins);
		    // Release the lock so that Run can take it from any thread.
		    Module1.PyEval_SaveThread();
        }

        public static void Stop()
        {
		    // The lock was released at the end of Start, so it is taken again before finalizing.
		    Module1.PyGILState_Ensure();
			Module1.Py_Finalize();
        }

        public unsafe static void Run(string source) {
			IntPtr hglobal = IntPtr.Zero;

			// Acquires the lock on whichever thread calls Run; the finally block releases it even
			// when an exception is thrown.
			PyGILState_STATE gstate = Module1.PyGILState_Ensure();

			try
			{

				hglobal = Marshal.StringToHGlobalAnsi(source);
				if (hglobal == IntPtr.Zero) {
				    throw new Exception("Run: failed to convert source");

				}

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
			    // Synchronized static accessors lock on the type, so concurrent subscriptions
			    // cannot overwrite each other.
			    notice =(NoticeEventHandler) Delegate.Combine(notice,value);
			}
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove
			{
			    notice = (NoticeEventHandler)Delegate.Remove(notice,value);
			}
		}

        protected static void raise_Notice(object sender, NoticeEventArgs e)
		{
		    // The local copy stops a concurrent remove from nulling the delegate between the check
		    // and the call.
		    NoticeEventHandler handler = notice;
			if (handler != null)
			{
			    handler(sender, e);
			}
		}

        public unsafe static void OnNotice(string type, Hashtable data) {
			// The lock is released while posting and restored before returning to the script;
			// BeginInvoke only queues, so handlers run later on the dispatcher thread.
			_ts* state = Module1.PyEval_SaveThread();
            targetDispatcher.BeginInvoke(DispatcherPriority.Normal, emitNotice, new NoticeEventArgs(type, data));

			Module1.PyEval_RestoreThread(state);
		}

		// A script's notice(type, data): the str() of each key and value of the dict data goes to OnNotice.
		private unsafe static _object* NoticeBuiltin(_object* self, _object* args) {
			sbyte* type;
			_object* dict, key, value;
			// Format "sO" means a string, then any object; on a mismatch Python has set an error,
			// and returning null raises it. Example: notice("progress", {"step": 3}) gives type
			// "progress" and data {"step": "3"}.
			if (Module1.PyArg_ParseTuple(args, "sO", &type, &dict) == 0) {
			    return null;
			}
			Hashtable data = new Hashtable();
			IntPtr pos = IntPtr.Zero;
			while (Module1.PyDict_Next(dict, &pos, &key, &value) != 0) {
			    data[Str(key)] = Str(value);
			}
			OnNotice(new string(type), data);
			return Module1.Py_BuildValue("");
		}

		private unsafe static string Str(_object* obj) {
			// PyObject_Str returns a new reference, dropped once its text is copied.
			_object* str = Module1.PyObject_Str(obj);
			string s = new string(Module1.PyUnicode_AsUTF8(str));
			Module1.Py_DecRef(str);
			return s;
		}

		// PyRun_SimpleStringFlags has already printed the traceback and cleared the error.
		private static void HandleException(string message) {
			throw new Exception(message);
		}

		public static void EmitNotice(NoticeEventArgs ev) {
			// Runs on the dispatcher thread captured in Start, with a null sender.
			NoticeEventHandler handler = notice;
			if (handler != null)
			{
			    handler(null, ev);
			}
		}

		private unsafe static _object* Import(string name) {
			IntPtr hglobal = IntPtr.Zero;

			try
			{

				hglobal = Marshal.StringToHGlobalAnsi(name);
				if (hglobal == IntPtr.Zero) {
				    throw new Exception("Import: failed to convert name");

				}

	    		// A new reference, which the caller must drop, as Start does.
	    		_object* module = Module1.PyImport_ImportModule((sbyte*)hglobal.ToPointer());
				if (module == null) {
				    throw new Exception("Import: failed to import module");
				}
				return module;
			}
			finally
			{

			    if (hglobal != IntPtr.Zero) {
				    Marshal.FreeHGlobal(hglobal);
				}
			}
		}

		private unsafe static void AdjustPath() {
			IntPtr hglobal = IntPtr.Zero;
			string path = Directory.GetCurrentDirectory();
			// Entries are separated by Path.PathSeparator, for example "dir;dir\python32.zip" on Windows.
			string s = String.Format("{0}{1}{2}", path, Path.PathSeparator, Path.Combine(path, "python32.zip"));
			// Wide characters, since Py_SetPath takes a wchar_t string.
			hglobal = Marshal.StringToHGlobalUni(s);
			if (hglobal == IntPtr.Zero) {
			    throw new Exception("CLRToPyString: failed to derive pointer");

			}

			Module1.Py_SetPath((char*)hglobal.ToPointer());
			Marshal.FreeHGlobal(hglobal);
		}
    }
}
