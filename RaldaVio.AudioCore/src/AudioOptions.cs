/*
 * Holds where the engine lives and how long to wait for it. Default picks the data folder from the
 * RALDAVIO_AUDIO_DIR variable or LocalApplicationData\RaldaVio\Audio, takes Python from that
 * folder's venv, and searches for the server script. PythonPresent and Installed check the file
 * system again on every read.
 */
namespace RaldaVio.AudioCore
{
    /// <summary>Where the Python server lives and how it behaves.</summary>
    public sealed class AudioOptions
    {
        /// <summary>
        /// Holds rpc.json and is passed to the engine. TtsServerClient also derives its startup
        /// mutex name from it, so callers that share a folder share one engine.
        /// </summary>
        public required string DataDir { get; init; }

        public string? PythonExe { get; init; }

        /// <summary>tts_server.py, found next to the program or in a parent folder.</summary>
        public string? ServerScript { get; init; }

        /// <summary>Seconds with no activity before the engine exits on its own.</summary>
        public int IdleSeconds { get; init; } = 120;

        /// <summary>
        /// Applies to reading each reply after the token handshake.
        /// </summary>
        public int CallTimeoutMs { get; init; } = 15000;

        /// <summary>
        /// Used twice in a start, once for the mutex wait and once for the readiness poll, so a
        /// start can take about twice this long.
        /// </summary>
        public int StartupTimeoutMs { get; init; } = 20000;

        public bool PythonPresent
            => !string.IsNullOrWhiteSpace(PythonExe) && File.Exists(PythonExe);

        public bool Installed
            => PythonPresent
                && !string.IsNullOrWhiteSpace(ServerScript)
                && File.Exists(ServerScript);

        public string RpcInfoPath => Path.Combine(DataDir, "rpc.json");

        public static AudioOptions Default()
        {
            var dataDir = Environment.GetEnvironmentVariable("RALDAVIO_AUDIO_DIR");
            if (string.IsNullOrWhiteSpace(dataDir))
            {
                dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RaldaVio", "Audio");
            }

            // Only the Windows venv layout is looked for. If the file is absent, PythonExe stays
            // null and Installed is false.
            var python = Path.Combine(dataDir, "venv", "Scripts", "python.exe");

            return new AudioOptions
            {
                DataDir = dataDir,
                PythonExe = File.Exists(python) ? python : null,
                ServerScript = FindServerScript(),
            };
        }

        private static string? FindServerScript()
        {
            // The copy shipped beside the program wins over any found by walking up the folders.
            var shipped = Path.Combine(AppContext.BaseDirectory, "audio", "tts_server.py");
            if (File.Exists(shipped))
            {
                return shipped;
            }

            // Walks from the base directory itself up to the root, and the nearest match wins. For
            // example, from bin\Debug it checks bin\Debug\audio-core\python, then
            // bin\audio-core\python, and so on upward.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "audio-core", "python", "tts_server.py");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }
    }
}
