// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel). Excel is a host program
// driven over COM, which this machine has not got, so these classes read the workbook file
// themselves through ClosedXML. Only the members that 001_MatrixInverse calls are here.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        // No window to alert in or redraw: the settings are only kept.
        public bool DisplayAlerts { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;

        // No Excel process to end.
        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        public Workbook Open(string Filename)
        {
            return new Workbook(new XLWorkbook(Filename));
        }
    }

    public class Workbook
    {
        private readonly XLWorkbook book;

        internal Workbook(XLWorkbook book)
        {
            this.book = book;
            Worksheets = new Sheets(book.Worksheets.Select(sheet => new Worksheet(sheet)).ToList());
        }

        // The workbook's sheets in order; a workbook holds no chart sheets here, so both are the same.
        public Sheets Worksheets { get; }

        public Sheets Sheets
        {
            get { return Worksheets; }
        }

        // The file was only read, so there is nothing to save.
        public void Close(bool SaveChanges)
        {
            book.Dispose();
        }
    }

    public class Sheets : IEnumerable
    {
        private readonly List<Worksheet> sheets;

        internal Sheets(List<Worksheet> sheets)
        {
            this.sheets = sheets;
        }

        public int Count
        {
            get { return sheets.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return sheets.GetEnumerator();
        }
    }

    public class Worksheet
    {
        private readonly IXLWorksheet sheet;

        internal Worksheet(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        public string Name
        {
            get { return sheet.Name; }
        }

        public Range Cells
        {
            get { return new Range(sheet.Cell(1, 1)); }
        }
    }

    public class Range
    {
        private readonly IXLCell cell;

        internal Range(IXLCell cell)
        {
            this.cell = cell;
        }

        // 1-based and relative to this range's first cell, as in Excel.
        public Range this[int RowIndex, int ColumnIndex]
        {
            get { return new Range(cell.Worksheet.Cell(cell.Address.RowNumber + RowIndex - 1, cell.Address.ColumnNumber + ColumnIndex - 1)); }
        }

        // As Excel gives it: a double for a number, a string for text, null for an empty cell.
        public dynamic Value2
        {
            get
            {
                if (cell.IsEmpty())
                    return null;
                if (cell.DataType == XLDataType.Number)
                    return cell.GetDouble();
                return cell.GetString();
            }
        }
    }
}
