/*
 * Maps cover art to a MIME type two ways: by file extension, falling back to a generic binary
 * type, and by the image's leading signature bytes, giving null when none match.
 */
using System;

namespace AudioTagCore.Models
{
    /// <summary>The MIME types of cover art images.</summary>
    public static class ImageFormats
    {
        /// <summary>
        /// Matching is exact and case-sensitive and needs the leading dot, so ".JPG" or "png" gives
        /// application/octet-stream.
        /// </summary>
        public static string MimeTypeForExtension(string extension) => extension switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            _ => "application/octet-stream",
        };

        /// <summary>The MIME type that an image's first bytes show; null when they show none.</summary>
        public static string? DetectFromMagic(byte[] bytes)
        {
            ReadOnlySpan<byte> data = bytes;
            if (data.StartsWith(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' })) return "image/png";
            if (data.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return "image/jpeg";
            if (data.StartsWith("GIF8"u8)) return "image/gif";
            if (data.StartsWith("BM"u8)) return "image/bmp";
            // WebP is a RIFF container whose form type sits at bytes 8 to 11, after the 4-byte
            // size, so 12 bytes are needed.
            if (data.Length >= 12 && data.StartsWith("RIFF"u8) && data.Slice(8, 4).SequenceEqual("WEBP"u8)) return "image/webp";
            return null;
        }
    }
}
