/*
 * One window process per user: the first start holds a named mutex, plus a locked file beside the log
 * (named mutexes do not cross processes under Mono), and listens on a named pipe. A later start hands
 * its paths over that pipe, one per line, and exits; the owner raises PathsReceived on a pool thread.
 */
using System.IO.Pipes;

namespace RaldaVio.Print;

/// <summary>
/// Lets one process per user session become the primary one and collect file lists from later
/// starts. Acquire decides the role once, and IsPrimary reports it. StartServer runs the pipe loop
/// under this instance's name. A second process calls the static TrySend with that same name.
/// Dispose and the pipe thread share the volatile disposed flag: after Dispose, the loop hands on
/// no further paths and stops once its current connection ends.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
	public const string DefaultName = "RaldaVio.Print.SingleInstance";

	public static Action<string>? Trace { get; set; }

	private readonly string name;
	private readonly Mutex? mutex;
	private readonly FileStream? lockFile;
	private volatile bool disposed;

	public bool IsPrimary { get; }

	public event Action<string[]>? PathsReceived;

	private SingleInstance(string name, Mutex? mutex, FileStream? lockFile)
	{
		this.name = name;
		this.mutex = mutex;
		this.lockFile = lockFile;
		IsPrimary = mutex is not null && lockFile is not null;
	}

	public static SingleInstance Acquire(string name)
	{
		// The mutex is owned from creation. created is false when another process in this session
		// already holds the name, and then this start is secondary and keeps no handle.
		var mutex = new Mutex(true, "Local\\" + name, out var created);
		if (!created)
		{
			mutex.Dispose();
			return new SingleInstance(name, null, null);
		}
		FileStream? lockFile = null;
		try
		{
			Directory.CreateDirectory(AppLog.Folder);
			lockFile = new FileStream(Path.Combine(AppLog.Folder, name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
			// Locking the first byte throws IOException while another process holds that lock.
			// This start then becomes secondary even though its mutex was new.
			lockFile.Lock(0, 1);
		}
		catch (IOException)
		{
			lockFile?.Dispose();
			lockFile = null;
		}
		if (lockFile is null)
		{
			// The mutex is given back before returning secondary, so the name is not left held by
			// a process that will not serve the pipe.
			mutex.ReleaseMutex();
			mutex.Dispose();
			return new SingleInstance(name, null, null);
		}
		return new SingleInstance(name, mutex, lockFile);
	}

	public void StartServer()
	{
		var thread = new Thread(() =>
		{
			while (!disposed)
			{
				try
				{
					using var server = new NamedPipeServerStream(name, PipeDirection.In, 1);
					server.WaitForConnection();
					using var reader = new StreamReader(server);
					// ReadToEnd returns only after the client closes its end. Lines are split on
					// '\n' and a trailing '\r' is dropped, so "a\r\nb\n" yields two paths, a and
					// b.
					var paths = reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r')).ToArray();
					Trace?.Invoke($"pipe entregou {paths.Length}");
					if (paths.Length > 0 && !disposed) PathsReceived?.Invoke(paths);
				}
				catch (Exception ex)
				{
					Trace?.Invoke("pipe falhou: " + ex.GetType().Name);
					Thread.Sleep(100);
				}
			}
		}) { IsBackground = true, Name = "single-instance-pipe" };
		thread.Start();
	}

	public static bool TrySend(string name, string[] paths, int timeoutMs)
	{
		try
		{
			using var client = new NamedPipeClientStream(".", name, PipeDirection.Out);
			client.Connect(timeoutMs);
			using var writer = new StreamWriter(client);
			foreach (var path in paths) writer.Write(Path.GetFullPath(path) + "\n");
			writer.Flush();
			return true;
		}
		catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or ArgumentException)
		{
			Trace?.Invoke("envio falhou: " + ex.GetType().Name);
			return false;
		}
	}

	public void Dispose()
	{
		disposed = true;
		lockFile?.Dispose();
		if (mutex is not null)
		{
			// ReleaseMutex throws ApplicationException when the calling thread does not own the
			// mutex. Swallowing it still lets the handle be closed.
			try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
			mutex.Dispose();
		}
	}
}
