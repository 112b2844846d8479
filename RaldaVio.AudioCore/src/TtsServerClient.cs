/*
 * Talks to the Python engine over loopback TCP, using JSON frames that each start with a 4-byte
 * length. Call gets an authenticated connection from ConnectOrStart, sends one request frame,
 * reads one reply frame and returns its "result". ConnectOrStart reads rpc.json, which the engine
 * writes with its port, token, pid and build id. It reuses an engine whose build matches, stops
 * one that doesn't, and otherwise starts a new process while holding a named mutex tied to the
 * data folder, then polls for rpc.json. Receive timeouts surface as TimeoutException and all other
 * failures as TtsUnavailableException.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RaldaVio.AudioCore
{
    /// <summary>Could not reach or wake the Python server.</summary>
    public sealed class TtsUnavailableException : Exception
    {
        public TtsUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
    }

    internal static class TtsServerClient
    {
        /// <summary>Anything above this is a broken link.</summary>
        private const int MaxFrameBytes = 64 * 1024 * 1024;

        /// <summary>
        /// Sends one request and returns the "result" object. Starts the server if it is
        /// not running.
        /// </summary>
        public static JsonElement Call(AudioOptions options, string requestJson)
        {
            TcpClient client;
            try
            {
                // Any failure while connecting or starting, including file or process errors, is
                // wrapped below so callers only see TtsUnavailableException.
                client = ConnectOrStart(options);
            }
            catch (TtsUnavailableException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new TtsUnavailableException("Servidor de voz indisponível.", ex);
            }

            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    // Replaces the 5000 ms handshake timeout from TryConnect, so only the reply
                    // read uses CallTimeoutMs.
                    client.ReceiveTimeout = options.CallTimeoutMs;
                    WriteFrame(stream, requestJson);
                    using var document = JsonDocument.Parse(ReadFrame(stream));
                    if (!document.RootElement.TryGetProperty("result", out var result))
                    {
                        throw new TtsUnavailableException("Resposta do servidor de voz sem resultado.");
                    }

                    // Cloned because the document is disposed when this block ends.
                    return result.Clone();
                }
                catch (IOException ex) when (ex.InnerException is SocketException se
                                            && se.SocketErrorCode == SocketError.TimedOut)
                {
                    // A receive timeout reaches here as an IOException wrapping a SocketException
                    // with TimedOut.
                    throw new TimeoutException("O servidor de voz não respondeu a tempo.", ex);
                }
                catch (TtsUnavailableException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Malformed JSON, a closed connection (EndOfStreamException, which has no
                    // socket inner exception) and an invalid frame length all end here.
                    throw new TtsUnavailableException("A conversa com o servidor de voz falhou.", ex);
                }
            }
        }

        /// <summary>
        /// Identifies the running server and the files it was started from. A change to
        /// the package changes this, and the server it finds is replaced rather than
        /// reused.
        /// </summary>
        internal static string BuildId(AudioOptions options)
        {
            // Combines the Python path, the script path, and the name and last-write ticks of
            // every .py file in the script's folder (not subfolders). The files are sorted
            // case-insensitively so the order is stable. Editing any of those files changes its
            // ticks and so changes the id.
            var builder = new StringBuilder(options.PythonExe + "|" + options.ServerScript);
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(options.ServerScript)!, "*.py")
                         .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                builder.Append('|').Append(Path.GetFileName(file))
                    .Append(':').Append(File.GetLastWriteTimeUtc(file).Ticks);
            }

            // Keeps the first 16 hex characters, which is 8 bytes of the SHA-1 hash.
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).Substring(0, 16);
        }

        /// <summary>
        /// A missing file, invalid JSON, or a missing or wrong-typed port, token or pid gives null.
        /// A missing build becomes "", which never equals BuildId's 16-character value, so that
        /// engine is treated as stale.
        /// </summary>
        private static (int Port, string Token, int Pid, string Build)? ReadInfo(AudioOptions options)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(options.RpcInfoPath));
                var root = doc.RootElement;
                return (root.GetProperty("port").GetInt32(),
                        root.GetProperty("token").GetString() ?? "",
                        root.GetProperty("pid").GetInt32(),
                        root.TryGetProperty("build", out var b) ? b.GetString() ?? "" : "");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Kills only if the process name contains "python", so a pid that now belongs to another
        /// program is left alone. rpc.json is deleted in every case, so the next ReadInfo returns
        /// null.
        /// </summary>
        private static void StopServer(AudioOptions options, int pid)
        {
            try
            {
                using var proc = Process.GetProcessById(pid);
                if (proc.ProcessName.Contains("python", StringComparison.OrdinalIgnoreCase))
                {
                    proc.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // Already gone.
            }

            try { File.Delete(options.RpcInfoPath); } catch { }
        }

        /// <summary>
        /// Connects with a 2-second limit, sends the token frame and waits up to 5 seconds for a
        /// reply whose "ok" is JSON true. On any failure it disposes the client and returns null,
        /// which callers treat as no usable engine.
        /// </summary>
        private static TcpClient? TryConnect((int Port, string Token, int Pid, string Build) info)
        {
            TcpClient? client = null;
            try
            {
                client = new TcpClient { NoDelay = true };
                // Wait returns false on timeout. A refused connection instead throws an
                // AggregateException, which the catch below handles.
                if (!client.ConnectAsync(IPAddress.Loopback, info.Port).Wait(2000))
                {
                    client.Dispose();
                    return null;
                }

                var stream = client.GetStream();
                client.ReceiveTimeout = 5000;
                WriteFrame(stream, JsonSerializer.Serialize(new { token = info.Token }));
                using var resp = JsonDocument.Parse(ReadFrame(stream));
                if (!resp.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                {
                    client.Dispose();
                    return null;
                }

                return client;
            }
            catch
            {
                client?.Dispose();
                return null;
            }
        }

        /// <summary>
        /// A build mismatch stops the old engine. A matching build that fails to connect returns
        /// null without stopping it, and its rpc.json is deleted later, before a new start.
        /// </summary>
        private static TcpClient? TryExisting(AudioOptions options, string build)
        {
            var info = ReadInfo(options);
            if (info is null)
            {
                return null;
            }

            if (info.Value.Build != build)
            {
                StopServer(options, info.Value.Pid);
                return null;
            }

            return TryConnect(info.Value);
        }

        private static TcpClient ConnectOrStart(AudioOptions options)
        {
            var build = BuildId(options);
            var existing = TryExisting(options, build);
            if (existing is not null)
            {
                return existing;
            }

            // Lowercasing makes folder paths that differ only in case map to the same
            // 12-hex-character mutex name. "Local\" limits the mutex to the current session.
            var id = Convert.ToHexString(SHA1.HashData(
                Encoding.UTF8.GetBytes(options.DataDir.ToLowerInvariant())))[..12];
            using var mutex = new Mutex(false, "Local\\RaldaVio.Audio.Rpc." + id);
            var acquired = false;
            try
            {
                try
                {
                    acquired = mutex.WaitOne(options.StartupTimeoutMs);
                }
                catch (AbandonedMutexException)
                {
                    // The previous owner exited while holding the mutex. Ownership passes to this
                    // thread, so it must be released like a normal acquire.
                    acquired = true;
                }

                if (!acquired)
                {
                    throw new TtsUnavailableException("Outro processo está iniciando o servidor de voz.");
                }

                // Another caller may have started the server while this one was waiting.
                var raced = TryExisting(options, build);
                if (raced is not null)
                {
                    return raced;
                }

                // Removes any stale file so the poll below only accepts the rpc.json written by
                // the new process, even if the old file carried the same build.
                try { File.Delete(options.RpcInfoPath); } catch { }
                Directory.CreateDirectory(options.DataDir);

                var startInfo = new ProcessStartInfo(options.PythonExe!)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(options.ServerScript)!,
                };
                // ArgumentList passes each item as its own argument, so paths with spaces need no
                // quoting. "-X utf8" turns on Python's UTF-8 mode.
                foreach (var arg in new[]
                         {
                             "-X", "utf8",
                             options.ServerScript!,
                             "--rpc-info", options.RpcInfoPath,
                             "--rpc-build", build,
                             "--data-dir", options.DataDir,
                         })
                {
                    startInfo.ArgumentList.Add(arg);
                }
                startInfo.Environment["PYTHONUTF8"] = "1";
                // Invariant formatting keeps the number plain, so 120 becomes "120" whatever the
                // culture.
                startInfo.Environment["RALDAVIO_TTS_IDLE_SECONDS"] =
                    options.IdleSeconds.ToString(CultureInfo.InvariantCulture);

                // The Process object is not disposed, since that would close the engine's output
                // pipes; both are read and dropped for as long as this process runs, so engine log
                // output neither fills them before it is ready nor fails after this method returns.
                // The engine keeps running after this method returns.
                var process = Process.Start(startInfo)
                              ?? throw new TtsUnavailableException("Não foi possível iniciar o servidor de voz.");
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                var deadline = Environment.TickCount + options.StartupTimeoutMs;
                while (Environment.TickCount < deadline)
                {
                    // Stops waiting as soon as the engine dies instead of polling until the
                    // deadline.
                    if (process.HasExited)
                    {
                        throw new TtsUnavailableException("O servidor de voz encerrou ao iniciar.");
                    }

                    var info = ReadInfo(options);
                    if (info is not null && info.Value.Build == build)
                    {
                        var tcp = TryConnect(info.Value);
                        if (tcp is not null)
                        {
                            return tcp;
                        }
                    }

                    // With the default 20000 ms this allows roughly 400 polls, each reading
                    // rpc.json and possibly trying a connection.
                    Thread.Sleep(50);
                }

                // An engine that never became ready is killed along with its children, so it is
                // not left running unused.
                try { process.Kill(entireProcessTree: true); } catch { }
                throw new TtsUnavailableException("O servidor de voz não ficou pronto a tempo.");
            }
            finally
            {
                if (acquired)
                {
                    // Runs after the return above too, so the mutex is freed while the returned
                    // connection stays open.
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Writes the body length as 4 bytes in machine byte order, then the UTF-8 body. On a
        /// little-endian machine, "{}" goes out as 02 00 00 00 7B 7D.
        /// </summary>
        private static void WriteFrame(Stream stream, string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads exactly 4 header bytes, then exactly that many body bytes. Fill loops because a
        /// single Read may return fewer bytes than asked for, and 0 means the peer closed the
        /// connection.
        /// </summary>
        private static string ReadFrame(Stream stream)
        {
            static void Fill(Stream source, byte[] buffer)
            {
                var offset = 0;
                while (offset < buffer.Length)
                {
                    var read = source.Read(buffer, offset, buffer.Length - offset);
                    if (read <= 0)
                    {
                        throw new EndOfStreamException("Conexão com o servidor de voz encerrada.");
                    }

                    offset += read;
                }
            }

            var header = new byte[4];
            Fill(stream, header);
            var length = BitConverter.ToInt32(header, 0);
            // Rejects negative or oversized lengths before allocating. A length of 0 gives an
            // empty string, which JsonDocument.Parse then rejects.
            if (length < 0 || length > MaxFrameBytes)
            {
                throw new InvalidDataException("Quadro do servidor de voz inválido.");
            }

            var body = new byte[length];
            Fill(stream, body);
            return Encoding.UTF8.GetString(body);
        }
    }
}
