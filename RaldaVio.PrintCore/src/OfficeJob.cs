/*
 * Frames JSON messages on a stream as a four-byte length in the machine's byte order, followed by
 * that many UTF-8 JSON bytes, and Read and Write share this framing.
 */
using System.Text.Json;

namespace RaldaVio.PrintCore;

public sealed class UncompressedLimitException(string message) : Exception(message);
public sealed class SandboxUnavailableException(string message) : Exception(message);

public static class NativeMessaging
{
    const int MaxNativeMessageBytes = 64 * 1024 * 1024;

    public static JsonElement? Read(Stream input)
    {
        var header = ReadExactly(input, 4);
        // A null result means the stream ended cleanly before a new message began.
        if (header is null) return null;
        var length = BitConverter.ToInt32(header);
        // Zero, negative and above-64 MiB lengths are rejected before any buffer is allocated.
        if (length <= 0 || length > MaxNativeMessageBytes) throw new InvalidDataException("Mensagem inválida.");
        var body = ReadExactly(input, length) ?? throw new EndOfStreamException();
        // Clone detaches the returned element from the parsed document.
        using var document = JsonDocument.Parse(body);
        return document.RootElement.Clone();
    }
    static byte[]? ReadExactly(Stream input, int length)
    {
        var buffer = new byte[length];
        var offset = 0;
        while (offset < length)
        {
            var read = input.Read(buffer, offset, length - offset);
            if (read == 0)
            {
                // Ending with no bytes read returns null, while ending partway throws, so a
                // truncated header or body is an error.
                if (offset == 0) return null;
                throw new EndOfStreamException();
            }
            offset += read;
        }
        return buffer;
    }
    public static void Write(Stream output, object message)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        output.Write(BitConverter.GetBytes(body.Length));
        output.Write(body);
        output.Flush();
    }
}
