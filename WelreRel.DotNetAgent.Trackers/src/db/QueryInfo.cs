/*
 * Derives a normalised SQL string, an operation and a table or object name from a command's text.
 * CreateQueryInfo handles stored procedures directly: the raw text becomes both Sql and Table.
 * Other text goes to QueryParser.ParseQuery, which collapses whitespace and applies a regex chosen
 * by the first keyword. For recognised statements that are not parameterised, GetMaskedSql then
 * replaces string and numeric literals with "?". IsQueryNormal reports whether an operation or
 * table was recovered, and RemoveLiterals is a separate, regex-based masking routine.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.Trackers.db;
using System.Data;
using System.Text.RegularExpressions;

namespace WelreRel.DotNetAgent.Trackers.db
{
    /// <summary>
    /// The class for collecting basic info about the query and to create a sql query by replacing the parameters with ?
    /// </summary>
    public class QueryInfo : IQueryInfo
    {
        

        private class QueryParser
        {
            
            #region PUBLIC AND PRIVATE API

            /// <summary>
            /// Parses the query and extracts the operation(Create, Drop, Alter), Table Name and Operation
            /// </summary>
            /// <param name="stringToMatch"></param>
            /// <returns></returns>
            public static string[] ParseQuery(String stringToMatch)
            {
                // Splits on spaces and line breaks but not tabs, dropping empty entries. The
                // tokens are then rejoined with single spaces, so "SELECT  *\r\nFROM t" becomes
                // "SELECT * FROM t " with a trailing space. Empty or whitespace-only input leaves
                // no tokens and returns null.
                string[] querySplit = stringToMatch.Split(new string[] { " ", "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);


                if (querySplit.Length > 0)
                {
                    System.Text.StringBuilder buff = new System.Text.StringBuilder();
                    foreach (string str in querySplit)
                    {
                        buff.Append(str);
                        buff.Append(" ");
                    }

                    string query = buff.ToString();

                    // The first token is lowercased to choose the regex. Recognised keywords
                    // return a three-element array (sql, operation, name); any other keyword
                    // returns a one-element array.
                    switch (querySplit[0].ToLower())
                    {
                        case "insert":
                        case "update":
                        case "delete":
                        case "select":

                            // Group 2 is the verb and group 4 is the first name after the earliest
                            // FROM or INTO. For example, "select a from dbo.T1 where x=1 " gives
                            // "select" and "dbo.T1".
                            Regex regex = new Regex("^(\\s|\\t|\\n)*(select|insert|update|delete).*?\\s+(from|into)\\s+([^\\s,();]*).*",
                                          RegexOptions.IgnoreCase);

                            Match match = regex.Match(query);
                            string operation = match.Groups[2].Value;
                            string tablename = null;

                            if (match.Groups.Count >= 4)
                            {
                                tablename = match.Groups[4].Value;
                            }
                            // UPDATE, and DELETE without FROM, have no FROM or INTO, so the name
                            // is taken right after the verb. For example, "update T1 set a=1 "
                            // gives "update" and "T1".
                            if (string.IsNullOrEmpty(tablename))
                            {
                                if (querySplit[0].ToLower() == "update" || querySplit[0].ToLower() == "delete")
                                {
                                    regex = new Regex("^(\\s|\\t|\\n)*(update|delete)\\s+([^\\s,(;]*).*",
                                          RegexOptions.IgnoreCase);

                                    match = regex.Match(query);
                                    operation = match.Groups[2].Value;
                                    tablename = match.Groups[3].Value;
                                }
                            }

                            string[] info1 = new string[3];
                            info1[0] = query;
                            info1[1] = operation;
                            info1[2] = tablename;
                            return info1;

                        case "create":
                        case "drop":

                            // Here the third field is the object kind, not its name. "create table
                            // Foo (id int) " gives Table "table", and kinds outside the three
                            // listed, such as "create index", leave both fields empty.
                            regex = new Regex("^(\\s|\\t|\\n)*(create|drop)\\s+(procedure|database|table).*",
                                          RegexOptions.IgnoreCase);

                            match = regex.Match(query);
                            operation = match.Groups[2].Value;
                            tablename = match.Groups[3].Value;
                            string[] info2 = new string[3];
                            info2[0] = query;
                            info2[1] = operation;
                            info2[2] = tablename;
                            return info2;

                        case "alter":

                            // The third field is the token after ALTER, so "alter table T1 " gives
                            // Table "table".
                            regex = new Regex("^(\\s|\\t|\\n)*(alter)\\s+([^\\s]*).*",
                                          RegexOptions.IgnoreCase);

                            match = regex.Match(query);
                            operation = match.Groups[2].Value;
                            tablename = match.Groups[3].Value;
                            string[] info3 = new string[3];
                            info3[0] = query;
                            info3[1] = operation;
                            info3[2] = tablename;
                            return info3;
                        default:
                            
                            // Statements such as EXEC end up here. CreateQueryInfo then stores
                            // this text unmasked, with no operation or table.
                            string[] info = new string[1];
                            info[0] = query;
                            return info;
                    }
                }
                return null;
            }

            /// <summary>
            /// Linear, case-sensitive exact match; returns -1 when no token equals p.
            /// </summary>
            private static int FindIndex(string[] querySplit, string p)
            {
                for (int i = 0; i < querySplit.Length; i ++)
                {
                    if (querySplit[i] == p)
                    {
                        return i;
                    }
                }
                return -1;
            }

            #endregion


        }

        #region PROPERTIES

        public string Sql { get; private set; }
        public string Table { get; private set; }
        public string Operation { get; private set; }
        /// <summary>
        /// Stored procedures always pass, because their Operation is "storedprocedure". One-element
        /// parse results and failed regex matches, which leave empty strings, give false.
        /// </summary>
        public bool IsQueryNormal {
            get
            {
                return !String.IsNullOrEmpty(Operation) || !String.IsNullOrEmpty(Table);
            }
        }
        #endregion


        #region PUBLIC AND PRIVATE API      

        /// <summary>
        /// Creates a QueryInfo object that holds only the sql.
        /// </summary>
        /// <param name="sql"></param>
        public QueryInfo(string sql) : this(sql, null, null)
        {
        }

        /// <summary>
        /// Returns null when ParseQuery returns null. Stored-procedure text skips parsing and
        /// masking whatever the value of parameterised.
        /// </summary>
        public static QueryInfo CreateQueryInfo(String query, CommandType commandType, bool parameterised)
        {
            QueryInfo queryInfo = null;
            if(commandType == CommandType.StoredProcedure)
            {
               queryInfo = new QueryInfo(query, "storedprocedure", query);
                return queryInfo;
            }
            String[] info = QueryParser.ParseQuery(query);
            if (info != null)
            {              
                // Three-element results come from the recognised keywords. Only these get the
                // optional masking.
                if (info.Length >= 2)
                {
                    string sql = info[0];
                    // A parameterised command carries no literals; other SQL has its literals
                    // masked.
                    if (!parameterised)
                    {
                        sql = GetMaskedSql(sql);
                    }
                    queryInfo = new QueryInfo(sql, info[1], info[2]);
                }
                else if (info.Length == 1)
                {
                    queryInfo = new QueryInfo(info[0], null, null);
                }
            }

            return queryInfo;
        }

        #endregion


        #region PRIVATE API

        /// <summary>
        /// Creates a QueryInfo object that contains the sql, operation and table.
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="operation"></param>
        /// <param name="table"></param>
        private QueryInfo(string sql,string operation,string table)
        {
            this.Sql = sql;
            this.Operation = operation;
            this.Table = table;
            
        }

        /// <summary>
        /// Replaces each quoted run with "?" and each "=" followed by digits with "=?". For
        /// example, "a='x' and b=12" becomes "a=? and b=?", while "b = 12", with a space, keeps its
        /// number.
        /// </summary>
        public static string RemoveLiterals(string query)
        {
            Regex[] patterns = { new Regex("'(.*?[^'])??'" ,RegexOptions.IgnoreCase), new Regex("\"(.*?[^\"])??\"",RegexOptions.IgnoreCase) };

            Regex digitPattern = new Regex(@"=\d+",RegexOptions.IgnoreCase);
            string replaceWith = "?";
            string replaceWith2 = "=" + replaceWith;


            string replaced = query;
            foreach (Regex pattern in patterns)
            {
                replaced = pattern.Replace(replaced, replaceWith);
            }
            replaced = digitPattern.Replace(replaced, replaceWith2);           
                  
            

            return replaced;
        }

        private static string GetMaskedSql(String sql)
        {
            if (sql == null)
            {
                return null;
            }

            System.Text.StringBuilder sbuff = new System.Text.StringBuilder();
            int end = sql.Length;
            for (int i = 0; i < end; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '"')
                {
                    char c1 = c;
                    sbuff.Append('?');
                    // Scanning resumes after the opening quote. A doubled quote ('') closes the
                    // literal and opens a new one, so "'it''s'" becomes "??".
                    i++;
                    while (i < end)
                    {
                        c = sql[i];
                        if (c == '\\' && i < end - 1)
                        {
                            i++;
                        }
                        else if (c == c1)
                        {
                            break;
                        }
                        i++;
                    }
                    // An unterminated literal consumes the rest of the text. Otherwise i rests on
                    // the closing quote, and the loop's increment moves past it.
                    if (i >= end)
                    {
                        break;
                    }
                    continue;
                }
                // A dot starts a number only when a digit follows, so ".5" becomes "?" while a
                // lone "." is copied.
                if (Char.IsDigit(c) || (c == '.' && i < end - 1 && Char.IsDigit(sql[i + 1])))
                {
                    sbuff.Append('?');
                    while (i < end)
                    {
                        c = sql[i];
                        if (!Char.IsDigit(c) && c != '.')
                        {
                            break;
                        }
                        i++;
                    }
                    if (i >= end)
                    {
                        break;
                    }
                    // Steps back one position, because the loop's increment would otherwise skip
                    // the character that ended the number.
                    i--;
                    continue;
                }
                if (!Char.IsLetter(c) && c != '_')
                {
                    sbuff.Append(c);
                    continue;
                }
                while (i < end)
                {
                    c = sql[i];
                    if (!Char.IsLetter(c) && c != '_' && !Char.IsDigit(c))
                    {
                        break;
                    }
                    sbuff.Append(c);
                    i++;
                }
                if (i >= end)
                {
                    break;
                }
                // Steps back for the same reason, so the character that ended the identifier is
                // handled on the next pass.
                i--;
            }

            return sbuff.ToString();
        }
        #endregion
    }
}
