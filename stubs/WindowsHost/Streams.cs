// Stand-in for Windows.Storage.Streams (WinRT): byte buffers with DataReader and DataWriter doing
// the real encoding. As on Windows, the byte order is big-endian until set and strings are UTF-8.
using System.Buffers.Binary;
using System.Text;

namespace Windows.Storage.Streams;

public enum ByteOrder
{
    LittleEndian,
    BigEndian,
}

public interface IBuffer
{
    uint Length { get; }
}

/// <summary>The buffer that DataWriter detaches and the simulated chair answers with.</summary>
internal sealed class ByteBuffer(byte[] bytes) : IBuffer
{
    internal byte[] Bytes { get; } = bytes;

    public uint Length => (uint)Bytes.Length;
}

public sealed class DataReader
{
    private readonly byte[] _bytes;
    private int _position;

    private DataReader(byte[] bytes) => _bytes = bytes;

    public ByteOrder ByteOrder { get; set; } = ByteOrder.BigEndian;

    public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Bytes);

    public byte ReadByte() => Take(1)[0];

    public uint ReadUInt32() => ByteOrder == ByteOrder.LittleEndian
        ? BinaryPrimitives.ReadUInt32LittleEndian(Take(4))
        : BinaryPrimitives.ReadUInt32BigEndian(Take(4));

    public float ReadSingle() => ByteOrder == ByteOrder.LittleEndian
        ? BinaryPrimitives.ReadSingleLittleEndian(Take(4))
        : BinaryPrimitives.ReadSingleBigEndian(Take(4));

    public void ReadBytes(byte[] value) => Take(value.Length).CopyTo(value);

    private ReadOnlySpan<byte> Take(int count)
    {
        if (_position + count > _bytes.Length)
            throw new InvalidOperationException("Not enough bytes left in the buffer.");
        var span = _bytes.AsSpan(_position, count);
        _position += count;
        return span;
    }
}

public sealed class DataWriter
{
    private readonly MemoryStream _stream = new();

    public ByteOrder ByteOrder { get; set; } = ByteOrder.BigEndian;

    public void WriteByte(byte value) => _stream.WriteByte(value);

    public void WriteUInt32(uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        if (ByteOrder == ByteOrder.LittleEndian) BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        else BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        _stream.Write(bytes);
    }

    public uint WriteString(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        _stream.Write(bytes);
        return (uint)bytes.Length;
    }

    public void WriteBytes(byte[] value) => _stream.Write(value);

    public IBuffer DetachBuffer()
    {
        var buffer = new ByteBuffer(_stream.ToArray());
        _stream.SetLength(0);
        return buffer;
    }
}
