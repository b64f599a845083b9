using System.Diagnostics;
using System.IO.Pipes;

namespace PmsCustomTopmostDisplay;

/// <summary>
/// Keeps one running process per copy key. The first process to lock the copy's lock file holds the
/// key until Dispose (or until it ends, which releases the lock) and serves the copy's named pipe;
/// later starts hand it their arguments through that pipe.
/// </summary>
internal sealed class SingleInstanceCoordinator : IDisposable
{
    private const string PipePrefix = "FlotingReportSystem.";
    private const int ConnectTimeoutMs = 2000;

    // File locks are held per process, so the keys claimed inside this process are kept here too.
    private static readonly HashSet<string> ClaimedKeys = new();

    private readonly string _copyKey;
    private readonly string _pipeName;
    private readonly FileStream? _claim;
    private readonly NamedPipeServerStream? _server;
    // Answers the reachability probe of KillOtherInstancesForCurrentExecutable while this process
    // holds a copy key.
    private readonly NamedPipeServerStream? _processServer;
    private volatile bool _disposed;

    public SingleInstanceCoordinator(string copyKey)
    {
        _copyKey = copyKey;
        _pipeName = PipePrefix + copyKey;
        _claim = TryClaim(copyKey);
        if (_claim is not null)
        {
            // Under Mono a second pipe server on the same name is not refused, so only the process
            // holding the claim serves the pipe.
            _server = TryCreateServer(_pipeName);
            _processServer = TryCreateServer(ProcessPipeName(Process.GetCurrentProcess().Id));
            StartListening(_processServer, _ => { });
        }
    }

    public bool IsFirstInstance => _claim is not null;

    /// <summary>
    /// True once the running copy has read the whole argument list; false when it cannot be
    /// reached within a short time.
    /// </summary>
    public bool TrySendToFirstInstance(IReadOnlyList<string> args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut);
            client.Connect(ConnectTimeoutMs);
            var writer = new BinaryWriter(client);
            writer.Write(args.Count);
            foreach (var arg in args)
            {
                writer.Write(arg);
            }

            writer.Flush();
            // The running copy answers one byte after it has read everything; a copy that holds the
            // pipe but does not serve it never answers.
            var answer = new byte[1];
            var read = client.ReadAsync(answer, 0, 1);
            return read.Wait(ConnectTimeoutMs) && read.Result == 1 && answer[0] == 1;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException or AggregateException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each delivered argument list is parsed and handed to the callback on the listening thread;
    /// the callback moves it to its own thread.
    /// </summary>
    public void StartServer(Action<CustomDisplayRequest> onRequest)
    {
        StartListening(_server, stream =>
        {
            var reader = new BinaryReader(stream);
            var args = new string[reader.ReadInt32()];
            for (var i = 0; i < args.Length; i++)
            {
                args[i] = reader.ReadString();
            }

            stream.WriteByte(1);
            stream.Flush();
            onRequest(CustomDisplayRequest.Parse(args));
        });
    }

    /// <summary>
    /// Ends the other processes of this executable that hold no copy or no longer answer on their
    /// process pipe. A copy that works answers, so copies A and B keep running side by side.
    /// </summary>
    public static void KillOtherInstancesForCurrentExecutable()
    {
        using var current = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcessesByName(current.ProcessName))
        {
            using (process)
            {
                if (process.Id == current.Id || IsReachable(ProcessPipeName(process.Id)))
                {
                    continue;
                }

                try
                {
                    process.Kill();
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // It ended on its own or belongs to another user.
                }
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (var (server, name) in new[] { (_server, _pipeName), (_processServer, ProcessPipeName(Process.GetCurrentProcess().Id)) })
        {
            if (server is null)
            {
                continue;
            }

            // A blocked WaitForConnection does not always return when its stream is closed, so a
            // last connection wakes the listening thread before the pipe is released.
            IsReachable(name);
            server.Dispose();
        }

        if (_claim is not null)
        {
            lock (ClaimedKeys)
            {
                _claim.Dispose();
                ClaimedKeys.Remove(_copyKey);
            }
        }
    }

    private static FileStream? TryClaim(string copyKey)
    {
        lock (ClaimedKeys)
        {
            if (ClaimedKeys.Contains(copyKey))
            {
                return null;
            }

            var stream = new FileStream(Path.Combine(Path.GetTempPath(), PipePrefix + copyKey + ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            try
            {
                stream.Lock(0, 1);
            }
            catch (IOException)
            {
                stream.Dispose();
                return null;
            }

            ClaimedKeys.Add(copyKey);
            return stream;
        }
    }

    private static string ProcessPipeName(int processId) => PipePrefix + "process." + processId;

    private static NamedPipeServerStream? TryCreateServer(string name)
    {
        try
        {
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1);
        }
        catch (IOException)
        {
            // Another process already serves this name.
            return null;
        }
    }

    private static bool IsReachable(string name)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            client.Connect(500);
            return true;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void StartListening(NamedPipeServerStream? server, Action<NamedPipeServerStream> handle)
    {
        if (server is null)
        {
            return;
        }

        new Thread(() =>
        {
            while (!_disposed)
            {
                try
                {
                    server.WaitForConnection();
                    if (!_disposed)
                    {
                        handle(server);
                    }
                }
                catch (Exception exception) when (!_disposed && exception is IOException or EndOfStreamException)
                {
                    // A sender that went away mid-message; the next one is served as usual.
                }
                catch (Exception) when (_disposed)
                {
                    return;
                }

                try
                {
                    server.Disconnect();
                }
                catch (Exception) when (_disposed)
                {
                    return;
                }
            }
        })
        {
            IsBackground = true,
            Name = "FlotingReportSystem pipe " + _pipeName
        }.Start();
    }
}
