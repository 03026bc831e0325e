/*
 * Starts Python once on a background thread that pumps a dispatcher, then runs each script on a
 * fresh worker thread, failing the test if it takes over ten seconds and rethrowing its exception.
 * The tests cover running a script, failures that leave the runtime usable, notice delivery, and
 * Stop in the example program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Python;
using Xunit;

public class RuntimeTests
{
	static readonly Dispatcher ui = Start();

	// Python starts once, on a thread that pumps its dispatcher as a UI thread does.
	static Dispatcher Start()
	{
		Dispatcher started = null;
		ManualResetEvent ready = new ManualResetEvent(false);
		// started is assigned before ready is set, so Start never returns null; the background
		// flag keeps the pumping thread from holding the process open.
		new Thread(() => { Runtime.Start(); started = Dispatcher.CurrentDispatcher; ready.Set(); Dispatcher.Run(); }) { IsBackground = true }.Start();
		ready.WaitOne();
		return started;
	}

	// A new thread each time: if the lock were left held, Join would time out.
	static void Run(string source)
	{
		Exception error = null;
		Thread worker = new Thread(() => { try { Runtime.Run(source); } catch (Exception e) { error = e; } });
		worker.Start();
		Assert.True(worker.Join(10000));
		if (error != null) throw error;
	}

	[Fact]
	public void RunRunsTheScript()
	{
		string text = Guid.NewGuid().ToString();
		Run("open('ran.txt', 'w').write('" + text + "')");
		Assert.Equal(text, File.ReadAllText("ran.txt"));
	}

	[Fact]
	public void RaisingScriptThrowsAndReleasesTheLock()
	{
		Assert.Equal("Run: failed", Assert.Throws<Exception>(() => Run("1/0")).Message);
		Assert.Throws<Exception>(() => Run("notice('x')"));
		Run("pass");
	}

	[Fact]
	public void NoticesReachSubscribersInOrderOnTheUiThread()
	{
		string seen = "";
		NoticeEventHandler removed = (sender, e) => seen += "removed";
		NoticeEventHandler handler = (sender, e) => seen += e.Type + e["done"] + (sender == null) + (Thread.CurrentThread == ui.Thread) + " ";
		Runtime.Notice += removed;
		Runtime.Notice += handler;
		Runtime.Notice -= removed;
		Run("notice('progress', {'done': 1})\nnotice('finished', {'done': 2})");
		ManualResetEvent pumped = new ManualResetEvent(false);
		// The assertion below relies on both notices being handled by the time this item runs.
		ui.BeginInvoke(DispatcherPriority.Normal, new Action(() => pumped.Set()));
		Assert.True(pumped.WaitOne(10000));
		Runtime.Notice -= handler;
		Assert.Equal("progress1TrueTrue finished2TrueTrue ", seen);
	}

	[Fact]
	public void StopFinalisesPythonInTheExample()
	{
		File.Delete("stopped.txt");
		File.WriteAllText("stop.py", "import atexit\natexit.register(lambda: open('stopped.txt', 'w').write('yes'))");
		// A separate process, so stopping Python there leaves this process's runtime for the other
		// tests; atexit handlers run when Python finalises, writing the file.
		Process example = Process.Start(new ProcessStartInfo("mono", "example.exe stop.py") { UseShellExecute = false });
		Assert.True(example.WaitForExit(60000));
		Assert.Equal(0, example.ExitCode);
		Assert.Equal("yes", File.ReadAllText("stopped.txt"));
	}
}
