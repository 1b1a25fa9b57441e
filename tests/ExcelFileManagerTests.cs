/*
 * Tests ExcelFileManager's reading, writing and trace output against real .xls and .xlsx files
 * built with NPOI. xUnit makes a new instance for each test, so every test gets its own temporary
 * folder; the field initialiser creates it and Dispose deletes it. MakeWorkbook writes input
 * workbooks from nested arrays, and Open reloads written files so their raw cells can be checked.
 * Traced captures what the reader sends to Trace, and AssertTable compares a table's column names
 * and string values in order.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using EF5.DataTables;
using Xunit;

namespace TaldaRa.ExcelManager.Tests
{
    /// <summary>
    /// Runs ExcelFileManager on workbooks made with NPOI in a temporary folder. The tests of one
    /// class run one at a time, so the trace listener and the shared cell styles see no other test.
    /// </summary>
    public class ExcelFileManagerTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("excelmanager").FullName;

        public void Dispose()
        {
            // The delete is recursive so the workbooks each test leaves behind go with the folder.
            Directory.Delete(_folder, true);
        }

        #region Jobs
        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".xls")]
        public void ReadData_ReadsEverySheetIntoATable(string extension)
        {
            // The formula =B2+1 refers to Age, which is 7, so the reader is expected to give its
            // result as "8". The third sheet has no rows and yields a table with no columns.
            var path = MakeWorkbook("book" + extension,
                new[] { new object[] { "Name", "Age", "Next" }, new object[] { "Ann", 7, "=B2+1" } },
                new[] { new object[] { "City" }, new object[] { "Oslo" }, new object[] { "Bergen" } },
                new object[0][]);

            var dataSet = ExcelFileManager.ReadData(path);

            // The set is named after the file without its extension, here "book".
            Assert.Equal("book", dataSet.DataSetName);
            Assert.Equal(3, dataSet.Tables.Count);
            Assert.Equal("Sheet1", dataSet.Tables[0].TableName);
            AssertTable(dataSet.Tables[0], new[] { "Name", "Age", "Next" }, new[] { "Ann", "7", "8" });
            Assert.Equal("Sheet2", dataSet.Tables[1].TableName);
            AssertTable(dataSet.Tables[1], new[] { "City" }, new[] { "Oslo" }, new[] { "Bergen" });
            AssertTable(dataSet.Tables[2], new string[0]);
        }

        [Fact]
        public void ReadFileIntoDataTable_ReadsTheFirstSheetOnly()
        {
            var path = MakeWorkbook("book.xlsx",
                new[] { new object[] { "Name" }, new object[] { "Ann" } },
                new[] { new object[] { "City" }, new object[] { "Oslo" } });

            AssertTable(ExcelFileManager.ReadFileIntoDataTable(path), new[] { "Name" }, new[] { "Ann" });
            // A null first row creates no row 0, so the header Name, Sum sits on the sheet's
            // second row; =1+1 is read as its value "2".
            var headerInSecondRow = MakeWorkbook("second.xlsx", new[] { null, new object[] { "Name", "Sum" }, new object[] { "Ann", "=1+1" } });
            AssertTable(ExcelFileManager.ReadFileIntoDataTable(headerInSecondRow), new[] { "Name", "Sum" }, new[] { "Ann", "2" });
        }

        [Fact]
        public void WriteData_WritesOneSheetPerTable()
        {
            var dataSet = new EF5DataSet("set");
            dataSet.Tables.Add(MakeTable("People", "Name", "Ann"));
            dataSet.Tables.Add(MakeTable("Orders", "Item", "Pen"));
            var path = Path.Combine(_folder, "out.xlsx");

            ExcelFileManager.WriteData(dataSet, path);

            // With two tables, each becomes its own sheet named after its table, in the order the
            // tables were added.
            var readBack = ExcelFileManager.ReadData(path);
            Assert.Equal("People", readBack.Tables[0].TableName);
            AssertTable(readBack.Tables[0], new[] { "Name" }, new[] { "Ann" });
            Assert.Equal("Orders", readBack.Tables[1].TableName);
            AssertTable(readBack.Tables[1], new[] { "Item" }, new[] { "Pen" });
        }

        [Fact]
        public void FileDialogProperties_OfferExcelFiles()
        {
            Assert.True(ExcelFileManager.IsExcelAvailable);
            Assert.Equal(".xlsx", ExcelFileManager.ExcelExtension);
            Assert.Equal("Excel files|*.xlsx;*.xls|Comma Separated Value (*.csv)|*.csv", ExcelFileManager.ExcelFilter);
        }

        [Fact]
        public void ReadProblems_AreWrittenToTheTraceListeners()
        {
            var path = MakeWorkbook("book.xlsx",
                new[] { new object[] { "Name", null, "Name", "City" }, new object[] { "Ann", "x", "y" } });

            // Header cell 2 is null and cell 3 repeats "Name", so both are reported. The data row
            // has no cell under "City", the fourth column, which gives the third message. The
            // values "x" and "y" under the dropped columns add no message.
            var lines = Traced(() => ExcelFileManager.ReadData(path));

            Assert.Equal(new[]
            {
                "Invalid cell in header row, column 2",
                "Duplicate cell 'Name' in header row, column 3",
                "Null cell in row 1, column 4",
            }, lines);
        }
        #endregion

        #region Reading rules
        [Fact]
        public void Reading_KeepsHeaderOrderAndSkipsBlankAndDuplicateHeaders()
        {
            // The expected columns keep the sheet order Zed, Alpha, Mid rather than a sorted one.
            // They leave out the null header, the second Zed and the empty string.
            var path = MakeWorkbook("book.xlsx", new[]
            {
                new object[] { "Zed", null, "Alpha", "Zed", "", "Mid" },
                new object[] { "z1", "skip", "a1", "dup", "blank", "m1" },
                new object[] { "z2", null, null, "dup" },
            });
            var columns = new[] { "Zed", "Alpha", "Mid" };
            // The second data row has no Alpha cell and stops before Mid, so both values are
            // expected as empty strings.
            var rows    = new[] { new[] { "z1", "a1", "m1" }, new[] { "z2", "", "" } };

            AssertTable(ExcelFileManager.ReadData(path).Tables[0], columns, rows);
            AssertTable(ExcelFileManager.ReadFileIntoDataTable(path), columns, rows);
        }

        [Fact]
        public void Reading_SkipsHeaderCellsThatAreNotText()
        {
            // The number 2024, the boolean and the formula in columns 2, 4 and 5 are not text
            // cells, so each is reported as invalid and its values "7", "b" and "f" are dropped.
            var path = MakeWorkbook("book.xlsx", new[]
            {
                new object[] { "Name", 2024, "City", true, "=1+1" },
                new object[] { "Ann", 7, "Oslo", "b", "f" },
            });
            var columns = new[] { "Name", "City" };
            var row     = new[] { "Ann", "Oslo" };

            // Only the ReadData call runs inside Traced, so messages from ReadFileIntoDataTable on
            // the next line are not in lines.
            var lines = Traced(() => AssertTable(ExcelFileManager.ReadData(path).Tables[0], columns, row));
            AssertTable(ExcelFileManager.ReadFileIntoDataTable(path), columns, row);

            Assert.Equal(new[] { 2, 4, 5 }.Select(c => "Invalid cell in header row, column " + c), lines);
        }
        #endregion

        #region Writing rules
        [Fact]
        public void Writing_GivesEachValueTypeItsCell()
        {
            // Makes text the writer formats with the current culture, such as the decimal points
            // in "1.5,2.1235", come out the same on every machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var when  = new DateTime(2024, 5, 6, 7, 8, 9);
            var id    = Guid.NewGuid();
            var table = new EF5DataTable("Typed");
            // Column 7 is a string column whose value is DBNull, which checks that its header "C7"
            // is still written and its cell is empty text.
            var types = new[] { typeof(bool), typeof(DateTime), typeof(TimeSpan), typeof(string), typeof(Guid), typeof(double[]), typeof(int), typeof(string) };
            for (int i = 0; i < types.Length; ++i)
                table.Columns.Add("C" + i).DataType = types[i];
            var row = table.NewRow();
            row.ItemArray = new object[] { true, when, new TimeSpan(1, 2, 3), "text", id, new[] { 1.5, 2.123456 }, 42, DBNull.Value };
            table.Rows.Add(row);
            var dataSet = new EF5DataSet("set");
            dataSet.Tables.Add(table);
            var path = Path.Combine(_folder, "typed.xlsx");

            ExcelFileManager.WriteData(dataSet, path);

            var sheet = Open(path).GetSheetAt(0);
            Assert.Equal("C7", sheet.GetRow(0).GetCell(7).StringCellValue);
            var cells = sheet.GetRow(1);
            Assert.True(cells.GetCell(0).BooleanCellValue);
            Assert.Equal(when, cells.GetCell(1).DateCellValue);
            Assert.Equal("01:02:03", cells.GetCell(2).StringCellValue);
            Assert.Equal("text", cells.GetCell(3).StringCellValue);
            Assert.Equal(id.ToString(), cells.GetCell(4).StringCellValue);
            // The array is written as its items joined by commas, each rounded to at most four
            // decimals: 2.123456 becomes 2.1235, and 1.5 stays 1.5.
            Assert.Equal("1.5,2.1235", cells.GetCell(5).StringCellValue);
            Assert.Equal(42, cells.GetCell(6).NumericCellValue);
            // The int 42 stays a number cell with the General format. The DateTime is also a
            // Numeric cell, which is why it is checked through DateCellValue.
            Assert.Equal("General", cells.GetCell(6).CellStyle.GetDataFormatString());
            Assert.Equal("", cells.GetCell(7).StringCellValue);
            // Only the bool, DateTime and int become non-text cells; TimeSpan, Guid, the array and
            // DBNull all become String cells.
            Assert.Equal(new[] { "Boolean", "Numeric", "String", "String", "String", "String", "Numeric", "String" },
                cells.Cells.Select(c => c.CellType.ToString()));
        }

        [Fact]
        public void Writing_NamesASingleTablesSheetAfterTheFileCutAndCleaned()
        {
            var dataSet = new EF5DataSet("set");
            dataSet.Tables.Add(MakeTable("Ignored", "Name", "Ann"));
            // With a single table the sheet is named after the file, not the table, so "Ignored"
            // must not appear.
            var path = Path.Combine(_folder, "Sales: 2024 [draft] results for the north.xlsx");

            ExcelFileManager.WriteData(dataSet, path);

            // ':', '[' and ']' are removed from the file name, and the trailing words " for the
            // north" are cut off.
            Assert.Equal("Sales 2024 draft results", Open(path).GetSheetAt(0).SheetName);
        }

        [Fact]
        public void Writing_ChoosesTheFormatAndItsPropertiesByExtension()
        {
            var dataSet = new EF5DataSet("set");
            dataSet.Tables.Add(MakeTable("People", "Name", "Ann"));
            var xlsx = Path.Combine(_folder, "new.xlsx");
            var xls  = Path.Combine(_folder, "old.xls");

            ExcelFileManager.WriteData(dataSet, xlsx);
            ExcelFileManager.WriteData(dataSet, xls);

            // In both formats the file name without its extension becomes the subject. The .xlsx
            // file keeps the creator in its core properties, and the .xls file keeps the company
            // in its document summary.
            var properties = Assert.IsType<NPOI.XSSF.UserModel.XSSFWorkbook>(Open(xlsx)).GetProperties().CoreProperties;
            Assert.Equal("Sample Hearing Group", properties.Creator);
            Assert.Equal("new", properties.Subject);
            var binary = Assert.IsType<NPOI.HSSF.UserModel.HSSFWorkbook>(Open(xls));
            Assert.Equal("Sample Hearing Group", binary.DocumentSummaryInformation.Company);
            Assert.Equal("old", binary.SummaryInformation.Subject);
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Writes a workbook with one sheet a given array of rows: a string is a text cell (a formula,
        /// saved with its value as Excel saves it, where it starts with '='), a bool a boolean cell, any other value a number, null no cell or
        /// no row.
        /// </summary>
        private string MakeWorkbook(string name, params object[][][] sheets)
        {
            // Only a name ending in ".xls" gets the binary format; "book.xlsx" does not end with
            // ".xls", so it gets XSSF.
            NPOI.SS.UserModel.IWorkbook wb = name.EndsWith(".xls")
                ? new NPOI.HSSF.UserModel.HSSFWorkbook()
                : new NPOI.XSSF.UserModel.XSSFWorkbook();
            for (int s = 0; s < sheets.Length; ++s)
            {
                var sheet = wb.CreateSheet("Sheet" + (s + 1));
                for (int r = 0; r < sheets[s].Length; ++r)
                {
                    // A null row is skipped before CreateRow, so the sheet has no row at that
                    // index rather than an empty one.
                    if (sheets[s][r] == null)
                        continue;
                    var row = sheet.CreateRow(r);
                    for (int c = 0; c < sheets[s][r].Length; ++c)
                    {
                        object value = sheets[s][r][c];
                        if (value == null)
                            continue;
                        var cell = row.CreateCell(c);
                        if (value is string text && text.StartsWith("="))
                            cell.SetCellFormula(text.Substring(1));
                        else if (value is string)
                            cell.SetCellValue((string)value);
                        else if (value is bool)
                            cell.SetCellValue((bool)value);
                        else
                            cell.SetCellValue(Convert.ToDouble(value));
                    }
                }
            }

            // Evaluating every formula stores its result in the cell, so a reader of cached values
            // sees 8 for =B2+1.
            wb.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
            var path = Path.Combine(_folder, name);
            using (var stream = File.Create(path))
                wb.Write(stream);
            return path;
        }

        private static EF5DataTable MakeTable(string tableName, string columnName, string value)
        {
            var table = new EF5DataTable(tableName);
            table.Columns.Add(columnName);
            var row = table.NewRow();
            // The column keeps DataColumn's default string type, so the value is stored as text.
            row[0] = value;
            table.Rows.Add(row);
            return table;
        }

        private static NPOI.SS.UserModel.IWorkbook Open(string path)
        {
            // WorkbookFactory picks HSSF or XSSF from the file's contents, which the format test
            // checks with IsType.
            using (var stream = File.OpenRead(path))
                return NPOI.SS.UserModel.WorkbookFactory.Create(stream);
        }

        private static string[] Traced(Action action)
        {
            var writer   = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            // Trace.Listeners is shared by the whole process, so the listener is removed in
            // finally even when the action throws.
            Trace.Listeners.Add(listener);
            try
            {
                action();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // Each trace message is one line. Empty entries are dropped so that the trailing
            // newline adds no empty string to the compared array.
            return writer.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        private static void AssertTable(EF5DataTable table, string[] columns, params string[][] rows)
        {
            Assert.Equal(columns, Enumerable.Range(0, table.Columns.Count).Select(i => table.Columns[i].ColumnName));
            // Cast<string> throws on any value that is not a string, DBNull included. This check
            // therefore also requires every value the reader stores, even one for a missing cell,
            // to be text.
            Assert.Equal(rows, table.Rows.Cast<System.Data.DataRow>().Select(r => r.ItemArray.Cast<string>().ToArray()));
        }
        #endregion
    }
}
