/*
 * Evaluates short form expressions against a name-to-value map using a recursive-descent Parser.
 * Its methods run in precedence order from lowest to highest: ||, &&, a single comparison, + and
 * -, then *, / and %, then unary - and !, then literals, {field} references, identifiers and
 * function calls. Each level takes its operands from the level below and combines them through the
 * shared coercions ToNum, ToBool and ToStr. The only parser state is the input text and a cursor
 * index that every method moves forward. Evaluate turns any exception into null, and EvaluateBool
 * maps that null to a default the caller chooses.
 */
using System.Globalization;
using System.Text;

namespace alvatix
{
    internal static class FormExpr
    {
        public static object? Evaluate(string expr, IReadOnlyDictionary<string, object?> vars)
        {
            if (string.IsNullOrWhiteSpace(expr)) return null;
            try
            {
                var p = new Parser(expr, vars);
                var v = p.ParseExpression();
                // ExpectEnd rejects leftover text. For "1 2", parsing stops after 1, ExpectEnd
                // throws, and the catch returns null instead of 1.
                p.ExpectEnd();
                return v;
            }
            catch { return null; }
        }

        public static bool EvaluateBool(string expr, IReadOnlyDictionary<string, object?> vars, bool def = true)
        {
            if (string.IsNullOrWhiteSpace(expr)) return def;
            var v = Evaluate(expr, vars);
            // A null result gives def rather than false, whether it comes from a failed parse, an
            // unknown variable or a literal null. With the default of true, "{missing}" therefore
            // counts as true.
            return v == null ? def : ToBool(v);
        }

        /// <summary>
        /// Tries invariant parsing first and then a comma-decimal form: "1.234,5" fails the first
        /// pass, becomes "1234.5" and gives 1234.5. A comma with no dot and not three digits after
        /// it, as in "12,50", goes straight to the comma-decimal form. Other numeric types (SQL
        /// decimal, int, ...) convert directly; anything unparseable, and other objects, become 0.
        /// </summary>
        public static double ToNum(object? v)
        {
            if (v == null) return 0;
            if (v is double d) return d;
            if (v is bool b) return b ? 1 : 0;
            if (IsOtherNum(v)) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            if (v is not string str) return 0;
            string s = str.Trim();
            int lc = s.LastIndexOf(',');
            // The three-digit rule treats a single comma as a thousands separator. "1,234" has 3
            // digits after the comma, so it takes the invariant pass, which allows group
            // separators, and gives 1234.
            bool commaDecimal = lc >= 0 && s.IndexOf('.') < 0 && s.Length - lc - 1 != 3;
            if (!commaDecimal && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double r)) return r;
            s = s.Replace(".", "").Replace(',', '.');
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double r2) ? r2 : 0;
        }

        /// <summary>
        /// Strings are false only when empty, "0" or "false" in any case; numbers are false only when
        /// zero; any other non-null object is true.
        /// </summary>
        public static bool ToBool(object? v)
        {
            if (v == null) return false;
            if (v is bool b) return b;
            if (v is double d) return d != 0;
            if (IsOtherNum(v)) return ToNum(v) != 0;
            if (v is string s) return !string.IsNullOrEmpty(s) && s != "0" && !s.Equals("false", StringComparison.OrdinalIgnoreCase);
            return true;
        }

        /// <summary>
        /// Matches the numeric primitives other than double. Callers check double and bool on their
        /// own before calling this.
        /// </summary>
        private static bool IsOtherNum(object v) => v is decimal or float or int or long or short or byte or sbyte or uint or ulong or ushort;

        /// <summary>
        /// Doubles use the invariant culture, so 2.5 always prints as "2.5". Bools print in lower
        /// case, matching the keywords the parser accepts.
        /// </summary>
        public static string ToStr(object? v)
        {
            if (v == null) return "";
            if (v is double d) return d.ToString(CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "true" : "false";
            return v.ToString() ?? "";
        }

        private sealed class Parser
        {
            private readonly string _s;
            private int _i;
            private readonly IReadOnlyDictionary<string, object?> _vars;

            public Parser(string s, IReadOnlyDictionary<string, object?> vars) { _s = s; _vars = vars; }

            /// <summary>
            /// Past the end Cur returns '\0'. That character matches no operator or token start, so
            /// every loop stops and no lookahead indexes out of range.
            /// </summary>
            private char Cur => _i < _s.Length ? _s[_i] : '\0';
            private void Skip() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }
            public void ExpectEnd() { Skip(); if (_i < _s.Length) throw new FormatException(); }

            public object? ParseExpression() => ParseOr();

            private object? ParseOr()
            {
                var left = ParseAnd();
                while (true)
                {
                    Skip();
                    // Both operands are always evaluated, because the right side has to be parsed
                    // anyway. The result is always a bool, e.g. "0 || 'x'" gives true.
                    if (Cur == '|' && Peek(1) == '|') { _i += 2; var right = ParseAnd(); left = ToBool(left) || ToBool(right); }
                    else break;
                }
                return left;
            }

            private object? ParseAnd()
            {
                var left = ParseCmp();
                while (true)
                {
                    Skip();
                    // There is no short-circuit here either. "'' && 1" parses and evaluates both
                    // sides and yields false.
                    if (Cur == '&' && Peek(1) == '&') { _i += 2; var right = ParseCmp(); left = ToBool(left) && ToBool(right); }
                    else break;
                }
                return left;
            }

            /// <summary>
            /// Only one comparison is allowed. In "1 &lt; 2 &lt; 3", the true from 1 &lt; 2 goes
            /// back up, the second '&lt;' matches no higher operator, and ExpectEnd throws, so
            /// Evaluate returns null.
            /// </summary>
            private object? ParseCmp()
            {
                var left = ParseAdd();
                Skip();
                string op = TwoCharOp();
                if (op == "") return left;
                var right = ParseAdd();
                // Ordering operators always compare numerically. "'10' < '9'" compares 10 with 9
                // and is false, and text that is not a number counts as 0.
                double ln = ToNum(left), rn = ToNum(right);
                // Equality compares numerically only when both sides are numbers or bool. If a
                // string is involved it compares text, so "5" == 5.0 compares "5" with "5" and is
                // true, while "5.0" == 5 is false.
                bool numCmp = IsNumLike(left) && IsNumLike(right);
                return op switch
                {
                    "==" => numCmp ? ln == rn : ToStr(left) == ToStr(right),
                    "!=" => numCmp ? ln != rn : ToStr(left) != ToStr(right),
                    "<=" => ln <= rn,
                    ">=" => ln >= rn,
                    "<" => ln < rn,
                    ">" => ln > rn,
                    _ => left
                };
            }

            /// <summary>
            /// The two-character forms are checked first so that "&lt;=" is not read as "&lt;"
            /// followed by "=". A lone '=' or '!' returns "" without moving the cursor, so "a = b"
            /// fails at ExpectEnd.
            /// </summary>
            private string TwoCharOp()
            {
                if (Cur == '=' && Peek(1) == '=') { _i += 2; return "=="; }
                if (Cur == '!' && Peek(1) == '=') { _i += 2; return "!="; }
                if (Cur == '<' && Peek(1) == '=') { _i += 2; return "<="; }
                if (Cur == '>' && Peek(1) == '=') { _i += 2; return ">="; }
                if (Cur == '<') { _i++; return "<"; }
                if (Cur == '>') { _i++; return ">"; }
                return "";
            }

            private object? ParseAdd()
            {
                var left = ParseMul();
                while (true)
                {
                    Skip();
                    char c = Cur;
                    // '+' concatenates when either side is a string. Variables keep their type, so
                    // with x = "5", "{x} + 1" gives "51", while "{x} - 1" gives 4 because '-' is
                    // always numeric.
                    if (c == '+') { _i++; var right = ParseMul(); left = (left is string || right is string) ? ToStr(left) + ToStr(right) : ToNum(left) + ToNum(right); }
                    else if (c == '-') { _i++; var right = ParseMul(); left = ToNum(left) - ToNum(right); }
                    else break;
                }
                return left;
            }

            private object? ParseMul()
            {
                var left = ParseUnary();
                while (true)
                {
                    Skip();
                    char c = Cur;
                    if (c == '*') { _i++; left = ToNum(left) * ToNum(ParseUnary()); }
                    else if (c == '/') { _i++; double den = ToNum(ParseUnary()); left = den == 0 ? 0.0 : ToNum(left) / den; }
                    else if (c == '%') { _i++; double m = ToNum(ParseUnary()); left = m == 0 ? 0.0 : ToNum(left) % m; }
                    else break;
                }
                return left;
            }

            private object? ParseUnary()
            {
                Skip();
                // Unary operators recurse and bind tighter than '*'. "--2" gives 2, "-2*3" is
                // (-2)*3, and "!!x" turns any value into a bool.
                if (Cur == '-') { _i++; return -ToNum(ParseUnary()); }
                if (Cur == '!') { _i++; return !ToBool(ParseUnary()); }
                return ParsePrimary();
            }

            private object? ParsePrimary()
            {
                Skip();
                char c = Cur;
                if (c == '(')
                {
                    _i++;
                    var v = ParseExpression();
                    Skip();
                    // The closing parenthesis is consumed only when it is present. End of input
                    // also ends the group, so "(1+2" evaluates to 3.
                    if (Cur == ')') _i++;
                    return v;
                }
                if (c == '\'' || c == '"') return ParseString(c);
                if (c == '{') return ParseFieldRef();
                // A leading '-' never reaches this check, because ParseUnary handles it as
                // negation.
                if (char.IsDigit(c) || (c == '.' && char.IsDigit(Peek(1)))) return ParseNumber();
                if (char.IsLetter(c) || c == '_') return ParseIdentOrCall();
                // Any other character, including end of input, throws. "1 +" therefore makes
                // Evaluate return null.
                throw new FormatException();
            }

            private object? ParseString(char quote)
            {
                _i++;
                var sb = new StringBuilder();
                // There are no escape sequences, but the other quote kind may appear inside, as in
                // "'say \"hi\"'". An unterminated string runs to the end of the input.
                while (_i < _s.Length && _s[_i] != quote) { sb.Append(_s[_i]); _i++; }
                if (_i < _s.Length) _i++;
                return sb.ToString();
            }

            private object? ParseNumber()
            {
                int st = _i;
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;
                double.TryParse(_s.Substring(st, _i - st), NumberStyles.Any, CultureInfo.InvariantCulture, out double n);
                return n;
            }

            private object? ParseFieldRef()
            {
                _i++;
                var sb = new StringBuilder();
                // Braces allow names that identifiers cannot hold, such as {Unit Price}. The name
                // is trimmed before lookup.
                while (_i < _s.Length && _s[_i] != '}') { sb.Append(_s[_i]); _i++; }
                if (_i < _s.Length) _i++;
                return LookupVar(sb.ToString().Trim());
            }

            private object? ParseIdentOrCall()
            {
                int st = _i;
                while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++;
                string name = _s.Substring(st, _i - st);
                Skip();
                // A name followed by '(' is always treated as a call, even when a variable has the
                // same name.
                if (Cur == '(')
                {
                    _i++;
                    var args = new List<object?>();
                    Skip();
                    if (Cur != ')')
                    {
                        args.Add(ParseExpression());
                        Skip();
                        // Each argument is a full expression, so commas inside nested calls or
                        // parentheses belong to the inner expression.
                        while (Cur == ',')
                        {
                            _i++;
                            args.Add(ParseExpression());
                            Skip();
                        }
                    }
                    if (Cur == ')') _i++;
                    return CallFunc(name, args);
                }
                // The keywords take precedence over variables with the same name in any case, so a
                // variable called True can only be reached as {True}.
                if (name.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                if (name.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
                return LookupVar(name);
            }

            /// <summary>
            /// An exact key match is tried first, then a linear case-insensitive scan. Unknown
            /// names give null; SQL decimal, int and other numbers come out as double.
            /// </summary>
            private object? LookupVar(string name)
            {
                // TryGetValue uses the dictionary's own comparer first. The fallback scan returns
                // the first case-insensitive match in enumeration order.
                if (!_vars.TryGetValue(name, out var v))
                    foreach (var kv in _vars) if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) { v = kv.Value; break; }
                // Numbers are turned into double so that later arithmetic and ToStr see one type.
                // A decimal 2.50 becomes 2.5 and prints as "2.5".
                return v != null && IsOtherNum(v) ? ToNum(v) : v;
            }

            private static object? CallFunc(string name, List<object?> a)
            {
                // Missing arguments read as null. IF(x, 1) gives null when x is false, and MIN(5)
                // compares 5 with ToNum(null) = 0 and gives 0.
                object? A(int i) => i < a.Count ? a[i] : null;
                switch (name.ToUpperInvariant())
                {
                    // All arguments have already been evaluated during parsing, and the chosen one
                    // is returned unchanged, with its type kept.
                    case "IF": return ToBool(A(0)) ? A(1) : A(2);
                    case "ABS": return Math.Abs(ToNum(A(0)));
                    // The digit count defaults to 2, and halves round away from zero, so
                    // ROUND(2.5, 0) gives 3. A digit count outside 0 to 15 makes Math.Round throw,
                    // and Evaluate then returns null.
                    case "ROUND": return Math.Round(ToNum(A(0)), a.Count > 1 ? (int)ToNum(A(1)) : 2, MidpointRounding.AwayFromZero);
                    case "UPPER": return ToStr(A(0)).ToUpperInvariant();
                    case "LOWER": return ToStr(A(0)).ToLowerInvariant();
                    // The length is returned as a double so it mixes with other numeric results in
                    // comparisons.
                    case "LEN": return (double)ToStr(A(0)).Length;
                    case "MIN": return Math.Min(ToNum(A(0)), ToNum(A(1)));
                    case "MAX": return Math.Max(ToNum(A(0)), ToNum(A(1)));
                }
                // An unknown function name yields null rather than throwing.
                return null;
            }

            /// <summary>
            /// Bool counts as numeric, so "true == 1" compares 1 with 1 and is true.
            /// </summary>
            private static bool IsNumLike(object? v) => v is double or bool || (v != null && IsOtherNum(v));
            private char Peek(int n) => _i + n < _s.Length ? _s[_i + n] : '\0';
        }
    }
}
