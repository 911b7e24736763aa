/*
 * Runs a Visirule decision model in the shared Prolog engine and draws the model as a picture.
 * Every query goes through callOneGoal or through IntServer's initGoal, callGoal and exitGoal
 * cycle. Replies are read by their first character: 'E' and 'F' are treated as error and failure,
 * and 'T' keeps an enumeration going. Fields follow the first eight characters and are separated
 * by U+0002. runRow turns one DataRow into a runagainstrow goal, runAgainstTable and runAgainstRow
 * store its reply in a result column, and visiruleImage draws the paths, links and nodes the model
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Data;
using System.Drawing.Drawing2D;

namespace executeLPA
{
    public class VisiruleAnalyzer
    {

        private IntServer vr;

        /// <summary>
        /// Converts hue, saturation and value, each expected in 0..1, to a Color with the given
        /// alpha. Channels are truncated, not rounded.
        /// </summary>
        public static Color ColorFromHSV(double h, double s, double v, int alpha)
        {
            double r = 0;
            double g = 0;
            double b = 0;
            
            double hh = 0;
            double p = 0;
            double q = 0;
            double t = 0;

            if (s == 0)
            {
                r = v;
                g = v;
                b = v;
            }
            else
            {
                // The hue circle is split into six sectors, and h equal to 1 wraps to sector 0.
                // Example: h=0.5, s=1, v=1 gives hh=3, i=3 and ff=0, so p=0, q=1, t=0 and the
                // colour is (0,255,255). A hue above 1 gives a sector over 5, no case matches, and
                // the colour stays black.
                hh = ((6.0 * h) == 6.0) ? 0.0 : (6.0 * h);
                var i = (int)hh;

                var ff = hh - Math.Floor(hh);
                p = v * (1.0 - s);
                q = v * (1.0 - (s * ff));
                t = v * (1.0 - (s * (1.0 - ff)));

                switch (i)
                {
                    case 0:
                        r = v;
                        g = t;
                        b = p;
                        break;

                    case 1:
                        r = q;
                        g = v;
                        b = p;
                        break;

                    case 2:
                        r = p;
                        g = v;
                        b = t;
                        break;

                    case 3:
                        r = p;
                        g = q;
                        b = v;
                        break;

                    case 4:
                        r = t;
                        g = p;
                        b = v;
                        break;

                    case 5:
                        r = v;
                        g = p;
                        b = q;
                        break;
                }
            }
            return Color.FromArgb(alpha, (int)(r * 255), (int)(g * 255), (int)(b * 255));
        }

        /// <summary>
        /// Converts hue, saturation and lightness in 0..1 to a Color. Example: h=0, s=1, l=0.5
        /// gives temp2=1 and temp1=0, so red is 1, green 0 and blue about 0, which yields
        /// (255,0,0).
        /// </summary>
        public static Color ColorFromHSL(double h, double s, double l, int alpha)
        {
            var r = 0.0;
            var g = 0.0;
            var b = 0.0;
            var temp2 = 0.0;
            var temp1 = 0.0;
            if (s == 0)
            {
                r = g = b = l;
            }
            else
            {
                temp2 = l < 0.5 ? l * (1 + s) : l + s - l * s;

                temp1 = 2 * l - temp2;
                r = hueToRgb(temp1, temp2, h + (1.0f / 3));
                g = hueToRgb(temp1, temp2, h);
                b = hueToRgb(temp1, temp2, h - (1.0f / 3));
            }

            return Color.FromArgb(alpha, (int)(r * 255), (int)(g * 255), (int)(b * 255));
        }

        /// <summary>
        /// Wraps t by one turn into 0..1. The result then ramps from p up to q over the first
        /// sixth, holds at q up to one half, ramps back down until two thirds and stays at p after
        /// that.
        /// </summary>
        static double hueToRgb(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0f / 6) return p + (q - p) * 6 * t;
            if (t < 1.0 / 2) return q;
            if (t < 2.0f / 3) return p + (q - p) * (2.0f / 3 - t) * 6;
            return p;
        }

        /// <summary>
        /// Loads the engine through the shared IntServer with a 256000 buffer, then loads the
        /// loader library and writes its reply to debug output. Because IntServer is a singleton,
        /// every analyzer uses the same engine.
        /// </summary>
        public VisiruleAnalyzer()
        {
            vr = IntServer.Instance;
            vr.loadProlog("", 256000);
            Debug.WriteLine(callOneGoal("ensure_loaded(prolog(loader))"));
        }

        /// <summary>
        /// Halting also clears the id of the shared IntServer, which affects every other analyzer,
        /// since they all use that one instance.
        /// </summary>
        ~VisiruleAnalyzer()
        {
            vr.haltProlog();
        }

        public string loadFiles(string filename) 
        {
            List<string> args = new List<string>();

            args.Add(prolog.atom(filename));

            string filepath = System.IO.Path.GetDirectoryName(filename);

            //set operating directory 
            callOneGoal("setfilepath(" + prolog.atom(filepath) + "). ");            
            return callOneGoal(prolog.term("load_model", args));
        }        

        /// <summary>
        /// An 'E' or 'F' reply gives an empty list. Any other reply has its fields after the
        /// eight-character prefix split on U+0002, one question per field.
        /// </summary>
        public List<string> getQuestions()
        {
            String data = callOneGoal("get_questions");
            if (data[0] == 'E' || data[0] == 'F')
            {
                return new List<string>();
            }
            data = data.Substring(8);
            string[] questions = data.Split('\u0002');
            
            List<string> problem_list = new List<string>();
            foreach (string it in questions)
            {
                problem_list.Add(it);
            }

            return problem_list;
        }

        public DataTable runAgainstTable(DataTable input, List<string> schema, List<string> mapping)
        {
            callOneGoal("init_path");

            // Clone copies only the columns, so each input row is imported and then gets its reply
            // in the added result column. rownum follows the import order, so row n of results
            // matches row n of input.
            DataTable results = input.Clone();
            results.TableName = "RunAgainstTable";
            results.Columns.Add("result", typeof(string));
            int rownum = 0;
            foreach (DataRow row in input.Rows)
            {
                string result = runRow(row, schema, mapping);

                results.ImportRow(row);
                results.Rows[rownum++].SetField<string>("result", result);
            }
            // AcceptChanges marks the imported and edited rows as unchanged, so the returned table
            // carries no pending edits.
            results.AcceptChanges();

            return results;
        }

        public DataTable runAgainstRow(DataRow row, List<string> schema, List<string> mapping)
        {
            callOneGoal("init_path");
            string result = runRow(row, schema, mapping);

            // The row is imported before the result column is added, so the new column starts as
            // DBNull for that row and is filled right after.
            DataTable results = row.Table.Clone();
            results.TableName = "RunAgainstRow";
            results.ImportRow(row);
            results.Columns.Add("result", typeof(string));
            results.Rows[0].SetField<string>("result", result);
            results.AcceptChanges();

            return results;
        }

        /// <summary>
        /// Builds a bitmap by asking the engine for the size and then enumerating paths, links and
        /// nodes in that order, so nodes are painted over links and links over paths. Returns null
        /// if the size query gives an 'E' or 'F' reply.
        /// </summary>
        public System.Drawing.Image visiruleImage()
        {

            // Sets the arrow end cap on the shared static link pen, so every later use of that pen
            // carries it.
            vr_properties.link.CustomEndCap = vr_properties.arrowcap;

            string data = callOneGoal("get_size");
            
            if (data[0] == 'E' || data[0] == 'F')
            {
                return (null);
            }

            string[] msg = data.Substring(8).Split('\u0002');
            // The first two fields are width and height, and 15 pixels are added to each. For
            // example, "300" and "200" give a 315 by 215 bitmap.
            int x = 15 + int.Parse(msg[0]);
            int y = 15 + int.Parse(msg[1]);

            Bitmap image = new Bitmap(x, y);

            using (Graphics g = Graphics.FromImage(image))
            {

                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                g.Clear(vr_properties.canvas);


                vr.initGoal("get_path. ");
                string response = vr.callGoal();

                // Each reply starting with 'T' is one path, and callGoal is called again for the
                // next one. exitGoal then closes this goal before the next goal is opened.
                while (response[0] == 'T')
                {
                    List<PointF> pt = new List<PointF>();

                    // The first field is a value, and the remaining fields are x,y pairs of
                    // points.
                    string[] path = response.Substring(8).Split('\u0002');

                    double value = double.Parse(path[0]);

                    for (int j = 1; j < path.Length; j = j + 2)
                    {
                        int a = int.Parse(path[j]);
                        int b = int.Parse(path[j + 1]);
                        pt.Add(new Point(a, b));
                    }

                    g.FillRectangle(System.Drawing.Brushes.White, 0, 0, 1, 1);
                    // Any drawing error is ignored, and the loop moves on to the next path.
                    try
                    {
                        // Hue falls linearly toward 0 as the value rises to 1, and the pen width
                        // is 30 times the value; for example, 0.5 gives a width of 15. Alpha 128
                        // keeps overlapping paths half transparent.
                        double hue = (1 - value) * .68055555555555558;
                        Color col = ColorFromHSV(hue, 1, 1, 128);
                        Pen pth = new Pen(col, 30f * (float)value);
                        pth.StartCap = LineCap.Flat;
                        pth.EndCap = LineCap.Flat;
                        g.DrawLines(pth, pt.ToArray());
                        pth.Dispose();
                    }
                    catch
                    {
                    }

                    response = vr.callGoal();
                }

                vr.exitGoal();

                vr.initGoal("get_link. ");
                string link_response = vr.callGoal();

                while (link_response[0] == 'T')
                {
                    string[] lnk = link_response.Substring(8).Split('\u0002');

                    int x1 = int.Parse(lnk[0]);
                    int y1 = int.Parse(lnk[1]);
                    int x2 = int.Parse(lnk[2]);
                    int y2 = int.Parse(lnk[3]);
                    // The fifth field picks the pen: 1 draws with the arrow-capped link pen, and
                    // any other value draws with the elbow pen.
                    int line_type = int.Parse(lnk[4]);

                    g.FillRectangle(System.Drawing.Brushes.White, 0, 0, 1, 1);
                    try
                    {
                        if (line_type == 1)
                        {
                            g.DrawLine(vr_properties.link, x1, y1, x2, y2);
                        }
                        else
                        {
                            g.DrawLine(vr_properties.elbow, x1, y1, x2, y2);
                        }
                    }
                    catch
                    {
                    }

                    link_response = vr.callGoal();
                }

                vr.exitGoal();

                vr.initGoal("get_node. ");
                string node_response = vr.callGoal();
                while (node_response[0] == 'T')
                {
                    string[] node = node_response.Substring(8).Split('\u0002');

                    int x1 = int.Parse(node[0]);
                    int y1 = int.Parse(node[1]);
                    int w = int.Parse(node[2]);
                    int h = int.Parse(node[3]);
                    // The node type in the fifth field selects its fill brush. An unknown type
                    // throws KeyNotFoundException, which is not caught here.
                    Brush fill = vr_properties.brsh[node[4]];
                    string label = node[5];

                    Rectangle rect = new Rectangle(x1, y1, w, h);

                    // freetext nodes get no box or outline, only their centered label.
                    if (node[4] != "freetext")
                    {
                        g.FillRectangle(fill, rect);
                        g.DrawRectangle(vr_properties.link, rect);
                    }

                    StringFormat stringFormat = new StringFormat();
                    stringFormat.LineAlignment = StringAlignment.Center;
                    stringFormat.Alignment = StringAlignment.Center;
                    g.DrawString(label, vr_properties.font, vr_properties.textBrush,
                        new RectangleF(x1, y1, w, h), stringFormat);
                    stringFormat.Dispose();

                    node_response = vr.callGoal();
                }

                vr.exitGoal();

            }

            return (image);

        }

        /// <summary>
        /// Builds a goal of the form runagainstrow([values], [column names], [mapping], 'run') for
        /// one row and turns the reply into a result string.
        /// </summary>
        private string runRow(DataRow row, List<string> schema, List<string> mapping)
        {
            List<string> args = new List<string>();

            List<string> quotedSchema = new List<string>();
            List<string> quotedMapping = new List<string>();
            List<string> quotedData = new List<string>();

            foreach (string item in schema)
            {
                quotedSchema.Add(prolog.atom(item));
            }

            // Mapping entries are added as given, without quoting, so each one must already be
            // valid Prolog text.
            foreach (string item in mapping)
            {
                quotedMapping.Add(item);
            }

            foreach (object field in row.ItemArray)
            {
                // all but numbers go in as atoms: strings, empty cells, booleans, dates
                TypeCode type = Type.GetTypeCode(field.GetType());
                // TypeCode values from SByte to Decimal are the numeric types, which are written
                // bare; everything else, including DBNull, is quoted. Example: ("oak", 3.5,
                // DBNull) becomes ['oak', 3.5, ''].
                if (type < TypeCode.SByte || type > TypeCode.Decimal)
                {
                    quotedData.Add(prolog.atom(field.ToString()));
                }
                else
                {
                    quotedData.Add(field.ToString());
                }
            }
            args.Add(prolog.lst(quotedData));
            args.Add(prolog.lst(quotedSchema));
            args.Add(prolog.lst(quotedMapping));
            args.Add(prolog.atom("run"));

            string d = prolog.term("runagainstrow", args);


            d = this.callOneGoal(d);

            string d_data;

            // An 'E' reply becomes "ERROR " plus the text after the eight-character prefix, and
            // 'F' becomes "FAIL". Any other reply is the text after the prefix.
            if (d[0] == 'E')
            {
                d_data = "ERROR " + d.Substring(8);
            }
            else
            {
                if (d[0] == 'F')
                {
                    d_data = "FAIL";
                }
                else
                {
                    d_data = d.Substring(8);
                }
            }

            return d_data;
        }

        public string getPaths()
        {          
            return callOneGoal("get_path . ");
        }

        /// <summary>
        /// Returns only the first solution of a goal: it adds the terminating " . ", opens the
        /// goal, makes one call and closes it. An 'E' reply from opening is returned as it is,
        /// without calling or closing.
        /// </summary>
        public string callOneGoal(string goal)
        {
            string x = vr.initGoal(goal + " . ");
            if (x[0] == 'E')
            {
                return x;
            }

            x = vr.callGoal();

            vr.exitGoal();
            return x;

        }

    // visirule image stuff below here
        private static class vr_properties
        {
            /// <summary>
            /// Fill brushes are keyed by the node type names that get_node replies carry. These
            /// brushes and the pens below are static and shared by every image.
            /// </summary>
            public static Dictionary<string, Brush> brsh = new Dictionary<string, Brush>() {
                {"start", new SolidBrush(Color.FromArgb(85, 255, 28))},
                {"end", new SolidBrush(Color.FromArgb(255, 0, 0))},
                {"expression", new SolidBrush(Color.FromArgb(255, 255, 255))},
                {"statement", new SolidBrush(Color.FromArgb(153, 204, 255))},
                {"code", new SolidBrush (Color.FromArgb(0, 204, 255))},
                {"freetext", new SolidBrush(Color.AliceBlue)},
                {"single_choice", new SolidBrush(Color.FromArgb(255, 255, 204))},
                {"multiple_choice", new SolidBrush(Color.FromArgb(255, 204, 153))},
                {"number_input", new SolidBrush(Color.FromArgb(204, 255, 153))},
                {"integer_input", new SolidBrush(Color.FromArgb(153, 204, 153))},
                {"name_input", new SolidBrush(Color.FromArgb(255, 153, 204))},
                {"set_input", new SolidBrush(Color.FromArgb(255, 204, 204))},
                {"elbow", new SolidBrush(Color.FromArgb(255, 0, 0))},
                {"continue", new SolidBrush(Color.FromArgb(255, 204, 0))}
            };
            public static Font font = SystemFonts.DefaultFont;
            public static Brush textBrush = new SolidBrush(System.Drawing.Color.Black);
            public static Color canvas = System.Drawing.Color.AliceBlue;
            public static Pen link = new Pen(System.Drawing.Color.Black, 0.5f);
            public static Pen elbow = new Pen(System.Drawing.Color.Black, 0.5f);
            public static AdjustableArrowCap arrowcap = new AdjustableArrowCap(5, 5);
        }
    }
}
