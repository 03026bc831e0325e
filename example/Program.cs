/*
 * Runs each file in args as a Python script on a worker thread while the main thread pumps a
 * dispatcher and prints every notice's type and data; a failing script prints its message.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Python;

// Plays the host application: its main thread starts Python and takes the notices.
static class Program
{
	static void Main(string[] args)
	{
		Runtime.Start();
		Runtime.Notice += (sender, e) =>
		{
			Console.WriteLine(e.Type);
			foreach (DictionaryEntry entry in e.Data)
				Console.WriteLine("  {0}={1}", entry.Key, entry.Value);
		};
		Dispatcher ui = Dispatcher.CurrentDispatcher;
		new Thread(() =>
		{
			foreach (string file in args)
			{
				try { Runtime.Run(File.ReadAllText(file)); }
				catch (Exception ex) { Console.WriteLine(ex.Message); }
			}
			ui.BeginInvoke(DispatcherPriority.Normal, new Action(ui.InvokeShutdown));
		}).Start();
		// Returns once the worker's queued shutdown runs, so Stop follows the last script.
		Dispatcher.Run();
		Runtime.Stop();
	}
}
