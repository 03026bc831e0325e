/*
 * Binds the CPython C API functions the runtime calls, with empty structs as opaque pointer
 * targets for objects and thread states. Two wrappers adapt signatures: one turns an int flag
 * argument into the pointer the C function takes, the other encodes a path into the platform's
 * wchar_t before calling Py_SetPath.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Python
{
	public struct _object { }

	public struct _ts { }

	public enum PyGILState_STATE { PyGILState_LOCKED, PyGILState_UNLOCKED }

	/// <summary>
	/// Field order and sizes match the C PyMethodDef (name, function, flags, docstring), which
	/// PyCFunction_NewEx reads through a pointer.
	/// </summary>
	public struct PyMethodDef { public IntPtr ml_name, ml_meth; public int ml_flags; public IntPtr ml_doc; }

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal unsafe delegate _object* PyCFunction(_object* self, _object* args);

	// The calls into python32, which Python.dll.config maps to libpython off Windows.
	internal static unsafe class Module1
	{
		private const string Dll = "python32";

		[DllImport(Dll)] public static extern void Py_Initialize();
		[DllImport(Dll)] public static extern void Py_Finalize();
		[DllImport(Dll)] public static extern PyGILState_STATE PyGILState_Ensure();
		[DllImport(Dll)] public static extern void PyGILState_Release(PyGILState_STATE state);
		[DllImport(Dll)] public static extern _ts* PyEval_SaveThread();
		[DllImport(Dll)] public static extern void PyEval_RestoreThread(_ts* state);
		[DllImport(Dll)] public static extern _object* PyImport_ImportModule(sbyte* name);
		[DllImport(Dll)] public static extern _object* PyCFunction_NewEx(PyMethodDef* ml, _object* self, _object* module);
		[DllImport(Dll)] public static extern int PyObject_SetAttrString(_object* o, string name, _object* v);
		/// <summary>
		/// The variadic C function is bound with one char** and one PyObject** slot, so the format
		/// may fill at most those two, in that order.
		/// </summary>
		[DllImport(Dll)] public static extern int PyArg_ParseTuple(_object* args, string format, sbyte** s, _object** o);
		[DllImport(Dll)] public static extern int PyDict_Next(_object* dict, IntPtr* pos, _object** key, _object** value);
		[DllImport(Dll)] public static extern _object* PyObject_Str(_object* o);
		/// <summary>
		/// The returned buffer belongs to the string object, so copy it before that object is
		/// released with Py_DecRef.
		/// </summary>
		[DllImport(Dll)] public static extern sbyte* PyUnicode_AsUTF8(_object* unicode);
		[DllImport(Dll)] public static extern void Py_DecRef(_object* o);
		[DllImport(Dll)] public static extern _object* Py_BuildValue(string format);
		[DllImport(Dll)] private static extern int PyRun_SimpleStringFlags(sbyte* command, void* flags);
		[DllImport(Dll, EntryPoint = "Py_SetPath")] private static extern void SetPath(byte* path);

		// Run passes the literal 0 for no flags: a null pointer.
		public static int PyRun_SimpleStringFlags(sbyte* command, int flags)
		{
			return PyRun_SimpleStringFlags(command, (void*)flags);
		}

		// wchar_t is UTF-16 on Windows and UTF-32 elsewhere.
		public static void Py_SetPath(char* path)
		{
			Encoding wide = Environment.OSVersion.Platform == PlatformID.Win32NT ? Encoding.Unicode : Encoding.UTF32;
			// The terminator is encoded at the same width: path "ab" gives 6 bytes on Windows and
			// 12 elsewhere.
			fixed (byte* p = wide.GetBytes(new string(path) + "\0"))
			{
				SetPath(p);
			}
		}
	}
}
