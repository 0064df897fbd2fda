// Stands in for SQL Server's T-SQL parser (first half): splits a T-SQL batch into tokens and parenthesised groups.
using System.Text;

namespace Microsoft.Data.SqlClient;

internal enum TokenKind { Word, Name, String, Number, Parameter, SystemVariable, Symbol }

internal abstract class Node
{
}

/// <summary>One token. For Name ([x] or "x") and String ('x' or N'x') the text is the unquoted value.</summary>
internal sealed class Token(TokenKind kind, string text) : Node
{
    public TokenKind Kind { get; } = kind;
    public string Text { get; } = text;

    public bool IsWord(string word) => Kind == TokenKind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsSymbol(string symbol) => Kind == TokenKind.Symbol && Text == symbol;
    public override string ToString() => Text;
}

/// <summary>Everything between a pair of parentheses.</summary>
internal sealed class Group(List<Node> items) : Node
{
    public List<Node> Items { get; } = items;
}

internal static class TSqlLexer
{
    private static readonly string[] TwoCharSymbols = ["<>", "!=", "<=", ">=", "!<", "!>", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "::"];

    /// <summary>Comments and whitespace are dropped; parentheses become nested groups.</summary>
    public static List<Node> Read(string sql)
    {
        var outer = new Stack<List<Node>>();
        var current = new List<Node>();
        var i = 0;

        while (i < sql.Length)
        {
            var c = sql[i];
            var next = i + 1 < sql.Length ? sql[i + 1] : '\0';

            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '-' && next == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
            }
            else if (c == '/' && next == '*')
            {
                i = SkipBlockComment(sql, i);
            }
            else if (c == '(')
            {
                outer.Push(current);
                current = new List<Node>();
                i++;
            }
            else if (c == ')')
            {
                if (outer.Count == 0) throw new NotSupportedException("Incorrect syntax near ')'.");
                var group = new Group(current);
                current = outer.Pop();
                current.Add(group);
                i++;
            }
            else if (c == '\'' || (c is 'N' or 'n' && next == '\''))
            {
                // The N is dropped, so N'x' and 'x' give the same token and the Unicode and
                // non-Unicode distinction SQL Server makes between them is lost.
                if (c != '\'') i++;
                current.Add(new Token(TokenKind.String, ReadQuoted(sql, ref i, '\'', '\'')));
            }
            else if (c == '[')
            {
                current.Add(new Token(TokenKind.Name, ReadQuoted(sql, ref i, '[', ']')));
            }
            else if (c == '"')
            {
                // Double-quoted text is always a name here, as under SQL Server's
                // QUOTED_IDENTIFIER ON; with that option OFF SQL Server reads it as a string.
                current.Add(new Token(TokenKind.Name, ReadQuoted(sql, ref i, '"', '"')));
            }
            else if (c == '@')
            {
                var start = i;
                i += next == '@' ? 2 : 1;
                while (i < sql.Length && IsWordChar(sql[i])) i++;
                current.Add(new Token(next == '@' ? TokenKind.SystemVariable : TokenKind.Parameter, sql[start..i]));
            }
            else if (char.IsAsciiDigit(c) || (c == '.' && char.IsAsciiDigit(next)))
            {
                current.Add(new Token(TokenKind.Number, ReadNumber(sql, ref i)));
            }
            else if (char.IsLetter(c) || c is '_' or '#')
            {
                var start = i;
                while (i < sql.Length && IsWordChar(sql[i])) i++;
                current.Add(new Token(TokenKind.Word, sql[start..i]));
            }
            else
            {
                // A money literal such as $12.50, which SQL Server reads as money, becomes a '$'
                // symbol followed by a number here.
                var two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                var symbol = TwoCharSymbols.Contains(two) ? two : c.ToString();
                current.Add(new Token(TokenKind.Symbol, symbol));
                i += symbol.Length;
            }
        }

        if (outer.Count > 0) throw new NotSupportedException("Incorrect syntax: a '(' is never closed.");
        return current;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '#' or '$' or '@';

    /// <summary>T-SQL block comments nest.</summary>
    private static int SkipBlockComment(string sql, int i)
    {
        var depth = 0;
        while (i < sql.Length)
        {
            if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                depth++;
                i += 2;
            }
            else if (sql[i] == '*' && i + 1 < sql.Length && sql[i + 1] == '/')
            {
                i += 2;
                if (--depth == 0) return i;
            }
            else
            {
                i++;
            }
        }

        throw new NotSupportedException("Missing end comment mark '*/'.");
    }

    /// <summary>Reads from an opening quote to its closing quote; a doubled closing quote stands for itself.</summary>
    private static string ReadQuoted(string sql, ref int i, char open, char close)
    {
        var text = new StringBuilder();
        i++;
        while (i < sql.Length)
        {
            if (sql[i] == close)
            {
                if (i + 1 < sql.Length && sql[i + 1] == close)
                {
                    text.Append(close);
                    i += 2;
                    continue;
                }

                i++;
                return text.ToString();
            }

            text.Append(sql[i++]);
        }

        throw new NotSupportedException($"Unclosed quotation mark {open}.");
    }

    private static string ReadNumber(string sql, ref int i)
    {
        var start = i;
        if (sql[i] == '0' && i + 1 < sql.Length && sql[i + 1] is 'x' or 'X')
        {
            i += 2;
            while (i < sql.Length && char.IsAsciiHexDigit(sql[i])) i++;
            return sql[start..i];
        }

        while (i < sql.Length && (char.IsAsciiDigit(sql[i]) || sql[i] == '.')) i++;
        if (i < sql.Length && sql[i] is 'e' or 'E')
        {
            i++;
            if (i < sql.Length && sql[i] is '+' or '-') i++;
            while (i < sql.Length && char.IsAsciiDigit(sql[i])) i++;
        }

        var number = sql[start..i];
        return number.StartsWith('.') ? "0" + number : number;
    }
}
