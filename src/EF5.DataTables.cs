/*
 * Wraps System.Data's DataSet, DataTable and their collections so callers get EF5 types back
 * without casting. Each EF5 collection keeps a reference to the base collection it was built from
 * and forwards to it, casting what it returns. Its indexers therefore work only while every table
 * or column stored is of the EF5 type. EF5DataTable overrides the row factory hooks so that each
 * row it creates is an EF5DataRow.
 */
using System.Data;

namespace EF5.DataTables
{
    /// <summary>
    /// A System.Data.DataSet whose Tables hand back EF5DataTables.
    /// </summary>
    public class EF5DataSet : DataSet
    {
        private readonly EF5DataTableCollection _tables;

        public EF5DataSet(string dataSetName) : base(dataSetName)
        {
            // base.Tables is the DataSet's own collection, so tables added here or through the
            // base property end up in the same list.
            _tables = new EF5DataTableCollection(base.Tables);
        }

        public new EF5DataTableCollection Tables { get { return _tables; } }
    }

    /// <summary>
    /// The typed view of a DataSet's tables.
    /// </summary>
    public class EF5DataTableCollection
    {
        private readonly DataTableCollection _tables;

        internal EF5DataTableCollection(DataTableCollection tables)
        {
            _tables = tables;
        }

        public int          Count                { get { return _tables.Count; } }
        /// <summary>
        /// A plain DataTable put in through base.Tables makes this cast throw InvalidCastException.
        /// </summary>
        public EF5DataTable this[int index]      { get { return (EF5DataTable)_tables[index]; } }

        public void Add(EF5DataTable table)
        {
            _tables.Add(table);
        }
    }

    /// <summary>
    /// A System.Data.DataTable whose Columns hand back EF5DataColumns and whose rows are EF5DataRows.
    /// </summary>
    public class EF5DataTable : DataTable
    {
        private readonly EF5DataColumnCollection _columns;

        public EF5DataTable() : this(string.Empty)
        {
        }

        public EF5DataTable(string tableName) : base(tableName)
        {
            // Columns are shared the same way: columns added through base.Columns appear here, and
            // a plain DataColumn among them makes the indexer cast fail.
            _columns = new EF5DataColumnCollection(base.Columns);
        }

        public new EF5DataColumnCollection Columns { get { return _columns; } }

        public new EF5DataRow NewRow()
        {
            // The cast holds because NewRowFromBuilder below builds every row as an EF5DataRow.
            return (EF5DataRow)base.NewRow();
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return new EF5DataRow(builder);
        }

        /// <summary>
        /// Reports the same row type that NewRowFromBuilder creates.
        /// </summary>
        protected override System.Type GetRowType()
        {
            return typeof(EF5DataRow);
        }
    }

    /// <summary>
    /// The typed view of a DataTable's columns.
    /// </summary>
    public class EF5DataColumnCollection
    {
        private readonly DataColumnCollection _columns;

        internal EF5DataColumnCollection(DataColumnCollection columns)
        {
            _columns = columns;
        }

        public int           Count               { get { return _columns.Count; } }
        public EF5DataColumn this[int index]     { get { return (EF5DataColumn)_columns[index]; } }

        public bool Contains(string name)
        {
            return _columns.Contains(name);
        }

        public EF5DataColumn Add(string columnName)
        {
            // The collection is given an EF5DataColumn rather than making a plain one itself,
            // which keeps the indexer cast valid. A name already in the table makes
            // DataColumnCollection.Add throw DuplicateNameException.
            var column = new EF5DataColumn(columnName);
            _columns.Add(column);
            return column;
        }
    }

    /// <summary>
    /// A System.Data.DataColumn of an EF5DataTable.
    /// </summary>
    public class EF5DataColumn : DataColumn
    {
        public EF5DataColumn(string columnName) : base(columnName)
        {
        }
    }

    /// <summary>
    /// A System.Data.DataRow of an EF5DataTable.
    /// </summary>
    public class EF5DataRow : DataRow
    {
        protected internal EF5DataRow(DataRowBuilder builder) : base(builder)
        {
        }
    }
}
