/*
 * Renders a captcha image and checks the answer a user types back, with the HTTP session as the
 * only shared state between the two steps. ExecuteResultAsync picks random text from the
 * configured character set, stores it in the session under "CaptchaValidationText_", and writes a
 * PNG of that text from the ImageSharp captcha module. ValidateCaptchaText, called on a later
 * request, reads and removes that value, so a generated text can be checked only once. The private
 * GDI+ helpers draw warped glyphs in equal horizontal slots, plus dots and a curve, all from the
 * shared per-instance Random.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SixLaborsCaptcha.Core;

namespace AlraNix.Mvc.MvcControllers
{
    public class CaptchaResult : ActionResult
    {
        /// <summary>
        /// Each character slot is split by this value to size the random corner boxes used by
        /// WarpPath.
        /// </summary>
        private const double WarpPathDivisor = 6;
        private const double WarpPathRangeModifier = 1;
        /// <summary>
        /// One noise dot per this many pixels of image area.
        /// </summary>
        private const int NoiseDensity = 18;
        /// <summary>
        /// The largest side is divided by this to get the dot size limit.
        /// </summary>
        private const int NoiseDivisor = 60;
        private const int LinesCount = 1;
        private const int LinesLength = 5;

        private static readonly string[] AvailableFonts = new[]
        {
            "arial",
            "arial black",
            "comic sans ms",
            "courier new",
            "estrangelo edessa",
            "franklin gothic medium",
            "georgia",
            "lucida console",
            "lucida sans unicode",
            "mangal",
            "microsoft sans serif",
            "palatino linotype",
            "sylfaen",
            "tahoma",
            "times new roman",
            "trebuchet ms",
            "verdana"
        };


        private readonly int _width;
        private readonly int _height;
        private readonly int _textLength;
        private readonly Charsets _charset;
        private readonly Random _random;
        /// <summary>
        /// Reading and removing before comparing means a second call always fails. It returns false
        /// when nothing is stored or the stored value is empty. The comparison ignores case, so
        /// "abc123" matches a stored "ABC123".
        /// </summary>
        public static bool ValidateCaptchaText(string captchaText)
        {
            var storedCaptchaText = AppServicesHelper.HttpContext_Current.Session.GetString("CaptchaValidationText_");
            AppServicesHelper.HttpContext_Current.Session.Remove("CaptchaValidationText_");
            return !String.IsNullOrEmpty(storedCaptchaText) &&
                   storedCaptchaText.Equals(captchaText, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Flags can be combined: Alphabetic | Numeric gives 36 candidate characters.
        /// </summary>
        [Flags]
        public enum Charsets
        {
            None = 0,
            Alphabetic = 1,
            Numeric = 2
        }

        /// <summary>
        /// Initializes a Captcha.
        /// </summary>
        /// <param name="width">Captcha width.</param>
        /// <param name="height">Captcha height.</param>
        /// <param name="textLength">Length of text in the captcha.</param>
        /// <param name="charset">Charset contained in captcha. Defines what characters will be used in captcha.</param>
        public CaptchaResult(int width = 240, int height = 60, int textLength = 6, Charsets charset = Charsets.Alphabetic)
        {
            _width = width;
            _height = height;
            _textLength = textLength;
            _charset = charset;
            // A new Random is seeded for every instance, so each rendered result draws its own
            // sequence.
            _random = new Random();
        }

        /// <summary>
        ///  Enables processing of the result of an action method by a custom type that inherits from the <see
        ///  cref="T:System.Web.Mvc.ActionResult" /> class.
        /// </summary>
        /// <param name="context">The context within which the result is executed.</param>
        public override async Task ExecuteResultAsync(ActionContext context)
        {
            // Prepare text for captcha
            var text = GenerateText();
            // The text must be in the session before the response is sent, because
            // ValidateCaptchaText reads it back under the same key.
            context.HttpContext.Session.SetString("CaptchaValidationText_", text);

            // Rendering image: GDI+ is Windows-only, so the image comes from the ImageSharp captcha module.
            var image = new SixLaborsCaptchaModule(new SixLaborsCaptchaOptions { Width = _width, Height = _height }).Generate(text);
            context.HttpContext.Response.ContentType = "image/png";
            await context.HttpContext.Response.Body.WriteAsync(image);
        }

        /// <summary>
        /// Generates captcha text.
        /// </summary>
        /// <returns></returns>
        private string GenerateText()
        {
            var chars = new List<char>();
            // Codes 65–90 are the uppercase letters A–Z, and 48–57 below are the digits 0–9. At
            // least one flag must be set for the list to have any characters to pick from.
            if ((_charset & Charsets.Alphabetic) != 0)
                chars.AddRange(Enumerable.Range(65, 26).Select(x => (char)x));

            if ((_charset & Charsets.Numeric) != 0)
                chars.AddRange(Enumerable.Range(48, 10).Select(x => (char)x));

            var sb = new System.Text.StringBuilder();
            // Characters are picked independently, so repeats are possible.
            for (var i = 0; i < _textLength; i++)
                sb.Append(chars[_random.Next(chars.Count)]);

            return sb.ToString();
        }

        /// <summary>
        /// Adds captcha text to the captcha image.
        /// </summary>
        /// <param name="graphics"></param>
        /// <param name="text"></param>
        private void AddText(Graphics graphics, string text)
        {
            // The width is divided into length+1 slots. At 240 px and 6 characters each slot is
            // 34.28 px, so character 2 starts at x=68 with width 34.
            var stringSpace = (double)_width / (text.Length + 1);

            for (var charIndex = 0; charIndex < text.Length; charIndex++)
            {
                var rect = new Rectangle((int)Math.Floor(charIndex * stringSpace), 0, (int)Math.Floor(stringSpace), _height);
                using (var font = CreateRandomFont())
                using (var path = CreateCharPath(text[charIndex], font, rect))
                {
                    // Each glyph is warped inside its own slot before it is filled, so every
                    // character gets a different distortion.
                    WarpPath(path, rect);
                    graphics.FillPath(Brushes.Black, path);
                }
            }
        }

        /// <summary>
        /// Adds noise to the captcha image.
        /// </summary>
        /// <param name="graphics"></param>
        private void AddNoise(Graphics graphics)
        {
            // At 240×60 this gives 800. Because the loop runs while i <= pointsCount, 801 dots are
            // drawn.
            var pointsCount = _width * _height / NoiseDensity;
            // Integer division: 240/60 = 4, so dot sizes range from 0 to 3. A largest side under
            // 60 gives 0, and every dot then has zero size.
            var maxPointSize = Math.Max(_width, _height) / NoiseDivisor;
            for (var i = 0; i <= pointsCount; i++)
            {
                graphics.FillEllipse(Brushes.Black,
                    _random.Next(_width),
                    _random.Next(_height),
                    _random.Next(maxPointSize),
                    _random.Next(maxPointSize));
            }

            for (var i = 0; i < LinesCount; i++)
            {
                // One smooth curve is drawn through LinesLength random points spread over the
                // whole image.
                var linePoints = new PointF[LinesLength];
                for (var j = 0; j < LinesLength; j++)
                    linePoints[j] = RandomPoint(0, _width, 0, _height);
                graphics.DrawCurve(Pens.Black, linePoints);
            }
        }

        private Font CreateRandomFont()
        {
            // The size is 85% of the image height, e.g. (int)(60*0.85) = 51, with a random family
            // from AvailableFonts.
            return new Font(AvailableFonts[_random.Next(AvailableFonts.Length)], (int)(_height * 0.85), FontStyle.Bold | FontStyle.Italic);
        }

        private GraphicsPath CreateCharPath(char c, Font font, Rectangle rect)
        {
            var path = new GraphicsPath();
            // The glyph outline is placed at the top-left of the slot rectangle, and WarpPath then
            // maps it using that rectangle as its source.
            path.AddString(
                c.ToString(),
                font.FontFamily,
                (int)font.Style,
                font.Size,
                rect,
                new StringFormat
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Near
                });

            return path;
        }

        private void WarpPath(GraphicsPath path, Rectangle rect)
        {
            // Setup the warp Points for shifting in a direction randomly.
            var warpSlotWidth = (int)(rect.Width / WarpPathDivisor);
            // With a 34×60 slot, these are 5 and 10 px.
            var warpSlotHeight = (int)(rect.Height / WarpPathDivisor);

            // The target area grows by one slot on each side and is clamped to the image. For a
            // first slot at x=0 this gives top 0, left 0, right 39 and bottom 60.
            var warpTop = Math.Max(0, rect.Top - (int)(warpSlotHeight * WarpPathRangeModifier));
            var warpLeft = Math.Max(0, rect.Left - (int)(warpSlotWidth * WarpPathRangeModifier));
            var warpRight = Math.Min(_width, rect.Left + rect.Width + (int)(warpSlotWidth * WarpPathRangeModifier));
            var warpBottom = Math.Min(_height, rect.Top + rect.Height + (int)(warpSlotHeight * WarpPathRangeModifier));

            using (var warpTransform = new System.Drawing.Drawing2D.Matrix())
            {
                warpTransform.Translate(0f, 0f);
                // Each corner of the rectangle maps to a random point inside a slot-sized box at
                // the matching corner of the enlarged area. The perspective warp then skews the
                // glyph by up to about one slot in each direction.
                path.Warp(
                    new[]
                    {
                        // top left
						RandomPoint(warpLeft, warpLeft + warpSlotWidth, warpTop, warpTop + warpSlotHeight),
                        // top right
						RandomPoint(warpRight - warpSlotWidth, warpRight, warpTop, warpTop + warpSlotHeight),
                        // bottom left
						RandomPoint(warpLeft, warpLeft + warpSlotWidth, warpBottom - warpSlotHeight, warpBottom),
                        // bottom right
						RandomPoint(warpRight - warpSlotWidth, warpRight, warpBottom - warpSlotHeight, warpBottom)
                    },
                    rect,
                    warpTransform,
                    WarpMode.Perspective,
                    0f);
            }
        }

        private PointF RandomPoint(int xMin, int xMax, int yMin, int yMax)
        {
            // Random.Next excludes the upper bound and returns the lower bound when both are
            // equal, so coordinates are whole numbers in [min, max).
            return new PointF(_random.Next(xMin, xMax), _random.Next(yMin, yMax));
        }
    }
}
