// Stand-in for the unserved package SixLaborsCaptcha.Core: a captcha PNG drawn with SixLabors.ImageSharp (own 5x7 block font, since ImageSharp.Drawing is not to be used).
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace SixLaborsCaptcha.Core
{
    public class SixLaborsCaptchaOptions
    {
        public int Width { get; set; } = 180;
        public int Height { get; set; } = 50;
        public int DrawLines { get; set; } = 5;
        // Kept for the callers; the stand-in draws its own block font.
        public string[] FontFamilies { get; set; } = { "Arial" };
    }

    public interface ISixLaborsCaptchaModule
    {
        byte[] Generate(string stringKey);
    }

    public class SixLaborsCaptchaModule : ISixLaborsCaptchaModule
    {
        private const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Glyphs =
            "0E11131519110E" + "040C040404040E" + "0E11010204081F" + "1F02040201110E" + "02060A121F0202" + "1F101E0101110E" + "0608101E11110E" + "1F010204080808" + "0E11110E11110E" + "0E11110F01020C" +
            "0E1111111F1111" + "1E11111E11111E" + "0E11101010110E" + "1C12111111121C" + "1F10101E10101F" + "1F10101E101010" + "0E11101711110F" + "1111111F111111" + "0E04040404040E" + "0702020202120C" +
            "11121418141211" + "1010101010101F" + "111B1515111111" + "11111915131111" + "0E11111111110E" + "1E11111E101010" + "0E11111115120D" + "1E11111E141211" + "0F10100E01011E" + "1F040404040404" +
            "1111111111110E" + "11111111110A04" + "1111111515150A" + "11110A040A1111" + "1111110A040404" + "1F01020408101F";
        private readonly SixLaborsCaptchaOptions _options;
        private readonly Random _random = new Random();

        public SixLaborsCaptchaModule(SixLaborsCaptchaOptions options) { _options = options ?? new SixLaborsCaptchaOptions(); }

        public byte[] Generate(string stringKey)
        {
            int w = _options.Width, h = _options.Height, n = Math.Max(1, stringKey.Length);
            using var img = new Image<Rgba32>(w, h, new Rgba32((byte)_random.Next(225, 256), (byte)_random.Next(225, 256), (byte)_random.Next(225, 256)));
            var s = Math.Max(1f, Math.Min(h * 0.6f / 7, w / (n * 6.5f)));
            for (int i = 0; i < stringKey.Length; i++)
            {
                var g = Chars.IndexOf(char.ToUpperInvariant(stringKey[i]));
                if (g < 0) continue;
                var color = RandomColor(0, 140);
                double a = (_random.NextDouble() - 0.5) * 0.6, cos = Math.Cos(a), sin = Math.Sin(a);
                float cx = w / (float)n * (i + 0.5f), cy = h / 2f + (float)(_random.NextDouble() - 0.5) * (h - 7 * s) * 0.5f;
                for (int row = 0; row < 7; row++)
                {
                    var bits = Convert.ToInt32(Glyphs.Substring(g * 14 + row * 2, 2), 16);
                    for (int col = 0; col < 5; col++)
                    {
                        if ((bits & (0x10 >> col)) == 0) continue;
                        for (float u = 0; u < s; u += 0.5f)
                            for (float v = 0; v < s; v += 0.5f)
                            {
                                double x = col * s + u - 2.5 * s, y = row * s + v - 3.5 * s;
                                Plot(img, (int)(cx + x * cos - y * sin), (int)(cy + x * sin + y * cos), color);
                            }
                    }
                }
            }
            for (int l = 0; l < _options.DrawLines; l++)
            {
                var color = RandomColor(60, 200);
                int x0 = _random.Next(w), y0 = _random.Next(h), x1 = _random.Next(w), y1 = _random.Next(h);
                int steps = Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0)) + 1;
                for (int t = 0; t <= steps; t++)
                {
                    int x = x0 + (x1 - x0) * t / steps, y = y0 + (y1 - y0) * t / steps;
                    Plot(img, x, y, color); Plot(img, x, y + 1, color);
                }
            }
            for (int d = 0; d < w * h / 20; d++) Plot(img, _random.Next(w), _random.Next(h), RandomColor(0, 256));
            using var ms = new MemoryStream();
            img.SaveAsPng(ms);
            return ms.ToArray();
        }

        private Rgba32 RandomColor(int min, int max) => new Rgba32((byte)_random.Next(min, max), (byte)_random.Next(min, max), (byte)_random.Next(min, max));

        private static void Plot(Image<Rgba32> img, int x, int y, Rgba32 c)
        {
            if (x >= 0 && y >= 0 && x < img.Width && y < img.Height) img[x, y] = c;
        }
    }
}
