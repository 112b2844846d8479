/*
 * Checks a browser message against a fixed set of audio actions and answers locally when the
 * engine files are missing. Otherwise it builds a new request that holds only the whitelisted and
 * size-checked fields, and passes it to TtsServerClient.Call. The engine's "result" object goes
 * back unchanged, except that a status reply gets python set to true. Timeouts and failures to
 * reach the engine become fixed error objects with Portuguese messages. The one-argument Handle
 * builds AudioOptions.Default on every call, so the disk is probed for each message.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RaldaVio.AudioCore
{
    /// <summary>
    /// Handles the "tts_*" messages of the native host. Everything here is called
    /// with a browser extension standing in the middle, so the inputs are not to be
    /// trusted.
    /// </summary>
    public static class AudioActions
    {
        /// <summary>
        /// Ordinal comparison makes the match case-sensitive, so "TTS_status" gets unknown_action.
        /// </summary>
        private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
        {
            "tts_status",
            "tts_list_voices",
            "tts_speak",
            "tts_result",
            "tts_cancel",
            "tts_set_quality",
            "tts_remove_quality",
        };

        /// <summary>
        /// Compared against string.Length, which counts UTF-16 units, so a character outside the
        /// Basic Multilingual Plane counts as 2.
        /// </summary>
        private const int MaxTextChars = 4000;
        /// <summary>
        /// A field that is empty or over this length is dropped silently rather than rejected, so
        /// the engine sees it as absent.
        /// </summary>
        private const int MaxShortField = 64;

        public static bool IsAudioAction(string? action)
            => action is not null && Known.Contains(action);

        public static object Handle(JsonElement message)
            => Handle(message, AudioOptions.Default());

        public static object Handle(JsonElement message, AudioOptions options)
        {
            // Arrays, numbers and objects whose action is missing or not a string give null here,
            // which IsAudioAction turns into unknown_action.
            var action = message.ValueKind == JsonValueKind.Object
                && message.TryGetProperty("action", out var raw) && raw.ValueKind == JsonValueKind.String
                ? raw.GetString()
                : null;
            if (!IsAudioAction(action))
            {
                return new { ok = false, error = "unknown_action" };
            }

            // Installed checks the Python and script paths on disk, so activating the engine takes
            // effect on the next message without a restart.
            if (!options.Installed)
            {
                // Before the engine is installed there is nothing local to answer with,
                // but the page still wants to know what to do.
                return action == "tts_status"
                    ? new
                    {
                        ok = true,
                        state = "not_installed",
                        python = options.PythonPresent,
                        message = "Ative a voz no aplicativo para usar o áudio.",
                    }
                    : new
                    {
                        ok = false,
                        error = "tts_not_installed",
                        message = "A voz ainda não foi ativada neste computador.",
                    };
            }

            // Only known, validated fields reach Python. The extension never gets a free
            // channel to the local engine.
            var request = new JsonObject { ["action"] = action! };
            // tts_status and tts_list_voices match no case below and are sent with only "action".
            switch (action)
            {
                case "tts_speak":
                {
                    var text = Text(message, "text");
                    // A missing or non-string text is not an error here: the request is sent
                    // without "text" and the engine decides.
                    if (text is not null)
                    {
                        if (text.Length > MaxTextChars)
                        {
                            return new { ok = false, error = "texto_longo", message = "O texto passou do limite." };
                        }

                        request["text"] = text;
                    }

                    CopyShort(message, request, "voiceId", "format", "requestId");
                    // Only JSON numbers are taken, so "30" as a string is ignored, and no range is
                    // applied: zero or negative values pass through.
                    if (message.TryGetProperty("maxSeconds", out var ms)
                        && ms.ValueKind == JsonValueKind.Number
                        && ms.TryGetDouble(out var seconds))
                    {
                        request["maxSeconds"] = seconds;
                    }

                    break;
                }
                case "tts_result":
                case "tts_cancel":
                    CopyShort(message, request, "jobId");
                    break;
                case "tts_set_quality":
                case "tts_remove_quality":
                    CopyShort(message, request, "quality");
                    break;
            }

            try
            {
                // Call returns a cloned JsonElement. Reparsing its raw text gives a mutable
                // JsonObject, so "python" can be added below.
                var response = TtsServerClient.Call(options, request.ToJsonString()).GetRawText();
                // A result that is an array, a string or null fails the cast and leaves through
                // the tts_failed branch.
                var parsed = JsonNode.Parse(response) as JsonObject
                    ?? throw new TtsUnavailableException("Resposta do servidor de voz inválida.");
                // The status also reports that Python is present.
                if (action == "tts_status")
                {
                    parsed["python"] = true;
                }
                return parsed;
            }
            catch (TimeoutException)
            {
                // Call raises TimeoutException only when reading the engine's reply runs past
                // CallTimeoutMs.
                return new { ok = false, error = "tts_timeout", message = "A voz demorou para responder. Tente de novo." };
            }
            catch (TtsUnavailableException)
            {
                // Call converts its connection, startup and protocol failures to this type, and so
                // does the non-object check above.
                return new { ok = false, error = "tts_failed", message = "Não foi possível falar com a voz neste computador." };
            }
        }

        /// <summary>
        /// Returns null for an absent or non-string property. TryGetProperty requires an object,
        /// and Handle has already checked that.
        /// </summary>
        private static string? Text(JsonElement message, string name)
            => message.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;

        /// <summary>
        /// Copies each named field only when it is a string of 1 to MaxShortField characters. For
        /// example, a 65-character requestId is left out.
        /// </summary>
        private static void CopyShort(JsonElement message, JsonObject request, params string[] names)
        {
            foreach (var name in names)
            {
                var value = Text(message, name);
                if (value is not null && value.Length > 0 && value.Length <= MaxShortField)
                {
                    request[name] = value;
                }
            }
        }
    }
}
