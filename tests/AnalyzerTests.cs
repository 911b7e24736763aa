using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace executeLPA.Tests
{
    // One Prolog engine serves the process: these tests share it one at a time.
    [Collection("engine")]
    public class AnalyzerTests
    {
        static string Example(string file)
        {
            return Path.Combine(CommandTests.Root, "example", file);
        }

        // Loads the example chart and runs the example table through it, as processlpa does.
        static VisiruleAnalyzer RunExample(out DataTable table, out List<string> schema, out List<string> mapping)
        {
            VisiruleAnalyzer vr = new VisiruleAnalyzer();
            vr.loadFiles(Example("chart.pl"));
            table = Program.ConvertXmlStringToDataTable(File.ReadAllText(Example("table.xml")));
            schema = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            mapping = File.ReadAllLines(Example("mapping.txt")).ToList();
            vr.runAgainstTable(table, schema, mapping);
            return vr;
        }

        [Fact]
        public void RunAgainstRow_GivesTheRowsEnd()
        {
            DataTable table;
            List<string> schema, mapping;
            VisiruleAnalyzer vr = RunExample(out table, out schema, out mapping);

            DataTable result = vr.runAgainstRow(table.Rows[1], schema, mapping);
            Assert.Equal(1, result.Rows.Count);
            Assert.Equal("Medium risk", result.Rows[0]["result"]);

            // an empty cell is a value too; with no mapping no question is answered;
            // a goal that doesn't parse is an error
            table.Rows[1]["name"] = System.DBNull.Value;
            Assert.Equal("Medium risk", vr.runAgainstRow(table.Rows[1], schema, mapping).Rows[0]["result"]);
            Assert.Equal("FAIL", vr.runAgainstRow(table.Rows[1], schema, new List<string>()).Rows[0]["result"]);
            Assert.StartsWith("ERROR ",
                (string)vr.runAgainstRow(table.Rows[1], schema, new List<string> { "how_old = " }).Rows[0]["result"]);
        }

        [Fact]
        public void VisiruleImage_DrawsChartAndPaths()
        {
            DataTable table;
            List<string> schema, mapping;
            Bitmap image = (Bitmap)RunExample(out table, out schema, out mapping).visiruleImage();

            Assert.Equal(360 + 15, image.Width);
            Assert.Equal(280 + 15, image.Height);
            // inside the start box
            Assert.Equal(Color.FromArgb(85, 255, 28).ToArgb(), image.GetPixel(153, 13).ToArgb());
            // between the start and question boxes, beside their link: only the path
            // that half the runs took is that wide
            Assert.NotEqual(Color.AliceBlue.ToArgb(), image.GetPixel(206, 65).ToArgb());
            Assert.Equal(Color.AliceBlue.ToArgb(), image.GetPixel(212, 65).ToArgb());
        }

        [Fact]
        public void VisiruleImage_NoChartGivesNull()
        {
            VisiruleAnalyzer vr = new VisiruleAnalyzer();
            vr.loadFiles(Path.Combine(Path.GetTempPath(), "no-such-chart.pl"));
            Assert.Null(vr.visiruleImage());
        }
    }
}
