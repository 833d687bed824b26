/*
 * Frames each message on a stream as a 4-byte little-endian length followed by that many bytes of
 * UTF-8 JSON, with every frame capped at 64 KiB. WriteAsync and ReadAsync mirror each other, and
 * each call moves exactly one frame.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using MultiWan.Contracts;

namespace MultiWan.Client;

public static class NamedPipeProtocol
{
    public const int MaximumMessageBytes = 64 * 1024;

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token)
    {
        byte[] lengthBytes = new byte[4];
        await stream.ReadExactlyAsync(lengthBytes, token).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        // A zero, negative or oversized prefix is rejected before any payload buffer is allocated;
        // for example 65536 is read but 65537 fails.
        if (length <= 0 || length > MaximumMessageBytes)
        {
            throw new InvalidDataException($"Pipe frame length {length} is outside the allowed range.");
        }
        byte[] payload = new byte[length];
        await stream.ReadExactlyAsync(payload, token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(payload, ContractJson.Options)
            ?? throw new InvalidDataException("Pipe frame contained no JSON value.");
    }

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken token)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(message, ContractJson.Options);
        // The size is checked before anything is written, so an oversized message leaves no
        // partial frame on the stream.
        if (payload.Length > MaximumMessageBytes)
        {
            throw new InvalidDataException($"Serialized pipe frame exceeds {MaximumMessageBytes} bytes.");
        }
        byte[] lengthBytes = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, payload.Length);
        await stream.WriteAsync(lengthBytes, token).ConfigureAwait(false);
        await stream.WriteAsync(payload, token).ConfigureAwait(false);
        // Flushing sends the frame on before the caller starts waiting for a reply.
        await stream.FlushAsync(token).ConfigureAwait(false);
    }
}
