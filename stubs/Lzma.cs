// Stand-in for the unserved package LZMA: Compressor/Extractor in the .lzma layout (5 property bytes, 8-byte size, data) on SharpCompress LZMA streams.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace LZMA
{
    public static class Compressor
    {
        public static byte[] CompressBytes(byte[] data)
        {
            var body = new MemoryStream();
            byte[] props;
            using (var lz = new LzmaStream(LzmaEncoderProperties.Default, false, body))
            {
                lz.Write(data, 0, data.Length);
                props = lz.Properties;
            }
            var result = new MemoryStream();
            result.Write(props, 0, props.Length);
            result.Write(BitConverter.GetBytes((long)data.Length), 0, 8);
            var bytes = body.ToArray();
            result.Write(bytes, 0, bytes.Length);
            return result.ToArray();
        }
    }

    public static class Extractor
    {
        public static byte[] ExtractBytes(byte[] data)
        {
            if (data == null || data.Length < 13) throw new InvalidDataException("Not LZMA data");
            var props = new byte[5];
            Array.Copy(data, props, 5);
            var size = BitConverter.ToInt64(data, 5);
            if (size == 0) return Array.Empty<byte>();
            var input = new MemoryStream(data, 13, data.Length - 13);
            using var lz = new LzmaStream(props, input, input.Length, size);
            var output = new MemoryStream();
            lz.CopyTo(output);
            if (size >= 0 && output.Length != size) throw new InvalidDataException("LZMA data is truncated");
            return output.ToArray();
        }
    }
}
