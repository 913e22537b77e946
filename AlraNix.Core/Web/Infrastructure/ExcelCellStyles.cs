/*
 * Builds a fixed set of bordered cell styles for an NPOI .xls workbook and exposes them as
 * properties, so report code can pick a style by the kind of value a cell holds. The constructor
 * first makes three fonts (bold, regular and underlined), then creates each style on the same
 * workbook, sharing those fonts among the styles, and finally assigns every local to its property.
 * Most styles have thin borders on all four sides with border colour index 8 and differ by font,
 * alignment and number format; DefaultText alone has only a data format. Since the styles are
 * created inside the given workbook, they belong to it and are meant for its cells.
 */
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace AlraNix.Web.Infrastructure
{
    public class ExcelCellStyles
    {
        public ICellStyle Header { get; set; }
        public ICellStyle BoldAlegnmentLeft { get; set; }
        public ICellStyle Default { get; set; }
        public ICellStyle DateTime { get; set; }
        public ICellStyle TimeOnly { get; set; }
        public ICellStyle Numeric { get; set; }
        public ICellStyle TotalNumeric { get; set; }
        public ICellStyle Int { get; set; }
        public ICellStyle TotalInt { get; set; }
        public ICellStyle Boolean { get; set; }
        public ICellStyle Link { get; set; }

        public ICellStyle Wrap { get; set; }

        public ICellStyle LinkInt { get; set; }

        public ICellStyle Money { get; set; }
        public ICellStyle TotalMoney { get; set; }

        public ICellStyle DefaultText { get; set; }

        /// <summary>
        /// Each call adds sixteen cell styles and three fonts to the workbook, and the .xls format
        /// caps how many styles one workbook can hold. One instance per workbook, reused for all
        /// its sheets and rows, avoids reaching that cap.
        /// </summary>
        public ExcelCellStyles(ref HSSFWorkbook workbook)
        {
            // Shared by Header, BoldAlegnmentLeft and the three Total styles; a style keeps a
            // reference to its font, so changing the font through any one of them changes all of
            // them.
            IFont boldfont = workbook.CreateFont();
            boldfont.Color = 8;
            boldfont.Boldweight = 10000;
            boldfont.FontHeightInPoints = 10;

            // Same colour and size as the bold font but without the weight; used by Default,
            // DateTime, TimeOnly, Numeric, Int, Boolean, Wrap and Money.
            IFont regularfont = workbook.CreateFont();
            regularfont.Color = 8;
            regularfont.FontHeightInPoints = 10;

            var headercellstyle = workbook.CreateCellStyle();
            headercellstyle.BorderBottom = BorderStyle.Thin;
            headercellstyle.BorderLeft = BorderStyle.Thin;
            headercellstyle.BorderRight = BorderStyle.Thin;
            headercellstyle.BorderTop = BorderStyle.Thin;
            headercellstyle.BottomBorderColor = 8;
            headercellstyle.LeftBorderColor = 8;
            headercellstyle.RightBorderColor = 8;
            headercellstyle.TopBorderColor = 8;
            headercellstyle.SetFont(boldfont);
            // Header and BoldAlegnmentLeft differ only in this alignment: centred here, left
            // there.
            headercellstyle.Alignment = HorizontalAlignment.Center;

            var boldalegnmentLeftcellstyle = workbook.CreateCellStyle();
            boldalegnmentLeftcellstyle.BorderBottom = BorderStyle.Thin;
            boldalegnmentLeftcellstyle.BorderLeft = BorderStyle.Thin;
            boldalegnmentLeftcellstyle.BorderRight = BorderStyle.Thin;
            boldalegnmentLeftcellstyle.BorderTop = BorderStyle.Thin;
            boldalegnmentLeftcellstyle.BottomBorderColor = 8;
            boldalegnmentLeftcellstyle.LeftBorderColor = 8;
            boldalegnmentLeftcellstyle.RightBorderColor = 8;
            boldalegnmentLeftcellstyle.TopBorderColor = 8;
            boldalegnmentLeftcellstyle.SetFont(boldfont);
            boldalegnmentLeftcellstyle.Alignment = HorizontalAlignment.Left;

            // No alignment is set, so Excel's general alignment applies: text goes left and
            // numbers go right.
            var defaultcellstyle = workbook.CreateCellStyle();
            defaultcellstyle.BorderBottom = BorderStyle.Thin;
            defaultcellstyle.BorderLeft = BorderStyle.Thin;
            defaultcellstyle.BorderRight = BorderStyle.Thin;
            defaultcellstyle.BorderTop = BorderStyle.Thin;
            defaultcellstyle.BottomBorderColor = 8;
            defaultcellstyle.LeftBorderColor = 8;
            defaultcellstyle.RightBorderColor = 8;
            defaultcellstyle.TopBorderColor = 8;
            defaultcellstyle.SetFont(regularfont);

            // Unlike every other style here, this one sets only a data format: it has no borders
            // and no font of its own, so it renders with the workbook defaults.
            var defaultTextcellstyle = workbook.CreateCellStyle();
            defaultTextcellstyle.DataFormat = workbook.CreateDataFormat().GetFormat("text");

            var datetimecellstyle = workbook.CreateCellStyle();
            // GetBuiltinFormat looks up a predefined format index by its exact text. Custom
            // patterns such as [h]:mm below go through CreateDataFormat().GetFormat instead, which
            // registers the string in the workbook.
            datetimecellstyle.DataFormat = HSSFDataFormat.GetBuiltinFormat("m/d/yy h:mm");
            datetimecellstyle.BorderBottom = BorderStyle.Thin;
            datetimecellstyle.BorderLeft = BorderStyle.Thin;
            datetimecellstyle.BorderRight = BorderStyle.Thin;
            datetimecellstyle.BorderTop = BorderStyle.Thin;
            datetimecellstyle.BottomBorderColor = 8;
            datetimecellstyle.LeftBorderColor = 8;
            datetimecellstyle.RightBorderColor = 8;
            datetimecellstyle.TopBorderColor = 8;
            datetimecellstyle.SetFont(regularfont);

            var customFmt = workbook.CreateDataFormat();
            var timeonlycellstyle = workbook.CreateCellStyle();
            // The square brackets let hours run past 24 instead of wrapping: a value of 1.5 days
            // shows as 36:00, where h:mm would show 12:00.
            timeonlycellstyle.DataFormat = customFmt.GetFormat("[h]:mm");
            timeonlycellstyle.BorderBottom = BorderStyle.Thin;
            timeonlycellstyle.BorderLeft = BorderStyle.Thin;
            timeonlycellstyle.BorderRight = BorderStyle.Thin;
            timeonlycellstyle.BorderTop = BorderStyle.Thin;
            timeonlycellstyle.BottomBorderColor = 8;
            timeonlycellstyle.LeftBorderColor = 8;
            timeonlycellstyle.RightBorderColor = 8;
            timeonlycellstyle.TopBorderColor = 8;
            timeonlycellstyle.SetFont(regularfont);

            var numericcellstyle = workbook.CreateCellStyle();
            // Display rounds to two decimals, so 3.456 shows as 3.46 while the cell keeps full
            // precision.
            numericcellstyle.DataFormat = HSSFDataFormat.GetBuiltinFormat("0.00");
            numericcellstyle.BorderBottom = BorderStyle.Thin;
            numericcellstyle.BorderLeft = BorderStyle.Thin;
            numericcellstyle.BorderRight = BorderStyle.Thin;
            numericcellstyle.BorderTop = BorderStyle.Thin;
            numericcellstyle.BottomBorderColor = 8;
            numericcellstyle.LeftBorderColor = 8;
            numericcellstyle.RightBorderColor = 8;
            numericcellstyle.TopBorderColor = 8;
            numericcellstyle.SetFont(regularfont);

            // Same as Numeric except for the bold font, for total rows; TotalInt and TotalMoney
            // pair with Int and Money in the same way.
            var totalnumericcellstyle = workbook.CreateCellStyle();
            totalnumericcellstyle.DataFormat = HSSFDataFormat.GetBuiltinFormat("0.00");
            totalnumericcellstyle.BorderBottom = BorderStyle.Thin;
            totalnumericcellstyle.BorderLeft = BorderStyle.Thin;
            totalnumericcellstyle.BorderRight = BorderStyle.Thin;
            totalnumericcellstyle.BorderTop = BorderStyle.Thin;
            totalnumericcellstyle.BottomBorderColor = 8;
            totalnumericcellstyle.LeftBorderColor = 8;
            totalnumericcellstyle.RightBorderColor = 8;
            totalnumericcellstyle.TopBorderColor = 8;
            totalnumericcellstyle.SetFont(boldfont);

            var intcellstyle = workbook.CreateCellStyle();
            // Format "0" shows no decimals, so 2.6 displays as 3 while the cell still holds 2.6.
            intcellstyle.DataFormat = HSSFDataFormat.GetBuiltinFormat("0");

            intcellstyle.BorderBottom = BorderStyle.Thin;
            intcellstyle.BorderLeft = BorderStyle.Thin;
            intcellstyle.BorderRight = BorderStyle.Thin;
            intcellstyle.BorderTop = BorderStyle.Thin;
            intcellstyle.BottomBorderColor = 8;
            intcellstyle.LeftBorderColor = 8;
            intcellstyle.RightBorderColor = 8;
            intcellstyle.TopBorderColor = 8;
            // Numbers would already align right under general alignment; setting it explicitly
            // also right-aligns any text placed in an Int cell.
            intcellstyle.Alignment = HorizontalAlignment.Right;
            intcellstyle.SetFont(regularfont);

            var totalintcellstyle = workbook.CreateCellStyle();
            totalintcellstyle.DataFormat = HSSFDataFormat.GetBuiltinFormat("0");
            totalintcellstyle.BorderBottom = BorderStyle.Thin;
            totalintcellstyle.BorderLeft = BorderStyle.Thin;
            totalintcellstyle.BorderRight = BorderStyle.Thin;
            totalintcellstyle.BorderTop = BorderStyle.Thin;
            totalintcellstyle.BottomBorderColor = 8;
            totalintcellstyle.LeftBorderColor = 8;
            totalintcellstyle.RightBorderColor = 8;
            totalintcellstyle.TopBorderColor = 8;
            totalintcellstyle.Alignment = HorizontalAlignment.Right;
            totalintcellstyle.SetFont(boldfont);

            // This style has no number format, only right alignment, so the cell's value shows in
            // Excel's own form for its type.
            var booleancellstyle = workbook.CreateCellStyle();
            booleancellstyle.BorderBottom = BorderStyle.Thin;
            booleancellstyle.BorderLeft = BorderStyle.Thin;
            booleancellstyle.BorderRight = BorderStyle.Thin;
            booleancellstyle.BorderTop = BorderStyle.Thin;
            booleancellstyle.BottomBorderColor = 8;
            booleancellstyle.LeftBorderColor = 8;
            booleancellstyle.RightBorderColor = 8;
            booleancellstyle.TopBorderColor = 8;
            booleancellstyle.Alignment = HorizontalAlignment.Right;
            booleancellstyle.SetFont(regularfont);

            // Only the underline and the colour are set. This font styles link cells but does not
            // itself make a cell a hyperlink; the cell needs that set separately.
            var linkfont = workbook.CreateFont();
            linkfont.Underline = FontUnderlineType.Single;
            linkfont.Color = 12;

            var linkcellstyle = workbook.CreateCellStyle();
            linkcellstyle.BorderBottom = BorderStyle.Thin;
            linkcellstyle.BorderLeft = BorderStyle.Thin;
            linkcellstyle.BorderRight = BorderStyle.Thin;
            linkcellstyle.BorderTop = BorderStyle.Thin;
            linkcellstyle.BottomBorderColor = 8;
            linkcellstyle.LeftBorderColor = 8;
            linkcellstyle.RightBorderColor = 8;
            linkcellstyle.TopBorderColor = 8;
            linkcellstyle.Alignment = HorizontalAlignment.Left;
            linkcellstyle.SetFont(linkfont);

            var wrapcellstyle = workbook.CreateCellStyle();
            wrapcellstyle.BorderBottom = BorderStyle.Thin;
            wrapcellstyle.BorderLeft = BorderStyle.Thin;
            wrapcellstyle.BorderRight = BorderStyle.Thin;
            wrapcellstyle.BorderTop = BorderStyle.Thin;
            wrapcellstyle.BottomBorderColor = 8;
            wrapcellstyle.LeftBorderColor = 8;
            wrapcellstyle.RightBorderColor = 8;
            wrapcellstyle.TopBorderColor = 8;
            wrapcellstyle.Alignment = HorizontalAlignment.Left;
            // WrapText breaks long text onto several lines within the column width instead of
            // letting it spill into neighbouring cells.
            wrapcellstyle.WrapText = true;
            wrapcellstyle.SetFont(regularfont);

            // Combines the link font with Int's integer format and right alignment, for numeric
            // cells that carry a link.
            var linkintcellstyle = workbook.CreateCellStyle();
            linkintcellstyle.DataFormat = HSSFDataFormat.GetBuiltinFormat("0");
            linkintcellstyle.BorderBottom = BorderStyle.Thin;
            linkintcellstyle.BorderLeft = BorderStyle.Thin;
            linkintcellstyle.BorderRight = BorderStyle.Thin;
            linkintcellstyle.BorderTop = BorderStyle.Thin;
            linkintcellstyle.BottomBorderColor = 8;
            linkintcellstyle.LeftBorderColor = 8;
            linkintcellstyle.RightBorderColor = 8;
            linkintcellstyle.TopBorderColor = 8;
            linkintcellstyle.Alignment = HorizontalAlignment.Right;
            linkintcellstyle.SetFont(linkfont);

            var moneycellstyle = workbook.CreateCellStyle();
            // The same custom string is registered again for TotalMoney. GetFormat returns the
            // index already stored for an identical string, so both styles share one format entry
            // rather than adding a duplicate.
            moneycellstyle.DataFormat = workbook.CreateDataFormat().GetFormat("### ### ### ##0р.");
            moneycellstyle.BorderBottom = BorderStyle.Thin;
            moneycellstyle.BorderLeft = BorderStyle.Thin;
            moneycellstyle.BorderRight = BorderStyle.Thin;
            moneycellstyle.BorderTop = BorderStyle.Thin;
            moneycellstyle.BottomBorderColor = 8;
            moneycellstyle.LeftBorderColor = 8;
            moneycellstyle.RightBorderColor = 8;
            moneycellstyle.TopBorderColor = 8;
            moneycellstyle.SetFont(regularfont);

            var totalmoneycellstyle = workbook.CreateCellStyle();
            totalmoneycellstyle.DataFormat = workbook.CreateDataFormat().GetFormat("### ### ### ##0р.");
            totalmoneycellstyle.BorderBottom = BorderStyle.Thin;
            totalmoneycellstyle.BorderLeft = BorderStyle.Thin;
            totalmoneycellstyle.BorderRight = BorderStyle.Thin;
            totalmoneycellstyle.BorderTop = BorderStyle.Thin;
            totalmoneycellstyle.BottomBorderColor = 8;
            totalmoneycellstyle.LeftBorderColor = 8;
            totalmoneycellstyle.RightBorderColor = 8;
            totalmoneycellstyle.TopBorderColor = 8;
            totalmoneycellstyle.SetFont(boldfont);


            // Properties are assigned only after every style exists. If a create call throws, no
            // property is set, though the styles made so far stay in the workbook.
            Header = headercellstyle;
            BoldAlegnmentLeft = boldalegnmentLeftcellstyle;
            Default = defaultcellstyle;
            DateTime = datetimecellstyle;
            TimeOnly = timeonlycellstyle;
            Numeric = numericcellstyle;
            TotalNumeric = totalnumericcellstyle;
            Int = intcellstyle;
            TotalInt = totalintcellstyle;
            Boolean = booleancellstyle;
            Link = linkcellstyle;
            Wrap = wrapcellstyle;
            LinkInt = linkintcellstyle;
            Money = moneycellstyle;
            TotalMoney = totalmoneycellstyle;
            DefaultText = defaultTextcellstyle;
        }
    }
}
