using System;
using System.Diagnostics;
using TaldaRa.ExcelManager;

namespace TaldaRa.ExcelManager.Example
{
    /// <summary>
    /// Reads a workbook, prints its tables, writes them to a new workbook and reads that back.
    /// Usage: Example INPUT_WORKBOOK OUTPUT_WORKBOOK
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example INPUT_WORKBOOK OUTPUT_WORKBOOK");
                return 2;
            }

            // the read problems come through the trace listeners
            Trace.Listeners.Add(new ConsoleTraceListener());

            var dataSet = ExcelFileManager.ReadData(args[0]);
            for (int i = 0; i < dataSet.Tables.Count; ++i)
                Print(dataSet.Tables[i]);

            ExcelFileManager.WriteData(dataSet, args[1]);
            Console.WriteLine("Wrote " + args[1]);

            Print(ExcelFileManager.ReadFileIntoDataTable(args[1]));
            return 0;
        }

        private static void Print(EF5.DataTables.EF5DataTable table)
        {
            Console.WriteLine("Table '{0}'", table.TableName);
            var names = new string[table.Columns.Count];
            for (int i = 0; i < names.Length; ++i)
                names[i] = table.Columns[i].ColumnName;
            Console.WriteLine("  " + string.Join(" | ", names));
            foreach (System.Data.DataRow row in table.Rows)
                Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
        }
    }
}
