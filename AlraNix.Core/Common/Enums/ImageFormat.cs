/*
 * Five image formats numbered 0 to 4; Jpeg is the default zero value.
 */
namespace AlraNix.Common.Enums
{
	public enum ImageFormat
	{
		Jpeg = 0x0,
		Gif = 0x1,
		Bmp = 0x2,
		Tiff = 0x3,
		Png = 0x4
	}
}
