using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using GalnoDex.Net.Adapter;

namespace GalnoDex.Tests;

/// <summary>
/// A stand-in program from stubs/, started from the test's output folder on 127.0.0.1 and stopped on Dispose.
/// It prints the port it listens on.
/// </summary>
sealed class StandIn : IDisposable
{
	// The adapter handles each message on a pool thread and blocks some of them on .Result, and the tests run many
	// adapters in one process: a starved pool would hold some messages back long enough for later ones to overtake them.
	[ModuleInitializer]
	internal static void EnoughPoolThreads() => ThreadPool.SetMinThreads(64, 64);

	private readonly Process process;
	private bool disposed;

	private StandIn(string assembly, Regex ready, string[] args, Dictionary<string, string>? environment = null)
	{
		var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
		startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
		args.ToList().ForEach(startInfo.ArgumentList.Add);
		foreach (var (name, value) in environment ?? new()) startInfo.Environment[name] = value;
		process = Process.Start(startInfo)!;
		// Continuations run off the thread that reads the output.
		var portFound = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
		process.OutputDataReceived += (_, e) =>
		{
			// Null data means the output closed, so the process exited before it was ready, and
			// this fails at once instead of after 30 seconds.
			if (e.Data == null) portFound.TrySetException(new InvalidOperationException($"{assembly} exited"));
			else if (ready.Match(e.Data) is { Success: true } match) portFound.TrySetResult(int.Parse(match.Groups[1].Value));
		};
		process.BeginOutputReadLine();
		Port = portFound.Task.WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
	}

	public int Port { get; }

	public static StandIn Runtime() => new("GalnoDex.Runtime.dll", new Regex(@"listening on ws://127\.0\.0\.1:(\d+)/"), new[] { "0" });

	public static StandIn Start(string assembly, Regex ready, string[] args, Dictionary<string, string>? environment = null) =>
		new(assembly, ready, args, environment);

	/// <summary>The options of a caller that connects to a runtime on a known port.</summary>
	public static RuntimeOptions KnownPort(int port, string uuid) => new()
	{
		Port = port,
		UUID = uuid,
		RuntimeConnectOptions = RuntimeConnectOptions.DirectLaunch | RuntimeConnectOptions.UseExternal,
		PortDiscoveryMode = PortDiscoveryMode.None
	};

	/// <summary>Connects an adapter to this runtime stand-in as a caller does, on its known port.</summary>
	public async Task<IRuntime> ConnectAsync(string uuid)
	{
		var runtime = RuntimeFactory.Instance.GetRuntimeInstance(KnownPort(Port, uuid));
		await runtime.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(20));
		return runtime;
	}

	public void Dispose()
	{
		// Dispose may run twice, as when a test stops the runtime and the class disposes it again.
		if (disposed) return;
		disposed = true;
		// Kill(true) also stops the process's children.
		if (!process.HasExited) process.Kill(true);
		process.WaitForExit(5000);
		process.Dispose();
	}
}

static class TaskExtensions
{
	/// <summary>
	/// Every awaited step in these tests is bounded by 20 seconds.
	/// </summary>
	public static Task<T> Within<T>(this Task<T> task) => task.WaitAsync(TimeSpan.FromSeconds(20));

	public static Task Within(this Task task) => task.WaitAsync(TimeSpan.FromSeconds(20));

	/// <summary>Waits, a few seconds at most, until the condition holds.</summary>
	public static async Task Until(Func<bool> condition)
	{
		// 200 tries 50 ms apart: about 10 seconds. The final assert reports the failure.
		for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
		Assert.True(condition());
	}
}
