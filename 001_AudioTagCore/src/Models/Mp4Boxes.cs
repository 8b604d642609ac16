using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace AudioTagCore.Models
{
    /// <summary>Where one MP4 box lies in a stream.</summary>
    public readonly record struct Mp4Box(long TypePosition, long ContentStart, long ContentEnd);

    /// <summary>Walks MP4 boxes straight on the stream, without loading the file.</summary>
    public static class Mp4Boxes
    {
        public static uint ReadUInt32(ReadOnlySpan<byte> bytes) => BinaryPrimitives.ReadUInt32BigEndian(bytes);

        public static void WriteUInt32(Stream stream, uint value)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            stream.Write(bytes);
        }

        /// <summary>
        /// The first box of <paramref name="type"/> among the boxes from <paramref name="start"/>
        /// to <paramref name="end"/>; null when there is none or a size does not fit.
        /// </summary>
        public static Mp4Box? Find(Stream stream, string type, long start, long end)
        {
            var header = new byte[16];
            long position = start;
            while (position + 8 <= end)
            {
                stream.Position = position;
                if (stream.Read(header, 0, 8) < 8) return null;
                long size = ReadUInt32(header);
                long contentStart = position + 8;
                // Size 1 puts a 64-bit size after the type; size 0 runs to the end.
                if (size == 1)
                {
                    if (stream.Read(header, 8, 8) < 8) return null;
                    size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8));
                    contentStart += 8;
                }
                else if (size == 0)
                {
                    size = end - position;
                }

                long boxEnd = position + size;
                if (size < contentStart - position || boxEnd > end) return null;
                if (Encoding.ASCII.GetString(header, 4, 4) == type)
                    return new Mp4Box(position + 4, contentStart, boxEnd);
                position = boxEnd;
            }
            return null;
        }
    }
}
