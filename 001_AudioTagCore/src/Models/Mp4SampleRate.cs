using System.IO;
using System.Text;

namespace AudioTagCore.Models
{
    /// <summary>
    /// Reads an M4A's sample rate from its own atoms. The sample entry holds the rate as
    /// 16.16 fixed point, which cannot hold a rate above 65535 Hz; an ALAC configuration
    /// inside the entry holds the full rate.
    /// </summary>
    public static class Mp4SampleRate
    {
        // Reserved, data reference index, version, revision, vendor, channels, sample size,
        // compression id, packet size, then the 16.16 rate.
        private const int SampleEntryLength = 28;
        private const int SampleEntryRateOffset = 24;
        // The ALAC configuration follows a version and flags word; its rate is the last of its 24 bytes.
        private const int AlacConfigRateOffset = 4 + 20;

        /// <summary>The first audio track's sample rate in Hz; 0 when none is found or the file can't be read.</summary>
        public static int Read(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (Mp4Boxes.Find(fs, "moov", 0, fs.Length) is not Mp4Box moov) return 0;

                for (var trak = Mp4Boxes.Find(fs, "trak", moov.ContentStart, moov.ContentEnd);
                    trak is Mp4Box t;
                    trak = Mp4Boxes.Find(fs, "trak", t.ContentEnd, moov.ContentEnd))
                {
                    // The handler type follows the version, flags and a pre-defined word.
                    if (FindPath(fs, t, "mdia", "hdlr") is not Mp4Box hdlr
                        || Encoding.ASCII.GetString(ReadBytes(fs, hdlr.ContentStart + 8, 4)) != "soun") continue;
                    var stsd = FindPath(fs, t, "mdia", "minf", "stbl", "stsd");
                    // The first sample entry follows the version, flags and entry count.
                    if (stsd is not Mp4Box s || s.ContentEnd - s.ContentStart < 8 + 8 + SampleEntryLength) continue;
                    long entry = s.ContentStart + 8;
                    long entryEnd = entry + Mp4Boxes.ReadUInt32(ReadBytes(fs, entry, 4));
                    long entryContent = entry + 8;
                    var alac = Mp4Boxes.Find(fs, "alac", entryContent + SampleEntryLength, entryEnd);
                    if (alac is Mp4Box a && a.ContentEnd - a.ContentStart >= AlacConfigRateOffset + 4)
                        return (int)Mp4Boxes.ReadUInt32(ReadBytes(fs, a.ContentStart + AlacConfigRateOffset, 4));

                    int rate = (int)(Mp4Boxes.ReadUInt32(ReadBytes(fs, entryContent + SampleEntryRateOffset, 4)) >> 16);
                    if (rate > 0) return rate;
                }
            }
            catch
            {
            }
            return 0;
        }

        private static Mp4Box? FindPath(Stream stream, Mp4Box parent, params string[] types)
        {
            Mp4Box? box = parent;
            foreach (var type in types)
            {
                if (box is not Mp4Box b) return null;
                box = Mp4Boxes.Find(stream, type, b.ContentStart, b.ContentEnd);
            }
            return box;
        }

        private static byte[] ReadBytes(Stream stream, long position, int count)
        {
            var bytes = new byte[count];
            stream.Position = position;
            stream.ReadExactly(bytes);
            return bytes;
        }
    }
}
