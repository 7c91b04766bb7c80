/*
 * Reads and writes length-prefixed frames on a byte stream. A writer sends the 4-byte header, then
 * the payload, then flushes. A reader takes exactly the header, checks the length, then reads
 * exactly that many bytes, so each call consumes one whole frame and leaves the stream at the next
 * header.
 */
using System.Buffers.Binary;

namespace SylaNor.ResponseService;

/// <summary>One frame: a 4-byte little-endian length, then that many bytes (1 byte to 1 MiB).</summary>
public static class IpcProtocol
{
    public const int MaximumFrameBytes = 1_048_576;

    public static async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The header is read as signed, so FF FF FF FF is -1 and is refused here, as are 0 and
        // anything past 1,048,576.
        if (length is <= 0 or > MaximumFrameBytes)
            throw new ContractException("The IPC frame length is outside the allowed range.");
        var frame = new byte[length];
        await ReadExactlyAsync(stream, frame, cancellationToken).ConfigureAwait(false);
        return frame;
    }

    public static async Task WriteFrameAsync(Stream stream, byte[] frame, CancellationToken cancellationToken)
    {
        if (frame.Length is 0 or > MaximumFrameBytes)
            throw new ContractException("The IPC frame length is outside the allowed range.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, frame.Length);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        // Any early end, including one before the first header byte, surfaces as the same
        // ContractException.
        try { await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false); }
        catch (EndOfStreamException) { throw new ContractException("The IPC stream ended inside a frame."); }
    }
}
