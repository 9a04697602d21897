/*
 * Tests DataRows against a simple WHERE clause that arrives as a token list. The constructor drops
 * empty tokens. Parse then writes each parameter's value into the token that holds its name, and
 * cuts the tokens after WHERE into column/operator/value items, one every four tokens. Callers
 * read HasCriteria and Where after Parse, then pass Where to CriteriaItem.IsSatisfied for each
 * row.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Iris.SyncProvider.IrisAPIProvider
{
    public class CriteriaParser
    {
        private readonly DbParameterCollection _parameters;
        private readonly IList<string> _tokens;

        public CriteriaParser(IEnumerable<string> tokens, DbParameterCollection parameters)
        {
            _parameters = parameters;
            // Empty tokens are removed before any position is counted, so blank entries from
            // splitting cannot shift the four-token stride.
            _tokens = tokens.Where(tk => tk != "").ToList();

            Where = new List<CriteriaItem>();
        }

        public bool HasCriteria { get; private set; }

        public IList<CriteriaItem> Where
        {
            get; private set;
        }

        public void Parse()
        {
            // Only the all-uppercase or all-lowercase keyword is recognised; a token such as
            // "Where" leaves HasCriteria false and Where empty.
            if( _tokens.Contains("WHERE") || _tokens.Contains("where") )
            {
                if( _parameters.Count > 0 )
                {
                    // Parameters are substituted before extraction, because each CriteriaItem
                    // copies token text and would otherwise hold the parameter name instead of its
                    // value.
                    ReplaceParameters();
                }

                ExtractWhereClause();

                HasCriteria = Where.Count > 0;

                return;
            }

            HasCriteria = false;
        }

        private void ReplaceParameters()
        {
            for(int i = 0; i < _parameters.Count; i++)
            {
                DbParameter param = _parameters[i];

                // Only the first token equal to the parameter name is replaced.
                int index = _tokens.IndexOf(param.ParameterName);

                // An empty value becomes an empty token, which equals an empty column. The token
                // still exists, so the four-token stride stays aligned.
                if (string.IsNullOrEmpty(param.Value.ToString()))
                {
                    _tokens[index] = string.Empty;
                }
                else
                {
                    _tokens[index] = param.Value.ToString();
                }
            }
        }

        private void ExtractWhereClause()
        {
            // When both spellings are present, the uppercase keyword is used.
            int index = _tokens.IndexOf("WHERE");

            if( index < 0 )
            {
                index = _tokens.IndexOf("where");
            }

            // With tokens WHERE, A, =, 1, AND, B, >, 2, index is 0, so items start at 1 (A = 1)
            // and 5 (B > 2). The fourth token of each group, here AND, is never read.
            for(int i = index + 1; i < _tokens.Count; i += 4)
            {
                Where.Add(new CriteriaItem(_tokens, i));
            }

            if (Where.Count == 0)
            {
                // Reached when WHERE is the last token, so the loop never runs.
                throw new IrisAPIQuery.QueryException(Properties.Resources.IrisSQLWhereClauseIsEmpty);
            }
        }

        public struct CriteriaItem
        {
            public string ColumnName;
            public string Operator;
            public string Value;

            /// <summary>
            /// Reads the three tokens starting at index as column, operator and value.
            /// </summary>
            public CriteriaItem(IList<string> tokens, int index)
            {
                ColumnName = tokens[index];
                Operator = tokens[index + 1];
                Value = tokens[index + 2];
            }

            public System.DateTime ToDateTime()
            {
                return System.Convert.ToDateTime(Value);
            }
            
            public int ToInt()
            {
                return System.Convert.ToInt32(Value);
            }

            public bool ToBool()
            {
                return System.Convert.ToBoolean(Value);
            }

            /// <summary>
            /// Every item must hold, which joins the items with AND. An empty list yields true.
            /// </summary>
            public static bool IsSatisfied(IEnumerable<CriteriaItem> criteriaItems, DataRow row)
            {
                foreach( CriteriaItem c in criteriaItems )
                {
                    if( !c.IsSatisfied(row) )
                    {
                        return false;
                    }
                }

                return true;
            }

            public bool IsSatisfied(DataRow row)
            {
                object value = row[ColumnName];

                System.DateTime dateTime;
                int number;

                // Only "=", "<" and ">" are handled. Any other operator makes the row fail.
                switch( Operator )
                {
                    case "=":
                        // A DBNull column counts as equal to any value.
                        if (System.Convert.IsDBNull(value))
                        {
                            return true;
                        }
                        else if (value is bool)
                        {   
                            // Value must read as "True" or "False" in any letter case; other text
                            // makes Convert.ToBoolean throw.
                            return System.Convert.ToBoolean(value) == ToBool();
                        }
                        else if (value is int && int.TryParse(value.ToString(), out number))
                        {
                            return number == ToInt();
                        }

                        // The fallback compares text with the string == operator, so case and
                        // exact formatting must match.
                        return Value == value.ToString();

                    case "<":
                        if (value is System.DateTime)
                        {
                            // The column value goes through ToString and TryParse, and Value
                            // through Convert.ToDateTime, so both are read with the current
                            // culture.
                            if (System.DateTime.TryParse(value.ToString(), out dateTime))
                            {
                                return System.DateTime.Compare(dateTime, ToDateTime()) == -1;
                            }

                            return false;
                        }
                        else if (value is int)
                        {
                            if (int.TryParse(value.ToString(), out number))
                            {
                                return number < ToInt();
                            }

                            return false;
                        }
                        // Columns that are neither DateTime nor int are compared as text, so "10"
                        // sorts before "9".
                        return string.Compare(value.ToString(), Value) == -1;

                    case ">":
                        if (value is System.DateTime)
                        {
                            if (System.DateTime.TryParse(value.ToString(), out dateTime))
                            {
                                return System.DateTime.Compare(dateTime, ToDateTime()) == 1;
                            }

                            return false;
                        }
                        else if (value is int)
                        {
                            if (int.TryParse(value.ToString(), out number))
                            {
                                return number > ToInt();
                            }

                            return false;
                        }
                        return string.Compare(value.ToString(), Value) == 1;
                }

                //Operador inválido
                return false;
            }
        }
    }
}
