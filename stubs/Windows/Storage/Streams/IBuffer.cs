// A stand-in for the Windows Runtime API Windows.Storage.Streams.IBuffer: the bytes the NorroNix app hands to the
// stand-in's SoftwareBitmap (whose pixels go on to Tesseract). Nothing outside this library reads a buffer.
namespace Windows.Storage.Streams;

/// <summary>A run of bytes; made by <c>AsBuffer</c>.</summary>
public interface IBuffer
{
    /// <summary>The bytes. Internal, so only this library makes buffers.</summary>
    internal ReadOnlyMemory<byte> Bytes { get; }
}

/// <summary>A buffer over a whole byte array.</summary>
internal sealed class ArrayBuffer(byte[] bytes) : IBuffer
{
    ReadOnlyMemory<byte> IBuffer.Bytes => bytes;
}
