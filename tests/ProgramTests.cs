/*
 * Checks the table reader by writing DataTables to XML with their schema and reading them back,
 * covering the rows, which column becomes the primary key, and empty input.
 */
using System.Data;
using System.IO;
using Xunit;

namespace executeLPA.Tests
{
    public class ProgramTests
    {
        static string Write(DataTable table)
        {
            StringWriter sw = new StringWriter();
            table.WriteXml(sw, XmlWriteMode.WriteSchema);
            return sw.ToString();
        }

        [Fact]
        public void ConvertXmlStringToDataTable_ReadsRowsAndPrimaryKey()
        {
            DataTable t = new DataTable("t");
            t.Columns.Add("name", typeof(string));
            t.Columns.Add("id", typeof(int));
            t.Rows.Add("a", 1);
            t.Rows.Add("b", 2);

            DataTable back = Program.ConvertXmlStringToDataTable(Write(t));
            Assert.Equal(2, back.Rows.Count);
            Assert.Equal("b", back.Rows[1]["name"]);
            // With no constraint declared, the first column, name, comes back as the key.
            Assert.Equal("name", back.PrimaryKey[0].ColumnName);

            // A unique constraint on id makes that column the key instead.
            t.Constraints.Add(new UniqueConstraint(t.Columns["id"]));
            Assert.Equal("id", Program.ConvertXmlStringToDataTable(Write(t)).PrimaryKey[0].ColumnName);

            Assert.Equal(0, Program.ConvertXmlStringToDataTable("").Rows.Count);
        }
    }
}
