/*
 * Serves a CAPTCHA image. Page_Load picks 5 or 6 random letters and digits and stores them in the
 * session under "CaptchaText". It then chooses the font and has GenerateImage draw the text,
 * warped, over a hatched background with noise lines and specks. The bitmap is written to the
 * response as JPEG and then disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

public partial class Captcha : System.Web.UI.Page
{
    private Random random = new Random();

    /// <summary>
    /// Текст.
    /// </summary>
    private string text;

    /// <summary>
    /// Ширина.
    /// </summary>
    private const int width = 225;

    /// <summary>
    /// Высота.
    /// </summary>
    private const int height = 50;

    /// <summary>
    /// Семейство.
    /// </summary>
    private string familyName;

    /// <summary>
    /// Изображение.
    /// </summary>
    private Bitmap image;

    /// <summary>
    /// If any exception is thrown while creating the probe font, the generic serif family name is
    /// stored instead.
    /// </summary>
    private void SetFamilyName(string familyName)
    {
        try
        {
            Font font = new Font(this.familyName, 12);
            this.familyName = familyName;
            font.Dispose();
        }
        catch
        {
            this.familyName = FontFamily.GenericSerif.Name;
        }
    }

    /// <summary>
    /// Генерация изображения.
    /// </summary>
    private void GenerateImage()
    {
        Bitmap bitmap = new Bitmap(Captcha.width, Captcha.height, PixelFormat.Format32bppArgb);
        Graphics graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle rectangle = new Rectangle(0, 0, Captcha.width, Captcha.height);
        // Заполним фон
        HatchBrush hatchBrush = new HatchBrush(HatchStyle.WideDownwardDiagonal,
          Color.LightGray, Color.White);
        graphics.FillRectangle(hatchBrush, rectangle);
        SizeF sizeF;
        // Starts at 51 so that the first pass tries 50 points; each pass shrinks the size by one
        // until the measured text fits inside the 225×50 rectangle.
        float size = rectangle.Height + 1;
        Font font;
        // Адаптируем размер шрифта
        do
        {
            size--;
            font = new Font(this.familyName, size, FontStyle.Bold);
            // Измерение строки с выбранным шрифтом
            sizeF = graphics.MeasureString(this.text, font);
        } while (sizeF.Width > rectangle.Width || sizeF.Height > rectangle.Height);

        StringFormat format = new StringFormat();
        format.Alignment = StringAlignment.Center;
        format.LineAlignment = StringAlignment.Center;
        GraphicsPath graphicsPath = new GraphicsPath();
        // Добавляем текущую строку в путь
        graphicsPath.AddString(this.text, font.FontFamily, (int)font.Style, 
            font.Size, rectangle, format);
        // Each warp corner is pulled inward by a random offset of up to a fifth of the rectangle:
        // Next(225)/5 gives 0 to 44.8 pixels horizontally and Next(50)/5 gives 0 to 9.8
        // vertically.
        float num2 = 5;
        // Случайное отклонение в диапазоне
        PointF[] destPoints = new PointF[]
        {
        new PointF(this.random.Next(rectangle.Width) / num2, this.random.Next(rectangle.Height) / num2),
        new PointF(rectangle.Width - this.random.Next(rectangle.Width) / num2, this.random.Next(rectangle.Height) / num2),
        new PointF(this.random.Next(rectangle.Width) / num2, rectangle.Height - this.random.Next(rectangle.Height) / num2),
        new PointF(rectangle.Width - this.random.Next(rectangle.Width) / num2, rectangle.Height - this.random.Next(rectangle.Height) / num2)  
        };
        Matrix matrix = new Matrix();
        matrix.Translate(0f, 0f);
        // The path is warped before FillPath below, so the text that gets painted is the distorted
        // shape, not the straight string.
        graphicsPath.Warp(destPoints, rectangle, matrix, WarpMode.Perspective, 0f);
        // Случайные линии
        Pen pen = new Pen(Color.LightGray, 2f);
        // The first line runs from x 10–29 to x 90–109 and the second from x 90–109 to x 170–189,
        // with every end at a random y of 5–44.
        graphics.DrawLine(pen, random.Next(20) + 10, random.Next(40) + 5, random.Next(20) + 90, random.Next(40) + 5);
        graphics.DrawLine(pen, random.Next(20) + 90, random.Next(40) + 5, random.Next(20) + 170, random.Next(40) + 5);
        pen.Dispose();
        // Заполнение пути
        hatchBrush = new HatchBrush(HatchStyle.SmallConfetti, Color.Gray, Color.DarkGray);
        graphics.FillPath(hatchBrush, graphicsPath);
        // Случайные овалы
        int maxValue = Math.Max(rectangle.Width, rectangle.Height);
        // Draws (int)(225*50/40) = 281 specks with the text brush. maxValue / Captcha.height is
        // 225/50 = 4, so each speck is 0 to 3 pixels wide and high. The locals width and height
        // shadow the constants, which is why the constants are named through the class.
        for (int i = 0; i < (int)(rectangle.Width * rectangle.Height / 40f); i++)
        {
            int x = this.random.Next(rectangle.Width);
            int y = this.random.Next(rectangle.Height);
            int width = this.random.Next(maxValue / Captcha.height);
            int height = this.random.Next(maxValue / Captcha.height);
            graphics.FillEllipse(hatchBrush, x, y, width, height);
        }
        font.Dispose();
        hatchBrush.Dispose();
        graphics.Dispose();
        // The bitmap is kept in the field for Page_Load, which saves it and then disposes it.
        this.image = bitmap;
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        this.text = "";
        // Next(2) + 5 gives a text length of 5 or 6.
        int num = this.random.Next(2) + 5;
        for (int i = 0; i < num; i++)
        {
            // Next(61) gives 0–60. Values 0–8 become code points 49–57 (digits 1–9), 9–34 become
            // 65–90 (A–Z) and 35–60 become 97–122 (a–z); for example 10 maps to 66, which is "B".
            int num2 = this.random.Next(61);
            if (num2 < 9)
            {
                num2 += 49;
            }
            else if (num2 < 35)
            {
                num2 += 56;
            }
            else if (num2 < 61)
            {
                num2 += 62;
            }
            else
            {
                num2 = 0;
            }
            if (num2 != 0)
            {
                this.text += char.ConvertFromUtf32(num2);
            }
        }
        // This must run before GenerateImage, which builds all its fonts from this.familyName.
        SetFamilyName("Century Schoolbook");
        Page.Session.Add("CaptchaText", this.text);
        this.GenerateImage();
        // Clears any buffered output so that the response body holds only the JPEG bytes.
        Response.Clear();
        Response.ContentType = "image/jpeg";
        this.image.Save(Response.OutputStream, ImageFormat.Jpeg);
        this.image.Dispose();
    }
}
