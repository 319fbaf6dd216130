/*
 * Reads contacts through TDatasourceTrengo, configured by the JSON settings in the first argument,
 * and prints them as a tab-separated table: a header of field labels, then rows fetched ten at a
 * time until GetRows reports no more. Log and progress lines go to standard error, so standard
 * output holds only the table. Any exception, including a missing argument, prints its message and
 * exits with 1.
 */
using RUCS2017DatasourceTrengo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TrengoImport
{
    public static class TProgram
    {
        private const int cRequestSize = 10;

        public static int Main(string[] aArgs)
        {
            var datasource = new TDatasourceTrengo();
            datasource.LogEvent += (aLevel, aMessage) => Console.Error.WriteLine($"{aLevel}: {aMessage}");
            datasource.ProgressInfoEvent += (aStatus, aIndex, aTotal) => Console.Error.WriteLine($"{aStatus}: {aIndex}");
            try
            {
                datasource.Initialize(aArgs[0], true);
                Console.WriteLine(string.Join("\t", datasource.Fields.Select(aField => aField.FieldLabel)));

                var index = 0;
                bool more;
                do
                {
                    var rows = new List<string[]>();
                    // index is passed by ref so the datasource can carry its position from one
                    // call to the next.
                    more = datasource.GetRows(ref index, cRequestSize, null, rows);
                    rows.ForEach(aRow => Console.WriteLine(string.Join("\t", aRow)));
                }
                while (more);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
