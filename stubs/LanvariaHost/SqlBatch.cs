// Stand-in for the Lanvaria server's SQL Server database: splits T-SQL text into batches and tokens.
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LanvariaHost
{
    /// <summary>An error SQL Server would report; its message goes back to the plug-in.</summary>
    class SqlError : Exception
    {
        public SqlError(string message) : base(message)
        {
        }
    }

    /// <summary>One token of a batch.</summary>
    class SqlToken
    {
        // 'w' name (Text: its last part in lower case, Value: as written), 'v' @variable (the same),
        // 's' string, 'n' number (Value: the string or the number, Text empty), 'p' punctuation.
        public char Kind;
        public string Text;
        public object Value;

        public SqlToken(char kind, string text, object value)
        {
            Kind = kind;
            Text = text;
            Value = value;
        }
    }

    /// <summary>A declared variable or a parameter of the call.</summary>
    class Variable
    {
        public Type Type;
        public object Value;

        public Variable(Type type, object value)
        {
            Type = type;
            Value = value;
        }
    }

    /// <summary>A value of an exec call or of a select list.</summary>
    class Arg
    {
        public string Name;    // "@p" of a named argument as written, or a select column's alias
        public string Param;   // the procedure parameter it is bound to (lower case, without @)
        public string Var;     // the @variable it was read from (lower case)
        public object Value;
        public Type Type;
        public bool Output;
    }

    /// <summary>Splits a text on GO lines and a batch into tokens.</summary>
    static class SqlBatch
    {
        static readonly Regex GoLine = new Regex(@"^\s*go\s*$", RegexOptions.IgnoreCase);

        /// <summary>The batches of a text, as SQL Server tools split it; blank batches are left out.</summary>
        public static ArrayList Split(string text)
        {
            ArrayList batches = new ArrayList();
            StringBuilder batch = new StringBuilder();
            foreach (string line in (text ?? "").Split('\n'))
            {
                if (GoLine.IsMatch(line))
                {
                    AddBatch(batches, batch);
                }
                else
                {
                    batch.Append(line).Append('\n');
                }
            }
            AddBatch(batches, batch);
            return batches;
        }

        static void AddBatch(ArrayList batches, StringBuilder batch)
        {
            if (batch.ToString().Trim().Length > 0) batches.Add(batch.ToString());
            batch.Length = 0;
        }

        /// <summary>The tokens of one batch; comments are skipped.</summary>
        public static ArrayList Tokenize(string s)
        {
            ArrayList tokens = new ArrayList();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '-' && At(s, i + 1) == '-')
                {
                    i = s.IndexOf('\n', i);
                    if (i < 0) i = s.Length;
                }
                else if (c == '/' && At(s, i + 1) == '*')
                {
                    i = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = i < 0 ? s.Length : i + 2;
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && At(s, i + 1) == '\''))
                {
                    i = s.IndexOf('\'', i) + 1;
                    StringBuilder sb = new StringBuilder();
                    while (true)
                    {
                        if (i >= s.Length) throw new SqlError(string.Format("Unclosed quotation mark after the character string '{0}'.", sb));
                        if (s[i] == '\'')
                        {
                            if (At(s, i + 1) != '\'') break;
                            i++;
                        }
                        sb.Append(s[i++]);
                    }
                    i++;
                    tokens.Add(new SqlToken('s', "", sb.ToString()));
                }
                else if (c == '@')
                {
                    int start = i++;
                    while (IsWordChar(At(s, i))) i++;
                    string name = s.Substring(start, i - start);
                    tokens.Add(new SqlToken('v', name.ToLowerInvariant(), name));
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(s, i + 1))))
                {
                    int start = i;
                    while (char.IsDigit(At(s, i)) || At(s, i) == '.') i++;
                    string text = s.Substring(start, i - start);
                    long whole;
                    double real;
                    object number;
                    if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out whole))
                        number = whole <= int.MaxValue ? (object)(int)whole : whole;
                    else if (double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out real))
                        number = real;
                    else
                        throw new SqlError(string.Format("Incorrect syntax near '{0}'.", text));
                    tokens.Add(new SqlToken('n', "", number));
                }
                else if (IsWordStart(c) || c == '[')
                {
                    // A name, possibly [bracketed] and dotted (dbo.X, [db]..X): its last part is kept.
                    string last = null;
                    while (true)
                    {
                        string part = ReadPart(s, ref i);
                        if (part != null) last = part;
                        if (At(s, i) != '.') break;
                        while (At(s, i) == '.') i++;
                    }
                    tokens.Add(new SqlToken('w', last.ToLowerInvariant(), last));
                }
                else
                {
                    tokens.Add(new SqlToken('p', c.ToString(), c.ToString()));
                    i++;
                }
            }
            return tokens;
        }

        static string ReadPart(string s, ref int i)
        {
            int start = i;
            if (At(s, i) == '[')
            {
                StringBuilder sb = new StringBuilder();
                for (i++; i < s.Length; i++)
                {
                    if (s[i] == ']')
                    {
                        if (At(s, i + 1) != ']') break;
                        i++;
                    }
                    sb.Append(s[i]);
                }
                i++;
                return sb.ToString();
            }
            if (!IsWordStart(At(s, i))) return null;
            while (IsWordChar(At(s, i))) i++;
            return s.Substring(start, i - start);
        }

        static char At(string s, int i)
        {
            return i < s.Length ? s[i] : '\0';
        }

        static bool IsWordStart(char c)
        {
            return char.IsLetter(c) || c == '_' || c == '#';
        }

        static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '@' || c == '$';
        }
    }
}
