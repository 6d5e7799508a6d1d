/*
 * Stand-in for the byte buffers of Unity's networking package (Unity.Netcode's FastBufferWriter,
 * FastBufferReader and NetworkDelivery) and for Unity.Collections' Allocator. Values are really
 * serialised, little-endian: bool as 1 byte, int as 4, ulong as 8, string as an int char count
 * followed by the chars (2 bytes each, UTF-16, or 1 byte each when oneByteChars is set).
 */
using System;
using System.Buffers.Binary;

namespace Unity.Collections
{
    /// <summary>Memory lifetime label; accepted and ignored by the stand-in buffers.</summary>
    public enum Allocator
    {
        /// <summary>Freed within the frame.</summary>
        Temp,
        /// <summary>Freed within a few frames.</summary>
        TempJob,
        /// <summary>Freed by hand.</summary>
        Persistent,
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    /// <summary>Delivery guarantee of a message; the TCP stand-in delivers everything reliably in order.</summary>
    public enum NetworkDelivery
    {
        /// <summary>May drop, may reorder.</summary>
        Unreliable,
        /// <summary>May drop, never out of order.</summary>
        UnreliableSequenced,
        /// <summary>Never drops, may reorder.</summary>
        Reliable,
        /// <summary>Never drops, in order.</summary>
        ReliableSequenced,
        /// <summary>Like ReliableSequenced, for large payloads.</summary>
        ReliableFragmentedSequenced,
    }

    /// <summary>Growable write buffer holding at most max(size, maxSize) bytes.</summary>
    public sealed class FastBufferWriter : IDisposable
    {
        private byte[] _buffer;
        private readonly int _maxSize;

        /// <summary>Buffer of size bytes that may grow to maxSize; writing past that throws OverflowException.</summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _buffer = new byte[Math.Max(0, size)];
            _maxSize = Math.Max(size, maxSize);
        }

        /// <summary>Number of bytes written so far.</summary>
        public int Length { get; private set; }

        /// <summary>Copy of the bytes written so far.</summary>
        public byte[] ToArray()
        {
            var bytes = new byte[Length];
            Array.Copy(_buffer, bytes, Length);
            return bytes;
        }

        /// <summary>Writes a bool as one byte.</summary>
        public void WriteValueSafe(bool value) => Take(1)[0] = value ? (byte)1 : (byte)0;

        /// <summary>Writes an int as 4 bytes.</summary>
        public void WriteValueSafe(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);

        /// <summary>Writes a ulong as 8 bytes.</summary>
        public void WriteValueSafe(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);

        /// <summary>Writes a string (null as empty): char count, then the chars.</summary>
        public void WriteValueSafe(string value, bool oneByteChars = false)
        {
            value = value ?? string.Empty;
            WriteValueSafe(value.Length);
            var span = Take(value.Length * (oneByteChars ? 1 : 2));
            for (int i = 0; i < value.Length; i++)
            {
                if (oneByteChars)
                {
                    span[i] = (byte)value[i];
                }
                else
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(i * 2), value[i]);
                }
            }
        }

        /// <summary>Releases nothing; present so callers can use `using`.</summary>
        public void Dispose()
        {
        }

        private Span<byte> Take(int count)
        {
            if (Length + count > _maxSize)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            if (Length + count > _buffer.Length)
            {
                Array.Resize(ref _buffer, Math.Min(_maxSize, Math.Max(Length + count, _buffer.Length * 2)));
            }
            var span = new Span<byte>(_buffer, Length, count);
            Length += count;
            return span;
        }
    }

    /// <summary>Reads back, in order, the values a FastBufferWriter wrote.</summary>
    public sealed class FastBufferReader
    {
        private readonly byte[] _buffer;
        private int _position;

        /// <summary>Reader over a copy of buffer.</summary>
        public FastBufferReader(byte[] buffer, Allocator allocator)
        {
            _buffer = (byte[])buffer.Clone();
        }

        /// <summary>Reads a one-byte bool.</summary>
        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;

        /// <summary>Reads a 4-byte int.</summary>
        public void ReadValueSafe(out int value) => value = BinaryPrimitives.ReadInt32LittleEndian(Take(4));

        /// <summary>Reads an 8-byte ulong.</summary>
        public void ReadValueSafe(out ulong value) => value = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));

        /// <summary>Reads a string written with the same oneByteChars setting.</summary>
        public void ReadValueSafe(out string value, bool oneByteChars = false)
        {
            ReadValueSafe(out int length);
            var span = Take(length * (oneByteChars ? 1 : 2));
            var chars = new char[length];
            for (int i = 0; i < length; i++)
            {
                chars[i] = oneByteChars ? (char)span[i] : (char)BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(i * 2));
            }
            value = new string(chars);
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || _position + count > _buffer.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            var span = new ReadOnlySpan<byte>(_buffer, _position, count);
            _position += count;
            return span;
        }
    }
}
