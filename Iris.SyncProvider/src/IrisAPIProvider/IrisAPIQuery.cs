/*
 * Runs a SELECT text against the Iris API. The constructor splits the text into tokens. Execute
 * then checks the SELECT and FROM tokens and downloads the named table as DataTable XML. It drops
 * the rows that the CriteriaParser's Where does not satisfy, then narrows the result to the listed
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace Iris.SyncProvider.IrisAPIProvider
{
    /// <summary>
    /// Runs "SELECT columns FROM table [WHERE ...]" against the Iris API: the table is fetched as
    /// DataTable XML and filtered here by CriteriaParser, since the portal serves whole tables.
    /// </summary>
    public class IrisAPIQuery
    {
        /// <summary>
        /// A command text that cannot be run.
        /// </summary>
        public class QueryException : Exception
        {
            public QueryException(string message)
                : base(message)
            {
            }
        }

        private readonly IrisAPIConnection _connection;
        private readonly List<string> _tokens;
        private readonly DbParameterCollection _parameters;

        public IrisAPIQuery(IrisAPIConnection connection, string commandText, DbParameterCollection parameters)
        {
            _connection = connection;
            _parameters = parameters;
            // A null separator array splits on any whitespace. For example, "SELECT a, b FROM T"
            // gives SELECT, a,, b, FROM and T. A null text gives no tokens, and Execute then
            // throws.
            _tokens = (commandText ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public DataTable Execute()
        {
            int from = _tokens.FindIndex(tk => tk.Equals("FROM", StringComparison.OrdinalIgnoreCase));
            // from < 2 demands at least one column token before FROM, so "SELECT FROM T" (from =
            // 1) throws.
            if (from < 2 || from + 1 >= _tokens.Count || !_tokens[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase))
                throw new QueryException("Expected SELECT columns FROM table: " + string.Join(" ", _tokens));

            string tableName = _tokens[from + 1];
            DataTable table = new DataTable();
            using (StringReader reader = new StringReader(_connection.Download("tables/" + Uri.EscapeDataString(tableName))))
            {
                table.ReadXml(reader);
            }

            CriteriaParser parser = new CriteriaParser(_tokens, _parameters);
            parser.Parse();
            // Select() returns a separate array of rows, so removing rows from the table during
            // the loop is allowed.
            foreach (DataRow row in table.Select())
            {
                if (!CriteriaParser.CriteriaItem.IsSatisfied(parser.Where, row))
                    table.Rows.Remove(row);
            }

            // Joins the column tokens and splits them on commas and spaces, so "a," and "b" become
            // a and b. ToTable keeps that order.
            string[] columns = string.Join(" ", _tokens.GetRange(1, from - 1)).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (columns.Length == 1 && columns[0] == "*")
                return table;
            return table.DefaultView.ToTable(tableName, false, columns);
        }
    }
}
