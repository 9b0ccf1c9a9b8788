// The JSON reader of the catalog, and of the blocks files Kiln.Analyzers reads.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Kiln.GameIds
{
    /// JSON read into plain data: objects as dictionaries, arrays as lists, and strings,
    /// doubles, booleans and nulls. The analyzers ship alone in the compiler, with no JSON
    /// package beside them. Comments and trailing commas pass, as they do in mod data files.
    sealed class JsonReader
    {
        readonly string _text;
        /// <summary>
        /// Index of the next unread character; error messages report it.
        /// </summary>
        int _at;

        public JsonReader(string text)
        {
            _text = text;
        }

        public object ReadDocument()
        {
            var value = Value();
            // Whitespace and comments may follow the value, but anything else is rejected.
            if (Skip() < _text.Length)
            {
                throw Error("text after the value");
            }
            return value;
        }

        int Skip()
        {
            while (_at < _text.Length)
            {
                if (char.IsWhiteSpace(_text[_at]))
                {
                    _at++;
                }
                else if (string.CompareOrdinal(_text, _at, "//", 0, 2) == 0)
                {
                    var end = _text.IndexOf('\n', _at);
                    // The newline itself is left for the whitespace branch. A line comment with no
                    // newline runs to the end of the text.
                    _at = end < 0 ? _text.Length : end;
                }
                else if (string.CompareOrdinal(_text, _at, "/*", 0, 2) == 0)
                {
                    var end = _text.IndexOf("*/", _at + 2, StringComparison.Ordinal);
                    if (end < 0)
                    {
                        throw Error("an unclosed comment");
                    }
                    _at = end + 2;
                }
                else
                {
                    break;
                }
            }
            return _at;
        }

        FormatException Error(string what)
        {
            return new FormatException("catalog JSON at " + _at.ToString(CultureInfo.InvariantCulture) + ": " + what);
        }

        void Expect(char c)
        {
            if (Skip() >= _text.Length || _text[_at] != c)
            {
                throw Error("'" + c + "' expected");
            }
            _at++;
        }

        bool Next(char c)
        {
            if (Skip() < _text.Length && _text[_at] == c)
            {
                _at++;
                return true;
            }
            return false;
        }

        object Value()
        {
            if (Skip() >= _text.Length)
            {
                throw Error("a value expected");
            }
            switch (_text[_at])
            {
                case '{':
                    _at++;
                    var obj = new Dictionary<string, object>(StringComparer.Ordinal);
                    // Checking for the closing brace at the top of each pass accepts both {} and a
                    // trailing comma such as {"a":1,}.
                    do
                    {
                        if (Next('}'))
                        {
                            return obj;
                        }
                        // Keys must be quoted strings.
                        var key = ReadString();
                        Expect(':');
                        // A repeated key keeps its last value.
                        obj[key] = Value();
                    } while (Next(','));
                    Expect('}');
                    return obj;
                case '[':
                    _at++;
                    var list = new List<object>();
                    do
                    {
                        if (Next(']'))
                        {
                            return list;
                        }
                        list.Add(Value());
                    } while (Next(','));
                    Expect(']');
                    return list;
                case '"':
                    return ReadString();
            }
            // Words are matched by prefix only, so truex reads as true and the leftover x fails at
            // the next token.
            foreach (var (word, value) in new[] { ("true", (object)true), ("false", false), ("null", null) })
            {
                if (string.CompareOrdinal(_text, _at, word, 0, word.Length) == 0)
                {
                    _at += word.Length;
                    return value;
                }
            }
            var start = _at;
            // Number characters are gathered greedily and then parsed as a whole, so 1-2 fails
            // rather than reading as 1.
            while (_at < _text.Length && "+-.0123456789eE".IndexOf(_text[_at]) >= 0)
            {
                _at++;
            }
            if (!double.TryParse(_text.Substring(start, _at - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                // Rewinding makes the error point at the start of the bad value.
                _at = start;
                throw Error("a value expected");
            }
            return number;
        }

        string ReadString()
        {
            Expect('"');
            var sb = new StringBuilder();
            // A raw newline or other control character inside a string is kept as it is.
            while (_at < _text.Length && _text[_at] != '"')
            {
                var c = _text[_at++];
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (_at >= _text.Length)
                {
                    // A backslash at the end of the text ends the string, and Expect then reports
                    // the missing closing quote.
                    break;
                }
                c = _text[_at++];
                switch (c)
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        // Exactly four hex digits give one UTF-16 unit. A character outside the
                        // Basic Multilingual Plane comes as two escapes appended in turn.
                        if (_at + 4 > _text.Length || !ushort.TryParse(_text.Substring(_at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                        {
                            throw Error("a bad \\u escape");
                        }
                        sb.Append((char)code);
                        _at += 4;
                        break;
                    // This covers \", \\ and \/, and passes any other escaped character through as
                    // itself.
                    default: sb.Append(c); break;
                }
            }
            Expect('"');
            return sb.ToString();
        }
    }
}
