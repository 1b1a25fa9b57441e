using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;

namespace TaldaRa.ExcelManager
{
    /// <summary>
    /// This class will provide basic Excel file handling utilities.
    /// </summary>
    public class ExcelFileManager
    {
        #region Private Constants
        private const int    MAX_EXCEL_TITLE_LENGTH       = 31;
        private const int    FUDGE_FOR_UNIQUE_TITLE       = 4;
        private readonly static string UniqeCountFormat   = "_{0:" + new string('0', FUDGE_FOR_UNIQUE_TITLE - 1) + "}";
        private const int    MAX_EXCEL_ROWS_ALLOWED_BY_MS = 65535;
        private const int    MAX_TITLE_LENGTH             = MAX_EXCEL_TITLE_LENGTH - FUDGE_FOR_UNIQUE_TITLE;
        private readonly static char[] VerbotenChars      = new char[] { ':', '\\', '/', '?', '*', '[', ']' };
        #endregion

        #region Private Static Fields
        private readonly static EnerLinxDotCom.Diagnostics.ExTraceSwitch trace = new EnerLinxDotCom.Diagnostics.ExTraceSwitch("QspDbTraceSwitch", "TaldaRa.ExcelManager.ExcelFileManager Traces.");
        private static int _progress = 0;

        // Excel display style definitions
        private static NPOI.SS.UserModel.IFont        _titleCellFont                = null;
        private static NPOI.SS.UserModel.IFont        _headerCellFont               = null;
        private static NPOI.SS.UserModel.ICellStyle   _titleCellSyle                = null;
        private static NPOI.SS.UserModel.ICellStyle   _headerCellSyle               = null;
        private static NPOI.SS.UserModel.ICellStyle   _generalLeftJustifiedStyle    = null;
        private static NPOI.SS.UserModel.ICellStyle   _generalCenterJustifiedStyle  = null;
        private static NPOI.SS.UserModel.ICellStyle   _generalRightJustifiedStyle   = null;
        private static NPOI.SS.UserModel.ICellStyle   _textLeftJustifiedStyle       = null;
        private static NPOI.SS.UserModel.ICellStyle   _textCenterJustifiedStyle     = null;
        private static NPOI.SS.UserModel.ICellStyle   _textRightJustifiedStyle      = null;
        private static NPOI.SS.UserModel.ICellStyle   _dateLeftJustifiedStyle       = null;
        private static NPOI.SS.UserModel.ICellStyle   _dateCenterJustifiedStyle     = null;
        private static NPOI.SS.UserModel.ICellStyle   _dateRightJustifiedStyle      = null;
        private static NPOI.SS.UserModel.ICellStyle   _numberLeftJustifiedStyle     = null;
        private static NPOI.SS.UserModel.ICellStyle   _numberCenterJustifiedStyle   = null;
        private static NPOI.SS.UserModel.ICellStyle   _numberRightJustifiedStyle    = null;
        #endregion

        #region Public Constants
        public static bool   IsExcelAvailable  { get { return true; } }
        public static string ExcelExtension   { get { return ".xlsx"; } }
        public static string ExcelFilter      
        { 
            get 
            {
                return IsExcelAvailable ? 
                    "Excel files|*.xlsx;*.xls|Comma Separated Value (*.csv)|*.csv" :
                    "Comma Separated Value (*.csv)|*.csv"; 
            }
        }
        #endregion

        /// <summary>
        /// This method will open the given file and allow the caller to read the
        /// data inside.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns>The read data.</returns>
        public static EF5.DataTables.EF5DataSet ReadData(string filename)
        {
            NPOI.SS.UserModel.IWorkbook wb;

            using (var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                if (Path.GetExtension(filename).ToUpper() == ".XLS")
                    wb = new HSSFWorkbook(fileStream);
                else
                    wb = new XSSFWorkbook(fileStream);
            }

            var answer = new EF5.DataTables.EF5DataSet(Path.GetFileNameWithoutExtension(filename));
            // a formula cell is read as the value the file keeps for it, shown as Excel shows it
            var formulaFormatter = new NPOI.SS.UserModel.DataFormatter { UseCachedValuesForFormulaCells = true };

            // load each sheet into a data table
            for (int i = 0; i < wb.NumberOfSheets; i++)
            {
                NPOI.SS.UserModel.ISheet sheet = wb.GetSheetAt(i);
                var dt = new EF5.DataTables.EF5DataTable(sheet.SheetName);
                answer.Tables.Add(dt);

                // prepare to deal with all the cells in the header row
                NPOI.SS.UserModel.IRow headerRow = sheet.GetRow(sheet.FirstRowNum);
                var  rows         = sheet.GetRowEnumerator();
                // LastCellNum is one past the last header cell's index, so it serves directly as
                // the loop bound. Header cells past it are never read. The header is the first
                // row the sheet holds, the one the row loop skips; an empty sheet has none and
                // gives an empty table.
                int  cellCount    = headerRow?.LastCellNum ?? 0;
                List<int> columns = new List<int>();

                // first poop out the header row and create column definitions for them
                for (int j = 0; j < cellCount; ++j)
                {
                    // read the value and convert it into a string
                    NPOI.SS.UserModel.ICell cell = headerRow.GetCell(j);
                    // Only a text cell that holds some text makes a column. Blank, numeric,
                    // boolean and formula header cells are skipped.
                    if (cell == null || cell.CellType != NPOI.SS.UserModel.CellType.String || string.IsNullOrEmpty(cell.StringCellValue))
                    {
                        EnerLinxDotCom.Diagnostics.ExTrace.WriteLineIf(true, string.Format("Invalid cell in header row, column {0}", j+1));
                        continue;
                    }

                    // make sure the column name is unique
                    string columnName = cell.ToString();
                    // Duplicate names are dropped, and the first occurrence wins. The data in the
                    // later column is never read.
                    if (dt.Columns.Contains(columnName))
                    {
                        EnerLinxDotCom.Diagnostics.ExTrace.WriteLineIf(true, string.Format("Duplicate cell '{0}' in header row, column {1}", columnName, j + 1));
                        continue;
                    }

                    // add our column and remember which Excel column index we need to look at later
                    dt.Columns.Add(columnName);
                    // columns[n] holds the sheet column index behind DataTable column n. With
                    // headers at sheet columns 0, 2 and 5, columns is {0, 2, 5}, and DataTable
                    // column 1 reads sheet column 2.
                    columns.Add(j);
                }

                // now we poop out each row to get the data
                rows.MoveNext();
                while (rows.MoveNext())
                {
                    // Rows missing from the sheet are never visited, so blank spreadsheet rows
                    // produce no DataTable rows.
                    NPOI.SS.UserModel.IRow      worksheetRow = (NPOI.SS.UserModel.IRow)rows.Current;
                    EF5.DataTables.EF5DataRow  dataTableRow  = dt.NewRow();
                    // columnIndex counts DataTable columns, not sheet columns. It is kept separate
                    // from colIdx because skipped headers leave gaps in the sheet indexes.
                    int                         columnIndex  = 0;

                    // visit each column index we found earlier (handles the case where the designer
                    // decided to put columns in wierd ass orders.)
                    foreach (int colIdx in columns)
                    {
                        // get attempt to get the value
                        NPOI.SS.UserModel.ICell cell = worksheetRow.GetCell(colIdx);

                        // an empty cell is not a good thing, we still need to fill it in for clients
                        // to have consistent array size, so we fill it with zls
                        if (cell != null)
                            dataTableRow[columnIndex] = cell.CellType == NPOI.SS.UserModel.CellType.Formula ? formulaFormatter.FormatCellValue(cell) : cell.ToString();
                        else
                        {
                            // Every column is always assigned a value, so each row has one entry
                            // per header column, even where cells are missing.
                            dataTableRow[columnIndex] = string.Empty;
                            // The reported row number is the 1-based count of DataTable rows so
                            // far, not the spreadsheet's row number. The two differ when blank
                            // rows were skipped.
                            EnerLinxDotCom.Diagnostics.ExTrace.WriteLineIf(true, string.Format("Null cell in row {0}, column {1}", dt.Rows.Count + 1, colIdx + 1));
                        }

                        ++columnIndex;
                    }

                    dt.Rows.Add(dataTableRow);
                }
            }

            // release our reference to the workbook.
            wb = null;

            return answer;
        }

        /// <summary>
        /// This method will open a SINGLE-SHEET workbook and read it into a single worksheet.
        /// </summary>
        /// <param name="filename"></param>
        public static EF5.DataTables.EF5DataTable ReadFileIntoDataTable(string filename)
        {
            NPOI.SS.UserModel.IWorkbook wb;

            using (var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                if (Path.GetExtension(filename).ToUpper() == ".XLS")
                    wb = new HSSFWorkbook(fileStream);
                else
                    wb = new XSSFWorkbook(fileStream);
            }

            var answer = new EF5.DataTables.EF5DataTable();
            // a formula cell is read as the value the file keeps for it, shown as Excel shows it
            var formulaFormatter = new NPOI.SS.UserModel.DataFormatter { UseCachedValuesForFormulaCells = true };

            // Only the first sheet is read; any other sheets are ignored.
            NPOI.SS.UserModel.ISheet sheet = wb.GetSheetAt(0);

            // prepare to deal with all the cells in the header row
            NPOI.SS.UserModel.IRow headerRow = sheet.GetRow(sheet.FirstRowNum);
            var rows = sheet.GetRowEnumerator();
            int cellCount = headerRow?.LastCellNum ?? 0;
            List<int> columns = new List<int>();

            // first poop out the header row and create column definitions for them
            for (int j = 0; j < cellCount; ++j)
            {
                // read the value and convert it into a string
                NPOI.SS.UserModel.ICell cell = headerRow.GetCell(j);
                // This is the same header screening as in ReadData. Blank or non-text headers are
                // skipped and leave no column.
                if (cell == null || cell.CellType != NPOI.SS.UserModel.CellType.String || string.IsNullOrEmpty(cell.StringCellValue))
                {
                    EnerLinxDotCom.Diagnostics.ExTrace.WriteLineIf(true, string.Format("Invalid cell in header row, column {0}", j + 1));
                    continue;
                }

                // make sure the column name is unique
                var columnName = cell.ToString();
                // Only the first column with a given name is kept.
                if (answer.Columns.Contains(columnName))
                {
                    EnerLinxDotCom.Diagnostics.ExTrace.WriteLineIf(true, string.Format("Duplicate cell '{0}' in header row, column {1}", columnName, j + 1));
                    continue;
                }

                // add our column and remember which Excel column index we need to look at later
                answer.Columns.Add(columnName);
                // This maps the DataTable column position to the sheet column index, which is used
                // when reading the data rows.
                columns.Add(j);
            }

            // now we poop out each row to get the data
            rows.MoveNext();
            while (rows.MoveNext())
            {
                NPOI.SS.UserModel.IRow      worksheetRow = (NPOI.SS.UserModel.IRow)rows.Current;
                EF5.DataTables.EF5DataRow  dataTableRow = answer.NewRow();
                // This is the position in the DataTable, which is independent of the sheet column
                // index colIdx.
                int columnIndex = 0;

                // visit each column index we found earlier (handles the case where the designer
                // decided to put columns in wierd ass orders.)
                foreach (int colIdx in columns)
                {
                    // get attempt to get the value
                    var cell = worksheetRow.GetCell(colIdx);

                    // an empty cell is not a good thing, we still need to fill it in for clients
                    // to have consistent array size, so we fill it with zls
                    if (cell != null)
                        dataTableRow[columnIndex] = cell.CellType == NPOI.SS.UserModel.CellType.Formula ? formulaFormatter.FormatCellValue(cell) : cell.ToString();
                    else
                    {
                        dataTableRow[columnIndex] = string.Empty;
                        // The row number logged is the 1-based DataTable row count, not the sheet
                        // row.
                        EnerLinxDotCom.Diagnostics.ExTrace.WriteLineIf(true, string.Format("Null cell in row {0}, column {1}", answer.Rows.Count + 1, colIdx + 1));
                    }

                    ++columnIndex;
                }

                answer.Rows.Add(dataTableRow);
            }

            // release our reference to the workbook.
            wb = null;

            return answer;
        }

        public static void WriteData(EF5.DataTables.EF5DataSet dataSet, string filename)
        {
            // This name is used only when the set holds exactly one table. It is cut and cleaned
            // so the sheet name is valid.
            var title = FixWorksheetTitle(Path.GetFileNameWithoutExtension(filename));

            // The counter is static and shared by all callers. It is reset at the start of each
            // write.
            _progress = 0;

            string extensionUpper = Path.GetExtension(filename).ToUpper();
            string applicationKeyValue = "Sample Hearing Group";
            string subjectKeyValue = Path.GetFileNameWithoutExtension(filename);
            NPOI.SS.UserModel.IWorkbook wb;
            // Only ".xlsx" produces the new format. Every other extension, including ".csv", gets
            // the old binary format.
            if (extensionUpper == ".XLSX")
            {
                var xssfworkbook = new XSSFWorkbook();
                var props = xssfworkbook.GetProperties();
                var coreprop = props.CoreProperties;
                // The new format stores this value as Creator, while the old format below stores
                // it as Company.
                coreprop.Creator = applicationKeyValue;
                coreprop.Subject = subjectKeyValue;
                wb = xssfworkbook;
            }
            else
            {
                var hssfworkbook = new HSSFWorkbook();
                NPOI.HPSF.DocumentSummaryInformation dsi = NPOI.HPSF.PropertySetFactory.CreateDocumentSummaryInformation();
                dsi.Company = applicationKeyValue;
                hssfworkbook.DocumentSummaryInformation = dsi;
                NPOI.HPSF.SummaryInformation si = NPOI.HPSF.PropertySetFactory.CreateSummaryInformation();
                si.Subject =Path.GetFileNameWithoutExtension(filename);
                hssfworkbook.SummaryInformation = si;
                wb = hssfworkbook;
            }
                        
            // The styles must be created on this same workbook before any sheet is filled, because
            // cell styles cannot be shared across workbooks. The static fields are overwritten on
            // every call.
            CreateStylesFontsAndAllThatGoodStuff(wb);
            for (int i = 0; i < dataSet.Tables.Count; ++i)
            {
                var dataTable = dataSet.Tables[i];
                // When there are several tables, their own names are used. A name that Excel
                // refuses (empty, too long, with a forbidden character or already taken) is cleaned
                // and gets the table's number.
                var sheetName= dataSet.Tables.Count == 1 ? title : dataTable.TableName;
                if (sheetName.Length == 0 || sheetName.Length > MAX_EXCEL_TITLE_LENGTH || sheetName.IndexOfAny(VerbotenChars) >= 0 || wb.GetSheetIndex(sheetName) >= 0)
                    sheetName = FixWorksheetTitle(sheetName) + string.Format(UniqeCountFormat, i + 1);

                // setup the sheet name
                var ws = wb.CreateSheet(sheetName);

                // The returned row count is not used, and no title row is written here.
                PopulateWorksheet(wb, ws, dataTable);
            }

            // write _everything_ out to disk...awesome?
            using (var fileStream = new FileStream(filename, FileMode.Create))
            {
                wb.Write(fileStream);
            }
        }

        #region Helper Methods
        /// <summary>
        /// This function will create all of the StyleFonts that will
        /// used throughout the export. Calling it before any export occurs
        /// is mandatory, result is undefined otherwise.
        /// </summary>
        /// <param name="wb"></param>
        private static void CreateStylesFontsAndAllThatGoodStuff(NPOI.SS.UserModel.IWorkbook wb)
        {
            // setup the title text style
            _titleCellFont = wb.CreateFont();

            _titleCellFont.FontName     = "Arial";
            _titleCellFont.FontHeightInPoints = 14;
            _titleCellFont.Boldweight   = (short)NPOI.SS.UserModel.FontBoldWeight.Bold;
            _titleCellFont.Color        = NPOI.HSSF.Util.HSSFColor.Black.Index;

            _headerCellFont = wb.CreateFont();

            _headerCellFont.FontName    = "Arial";
            _headerCellFont.FontHeightInPoints = 12;
            _headerCellFont.Boldweight  = (short)NPOI.SS.UserModel.FontBoldWeight.Bold;
            _headerCellFont.Color       = NPOI.HSSF.Util.HSSFColor.Black.Index;

            // create the title cell syles
            _titleCellSyle                      = wb.CreateCellStyle();

            // The "@" format marks a cell as text.
            _titleCellSyle.DataFormat           = NPOI.HSSF.UserModel.HSSFDataFormat.GetBuiltinFormat("@");
            _titleCellSyle.Alignment            = NPOI.SS.UserModel.HorizontalAlignment.Left;
            _titleCellSyle.BorderBottom         = NPOI.SS.UserModel.BorderStyle.Thin;
            _titleCellSyle.BorderLeft           = NPOI.SS.UserModel.BorderStyle.Thin;
            _titleCellSyle.BorderRight          = NPOI.SS.UserModel.BorderStyle.Thin;
            _titleCellSyle.BorderTop            = NPOI.SS.UserModel.BorderStyle.Thin;

            // create the header cell
            _headerCellSyle                     = wb.CreateCellStyle();

            _headerCellSyle.DataFormat          = NPOI.HSSF.UserModel.HSSFDataFormat.GetBuiltinFormat("@");
            _headerCellSyle.Alignment           = NPOI.SS.UserModel.HorizontalAlignment.Center;

            // define general (dynamic) formatting cell syles...
            _generalLeftJustifiedStyle          = wb.CreateCellStyle();
            // The "general" styles show each value in Excel's General format.
            _generalLeftJustifiedStyle.DataFormat=NPOI.HSSF.UserModel.HSSFDataFormat.GetBuiltinFormat("General");
            _generalLeftJustifiedStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Left;

            _generalCenterJustifiedStyle        = wb.CreateCellStyle();
            _generalCenterJustifiedStyle.DataFormat = NPOI.HSSF.UserModel.HSSFDataFormat.GetBuiltinFormat("General");
            _generalCenterJustifiedStyle.Alignment  = NPOI.SS.UserModel.HorizontalAlignment.Center;

            _generalRightJustifiedStyle         = wb.CreateCellStyle();
            _generalRightJustifiedStyle.DataFormat = NPOI.HSSF.UserModel.HSSFDataFormat.GetBuiltinFormat("General");
            _generalRightJustifiedStyle.Alignment  = NPOI.SS.UserModel.HorizontalAlignment.Right;

            // some text styles
            _textLeftJustifiedStyle             = wb.CreateCellStyle();
            _textLeftJustifiedStyle.DataFormat  = NPOI.HSSF.UserModel.HSSFDataFormat.GetBuiltinFormat("@");
            _textLeftJustifiedStyle.Alignment   = NPOI.SS.UserModel.HorizontalAlignment.Left;

            _textCenterJustifiedStyle           = wb.CreateCellStyle();
            _textCenterJustifiedStyle.DataFormat= NPOI.HSSF.UserModel.HSSFDataFormat.GetBuiltinFormat("@");
            _textCenterJustifiedStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;

            _textRightJustifiedStyle            = wb.CreateCellStyle();
            _textRightJustifiedStyle.DataFormat = NPOI.HSSF.UserModel.HSSFDataFormat.GetBuiltinFormat("@");
            _textRightJustifiedStyle.Alignment  = NPOI.SS.UserModel.HorizontalAlignment.Right;

            // some date styles
            var dateFormat                       = wb.CreateDataFormat().GetFormat("m/d/yyyy h:mm:ss");

            _dateLeftJustifiedStyle             = wb.CreateCellStyle();
            _dateLeftJustifiedStyle.DataFormat  = dateFormat;
            _dateLeftJustifiedStyle.Alignment   = NPOI.SS.UserModel.HorizontalAlignment.Left;

            _dateCenterJustifiedStyle           = wb.CreateCellStyle();
            _dateCenterJustifiedStyle.DataFormat= dateFormat;
            _dateCenterJustifiedStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;

            _dateRightJustifiedStyle            = wb.CreateCellStyle();
            _dateRightJustifiedStyle.DataFormat = dateFormat;
            _dateRightJustifiedStyle.Alignment  = NPOI.SS.UserModel.HorizontalAlignment.Right;

            // ...and now for some number formats! 
            var numberFormat                    = wb.CreateDataFormat().GetFormat("0");

            _numberLeftJustifiedStyle           = wb.CreateCellStyle();
            _numberLeftJustifiedStyle.DataFormat= numberFormat;
            _numberLeftJustifiedStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Left;

            _numberCenterJustifiedStyle         = wb.CreateCellStyle();
            _numberCenterJustifiedStyle.DataFormat = numberFormat;
            _numberCenterJustifiedStyle.Alignment  = NPOI.SS.UserModel.HorizontalAlignment.Center;

            _numberRightJustifiedStyle          = wb.CreateCellStyle();
            _numberRightJustifiedStyle.DataFormat= numberFormat;
            _numberRightJustifiedStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Right;
        }

        private static int PopulateWorksheet(NPOI.SS.UserModel.IWorkbook wb, NPOI.SS.UserModel.ISheet ws, EF5.DataTables.EF5DataTable dataTable, int rowStart = 0, bool addHeaderRow = false)
        {
            // attempt to limit the insanity of worksheets that will crash Excel due to their size
            // these attempts have been totally unsupported by any actual documentation or test pe....
            if (wb is HSSFWorkbook && rowStart > MAX_EXCEL_ROWS_ALLOWED_BY_MS)
                return 0;

            var title = dataTable.TableName;
            var displayRow = rowStart;

            // Some sheets we want to be bold, some not. If called for, write a title in the first row; leave a blank below.
            if (addHeaderRow)
            {
                // create the header row
                NPOI.SS.UserModel.IRow rowHeader = ws.CreateRow(displayRow);
                // When a title is written, it takes row rowStart, then a blank row follows, and
                // the header lands at rowStart + 2.
                ++displayRow;

                // create the first cell and give it some text
                NPOI.SS.UserModel.ICell headerTitle = rowHeader.CreateCell(0);
                NPOI.SS.UserModel.IRichTextString rstitle;
                if (wb is XSSFWorkbook) { rstitle = new XSSFRichTextString(title); }
                else { rstitle = new HSSFRichTextString(title); }
                // The header font, not the title font, is applied to the title text.
                rstitle.ApplyFont(_headerCellFont);
                headerTitle.SetCellValue(rstitle);
                headerTitle.CellStyle = _titleCellSyle;

                ++displayRow;
            }

            // create the header row
            NPOI.SS.UserModel.IRow row = ws.CreateRow(displayRow); // our header row...

            // add our columns in order
            for (int i = 0; i < dataTable.Columns.Count; ++i)
            {
                // create the cell for our header
                NPOI.SS.UserModel.ICell cell = row.CreateCell(i);

                // get the current cell value
                var columnName = dataTable.Columns[i].ColumnName;

                // create our string so we can apply the formatting style
                NPOI.SS.UserModel.IRichTextString rsCol;
                if (wb is XSSFWorkbook) { rsCol = new XSSFRichTextString(columnName); }
                else { rsCol = new HSSFRichTextString(columnName); }

                // set up the default (blank) cell format so it matches the data we are exporting
                cell.CellStyle = FindAppropriateCellStyle(dataTable.Columns[i], dataTable.Columns[i].ColumnName);

                // apply our header value and move on!
                cell.SetCellValue(rsCol);
            }

            // now add each row
            for (int j = 0; j < dataTable.Rows.Count; ++j)
            {
                // The progress count accumulates across all sheets in one write.
                UpdateProgress(++_progress);

                // The increment happens first, so data starts one row below the header.
                ++displayRow;

                // attempt to limit the insanity of worksheets that will crash Excel due to their size
                // these attempts have been totally unsupported by any actual documentation or test pe....
                if (wb is HSSFWorkbook && displayRow > MAX_EXCEL_ROWS_ALLOWED_BY_MS)
                    break;

                var dataRow = ws.CreateRow(displayRow);

                // walk through each column in this row and 
                object[] dataRowColumns = dataTable.Rows[j].ItemArray;

                // write out each column
                for (int k = 0; k < dataTable.Columns.Count; ++k)
                {
                    // create our cell
                    EF5.DataTables.EF5DataColumn headerInfo = dataTable.Columns[k];
                    object val = dataRowColumns[k];

                    // Null and DBNull values become empty strings, so they are written as empty
                    // text cells.
                    if (val == null || val == DBNull.Value)
                        val = string.Empty;

                    NPOI.SS.UserModel.ICell cell = dataRow.CreateCell(k);

                    // configure the cell formatting/alignment etc.
                    cell.CellStyle = FindAppropriateCellStyle(headerInfo, val);

                    // fantastic...welcome to rules violation 101!
                    var type = val.GetType();

                    // specifically handle the Boolean cases as they cannot
                    // automatically be converted into  REAL type
                    if (type == typeof(bool))
                    {
                        cell.SetCellValue((bool)val);
                        cell.SetCellType(NPOI.SS.UserModel.CellType.Boolean);
                    }
                    // the date type in excel is DAMN tricky they do all kinds of
                    // shit behind the covers.
                    else if (type == typeof(DateTime))
                    {
                        // I still have concerns about dates...
                        cell.SetCellValue((DateTime)val);
                        cell.SetCellType(NPOI.SS.UserModel.CellType.Numeric);
                    }
                    else if (type == typeof(TimeSpan))
                    {
                        // what to do to/with dates?
                        cell.SetCellValue(((TimeSpan)val).ToString());
                        cell.SetCellType(NPOI.SS.UserModel.CellType.String);
                    }
                    else if (type == typeof(string))
                    {
                        cell.SetCellValue((string)val);
                        cell.SetCellType(NPOI.SS.UserModel.CellType.String);
                    }
                    else if (type == typeof(Guid))
                    {
                        cell.SetCellValue(((Guid)val).ToString());
                        cell.SetCellType(NPOI.SS.UserModel.CellType.String);
                    }
                    else if (type == typeof(double[]))
                    {
                        // concantenate each value into one string
                        var valAsArr = (double[])val;
                        // Each value keeps at most four decimals, with no trailing zeros. For
                        // example, {1.5, 2.123456} becomes "1.5,2.1235". The decimal separator is
                        // always '.', so the commas only separate values.
                        var arrAsString = string.Join(",", valAsArr.Select(p => p.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)));

                        cell.SetCellValue(arrAsString);
                        cell.SetCellType(NPOI.SS.UserModel.CellType.String);
                    }
                    else
                    {
                        // All other types must be convertible to double. Any other type, such as a
                        // char or non-numeric object, throws here and aborts the whole write.
                        cell.SetCellValue(System.Convert.ToDouble(val));
                        cell.SetCellType(NPOI.SS.UserModel.CellType.Numeric);
                    }
                }
            }

            // now that everything has been written, go ahead and adjust the cell widht so 
            // so that everything fits correctly (aka NOT #### cells)
            foreach (var item in row)
            {
                ws.AutoSizeColumn(item.ColumnIndex);
            }

            // The return value is the number of rows written plus two, counted from rowStart.
            return displayRow - rowStart + 2;
        }

        /// <summary>
        /// Just a function here to not spam the main loop with a million if's
        /// </summary>
        /// <param name="col"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private static NPOI.SS.UserModel.ICellStyle FindAppropriateCellStyle(EF5.DataTables.EF5DataColumn col, object val)
        {
            NPOI.SS.UserModel.ICellStyle style = null;

            if (val == null)
                val = string.Empty;

            // Empty values arrive here as strings and get the text style.
            if (val is string)
            {
                style = _textLeftJustifiedStyle;
            }
            else if (val is double)
            {
                style = _numberLeftJustifiedStyle;
            }
            else if (val is DateTime?)
            {
                style = _dateLeftJustifiedStyle;
            }
            else
            {
                // Other types, including ints and decimals, get the general style.
                style = _generalLeftJustifiedStyle;
            }

            return style;
        }

        /// <summary>
        /// Converts the passed value into a string that is suitable for a worksheet title:
        /// it is cut to the maximum title length and stripped of characters Excel does not allow.
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        private static string FixWorksheetTitle(string title)
        {
            // fix too long 
            if (title.Length > MAX_TITLE_LENGTH)
                title = title.Substring(0, MAX_TITLE_LENGTH);

            // remove verboten
            System.Text.StringBuilder sb = new System.Text.StringBuilder(MAX_TITLE_LENGTH);
            foreach (var c in title)
            {
                // The forbidden characters are removed after cutting, so the result can be shorter
                // than MAX_TITLE_LENGTH. For example, "a:b" becomes "ab". A title made only of
                // forbidden characters becomes empty.
                if (Array.IndexOf(VerbotenChars, c) == -1)
                    sb.Append(c);
            }

            return sb.ToString();
        }
       
        /// <summary>
        /// Just encodes the intent, if we end up doing a progress bar (pipe dream) then, this method
        /// will manage that part of the application state. Stuffing this in here not only lets me
        /// keep stuffing calls to progress, it also will inline easy *and* its easy to remove later :).
        /// </summary>
        /// <param name="progress"></param>
        private static void UpdateProgress(int progress)
        {
            // nothing at the moment
        }
        #endregion
    }
}
