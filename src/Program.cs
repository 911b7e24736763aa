/*
 * Command-line entry point that runs a Prolog rule model over data and writes the answer to
 * results.txt in a fixed folder under the user's documents. In "processlpa" mode it reads a
 * DataTable serialized as XML, loads the model, runs each row through VisiruleAnalyzer and saves
 * the result table as XML with its schema. In "getQuestions" mode it loads a model and saves the
 * model's question list. Both modes share the static analyzer built at startup, and building it
 * also starts the Prolog engine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Data;

namespace executeLPA
{
    class Program
    {
        public static VisiruleAnalyzer vranalyzer;
        public static string LPADirectory = Environment.GetFolderPath(
            Environment.SpecialFolder.Personal) + "\\EMDS8_Projects\\Server\\LPA\\";

        /// <summary>
        /// Expects the mode first. processlpa then needs an XML file, a file of mapping lines and
        /// the model path, while getQuestions needs only the model path. With fewer than two
        /// arguments nothing happens.
        /// </summary>
        static void Main(string[] args)
        {
            String response = String.Empty;

            vranalyzer = new VisiruleAnalyzer();

            if (args.Length >= 2)
            {

                if (args[0] == "processlpa" && args.Length >= 4)
                {

                    response = File.ReadAllText(args[1]);
                    string[] paths = File.ReadAllLines(args[2]);
                    string model_directory = args[3];

                    if (!string.IsNullOrEmpty(response))
                    {
                        //write the xml string to a datatable                        
                        DataTable intable = ConvertXmlStringToDataTable(response);

                        // An empty XML file yields an empty table, so no model is loaded and no
                        // results file is written.
                        if (intable.Rows.Count > 0)
                        {
                            //load the model
                            LoadFiles(model_directory);

                            List<string> schema = new List<string>();
                            foreach (DataColumn column in intable.Columns)
                                schema.Add(column.ColumnName);

                            List<string> mapping = new List<string>(paths);

                            // Column names form the schema in table order, so they line up with
                            // the row values that runRow takes from ItemArray. The mapping lines
                            // are passed through unchanged.
                            DataTable lpa_ans = vranalyzer.runAgainstTable(
                                intable, schema, mapping);

                            StringWriter sw = new StringWriter();
                            // WriteXml needs a table name. runAgainstTable already sets one, so
                            // this only acts as a fallback.
                            if (string.IsNullOrEmpty(lpa_ans.TableName))
                                lpa_ans.TableName = "rTable";

                            lpa_ans.WriteXml(sw, XmlWriteMode.WriteSchema, true);

                            if (!Directory.Exists(LPADirectory))
                            {
                                Directory.CreateDirectory(LPADirectory);
                            }

                            if (File.Exists(LPADirectory + "results.txt")) File.Delete(LPADirectory + "results.txt");
                            File.WriteAllText(LPADirectory + "results.txt", sw.ToString());

                        }

                    }

                }
                if (args[0] == "getQuestions")
                {
                    string filepath = args[1];
                    vranalyzer.loadFiles(filepath);

                    List<string> question_list = vranalyzer.getQuestions();
                    string resp_data = string.Empty;

                    // Each question has its backticks replaced by spaces, is trimmed and is
                    // followed by ";;;". For example, two questions a and b give "a;;;b;;;", with
                    // a trailing separator.
                    foreach (string val in question_list) resp_data = resp_data + (val.Replace('`', ' ').Trim() + ";;;");

                    if (!Directory.Exists(LPADirectory))
                    {
                        Directory.CreateDirectory(LPADirectory);
                    }

                    if (File.Exists(LPADirectory + "results.txt")) File.Delete(LPADirectory + "results.txt");
                    File.WriteAllText(LPADirectory + "results.txt", resp_data);                    
                }
            }
        }

        /// <summary>
        /// Sets the Prolog working directory to the model's folder, then loads the model by its
        /// quoted path and returns the reply from the load.
        /// </summary>
        public static string LoadFiles(string filename)
        {
            List<string> args = new List<string>();

            args.Add(prolog.atom(filename));

            string filepath = System.IO.Path.GetDirectoryName(filename);

            //set operating directory 
            vranalyzer.callOneGoal("setfilepath(" + prolog.atom(filepath) + "). ");
            return vranalyzer.callOneGoal(prolog.term("load_model", args));
        }

        /// <summary>
        /// Parses an XML DataTable and gives it a primary key where possible. An empty string
        /// returns an empty table instead of throwing.
        /// </summary>
        public static DataTable ConvertXmlStringToDataTable(String s)
        {
            if (string.IsNullOrEmpty(s))
            {
                Debug.WriteLine("Big problem, no table");
                return new DataTable();
            }

            XmlReader sreader = XmlReader.Create(new StringReader(s));
            DataTable retval = new DataTable();
            try
            {
                retval.ReadXml(sreader);

                bool have_pk = false;
                // The key is the first column of the first constraint when that constraint is a
                // UniqueConstraint, otherwise the first column of the table. A failing cast, or a
                // column with duplicate values, is logged, and the table is returned without a
                // key.
                if (retval.PrimaryKey.Length < 1)
                {
                    // try and find the PK here
                    try
                    {
                        if (retval.Constraints.Count > 0)
                        {
                            retval.PrimaryKey = new DataColumn[] { ((UniqueConstraint)retval.Constraints[0]).Columns[0] };
                            have_pk = true;
                        }
                    }
                    catch (Exception e)
                    {
                        have_pk = false;
                        System.Diagnostics.Debug.WriteLine("Error setting pk via constraint: " + e.Message);
                    }

                    try
                    {
                        if (!have_pk)
                        {
                            retval.PrimaryKey = new DataColumn[] { retval.Columns[0] };
                        }
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Debug.WriteLine("Unable to set pk via first column: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures from ReadXml itself are logged and then rethrown to the caller.
                System.Diagnostics.Debug.WriteLine(e.Message);
                throw;
            }
            
            return retval;
        }
    }
}
