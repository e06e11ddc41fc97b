/*
 * Parses formula text into an expression tree and evaluates it against a map from symbol name to
 * value. TryParse trims the input and runs a recursive-descent Parser over it. The Parser shares
 * one cursor, Pos, across its methods, collects the identifiers it meets into Symbols, and reports
 * failures as a SyntaxError that carries the failing position. The Node subclasses form the tree,
 * and each one evaluates itself recursively. Evaluate returns NaN for any result that is not
 * finite.
 */
using System.Globalization;

namespace Soltelix.Core.PlanTime;

/// <summary>
/// Разбор и вычисление формул параметров PlanTime.
/// </summary>
public sealed class PlanTimeFormula
{
    /// <summary>
    /// Root of the tree, built once by TryParse, so Evaluate can be called any number of times with
    /// different value maps.
    /// </summary>
    private readonly Node _root;

    private PlanTimeFormula(string text, Node root, IReadOnlyList<string> symbols)
    {
        Text = text;
        _root = root;
        Symbols = symbols;
    }

    public string Text { get; }
    /// <summary>
    /// Distinct identifiers in order of first appearance; pi and sqrt are excluded because the
    /// parser does not treat them as symbols.
    /// </summary>
    public IReadOnlyList<string> Symbols { get; }

    public static bool TryParse(string? text, out PlanTimeFormula? formula, out string error)
    {
        formula = null;
        error = "";
        // Text stores the trimmed form, so error positions index into it and not into the caller's
        // string.
        var s = (text ?? "").Trim();
        if (s.Length == 0)
        {
            error = "empty";
            return false;
        }

        var p = new Parser(s);
        try
        {
            var root = p.Expr();
            // Whatever Expr leaves unconsumed is an error; for "a b", Expr stops after "a", and
            // the result is "syntax:2".
            p.SkipWs();
            if (p.Pos < s.Length)
                throw new SyntaxError(p.Pos);
            formula = new PlanTimeFormula(s, root, p.Symbols);
            return true;
        }
        catch (SyntaxError se)
        {
            error = $"syntax:{se.Pos}";
            return false;
        }
    }

    /// <summary>Вычисление по отображению "имя параметра → значение". NaN при некорректной подстановке.</summary>
    public double Evaluate(IReadOnlyDictionary<string, double> values)
    {
        var r = _root.Eval(values);
        // Infinities are mapped to NaN as well, so 1/0 gives NaN rather than +∞; a missing symbol
        // already yields NaN inside Sym, and that NaN propagates.
        return double.IsFinite(r) ? r : double.NaN;
    }

    /// <summary>
    /// Uses the same word rule as Primary (a letter first, then letters or digits) and rejects the
    /// two reserved words that Primary turns into a constant or a function.
    /// </summary>
    public static bool IsSymbol(string s) =>
        !string.IsNullOrEmpty(s) && char.IsLetter(s[0])
        && s.All(char.IsLetterOrDigit) && s != "pi" && s != "sqrt";

    // ── узлы дерева ──────────────────────────────────────────────

    private sealed class SyntaxError(int pos) : Exception
    {
        public int Pos { get; } = pos;
    }

    private abstract class Node
    {
        public abstract double Eval(IReadOnlyDictionary<string, double> v);
    }

    private sealed class Num(double value) : Node
    {
        public override double Eval(IReadOnlyDictionary<string, double> v) => value;
    }

    private sealed class Sym(string name) : Node
    {
        public override double Eval(IReadOnlyDictionary<string, double> v) =>
            v.TryGetValue(name, out var x) ? x : double.NaN;
    }

    private sealed class Neg(Node x) : Node
    {
        public override double Eval(IReadOnlyDictionary<string, double> v) => -x.Eval(v);
    }

    private sealed class Sqrt(Node x) : Node
    {
        public override double Eval(IReadOnlyDictionary<string, double> v) => Math.Sqrt(x.Eval(v));
    }

    private sealed class Bin(char op, Node l, Node r) : Node
    {
        public override double Eval(IReadOnlyDictionary<string, double> v)
        {
            var a = l.Eval(v);
            var b = r.Eval(v);
            return op switch
            {
                '+' => a + b,
                '-' => a - b,
                '*' => a * b,
                '/' => a / b,
                _ => Math.Pow(a, b), // '^'
            };
        }
    }

    // ── разбор по возрастанию приоритета: + −, * /, унарный минус, ^, скобки ──
    private sealed class Parser(string s)
    {
        /// <summary>
        /// Cursor shared by every parsing method; each Take or scan advances it.
        /// </summary>
        public int Pos;
        public readonly List<string> Symbols = [];

        /// <summary>
        /// Depth is counted only in Unary, but every parenthesis, sqrt argument, unary minus and
        /// exponent passes through it, so 65 nested "(" fail with SyntaxError instead of recursing
        /// further.
        /// </summary>
        const int MaxDepth = 64;
        int _depth;

        public void SkipWs()
        {
            while (Pos < s.Length && char.IsWhiteSpace(s[Pos]))
                Pos++;
        }

        bool Take(char c)
        {
            SkipWs();
            if (Pos < s.Length && s[Pos] == c)
            {
                Pos++;
                return true;
            }
            return false;
        }

        void Expect(char c)
        {
            if (!Take(c))
                throw new SyntaxError(Pos);
        }

        public Node Expr()
        {
            var node = Term();
            while (true)
            {
                // The loop makes the operators left-associative: "a-b-c" becomes Bin('-', Bin('-',
                // a, b), c).
                if (Take('+')) node = new Bin('+', node, Term());
                else if (Take('-')) node = new Bin('-', node, Term());
                else break;
            }
            return node;
        }

        Node Term()
        {
            var node = Unary();
            while (true)
            {
                if (Take('*')) node = new Bin('*', node, Unary());
                else if (Take('/')) node = new Bin('/', node, Unary());
                else break;
            }
            return node;
        }

        Node Unary()
        {
            if (++_depth > MaxDepth)
                throw new SyntaxError(Pos);
            try
            {
                // Minus is applied above Power, so "-2^2" parses as Neg(2^2) and gives -4.
                if (Take('-')) return new Neg(Unary());
                return Power();
            }
            finally
            {
                _depth--;
            }
        }

        Node Power()
        {
            var node = Primary();
            // The exponent is parsed with Unary, so '^' is right-associative and accepts a signed
            // exponent: "2^3^2" is 2^9 = 512, and "2^-1" is 0.5.
            return Take('^') ? new Bin('^', node, Unary()) : node;
        }

        Node Primary()
        {
            SkipWs();
            if (Pos >= s.Length)
                throw new SyntaxError(Pos);

            var c = s[Pos];
            if (char.IsDigit(c) || c == '.')
                return Number();

            if (char.IsLetter(c))
            {
                var start = Pos;
                while (Pos < s.Length && char.IsLetterOrDigit(s[Pos]))
                    Pos++;
                // Scanning is greedy, so "pi2" is one symbol and not pi followed by 2.
                var word = s[start..Pos];

                if (word == "pi")
                    return new Num(Math.PI);
                if (word == "sqrt")
                {
                    Expect('(');
                    var arg = Expr();
                    Expect(')');
                    return new Sqrt(arg);
                }

                if (!Symbols.Contains(word))
                    Symbols.Add(word);
                return new Sym(word);
            }

            if (c == '(')
            {
                Pos++;
                var node = Expr();
                Expect(')');
                return node;
            }

            throw new SyntaxError(Pos);
        }

        Node Number()
        {
            var start = Pos;
            while (Pos < s.Length && char.IsDigit(s[Pos]))
                Pos++;
            if (Pos < s.Length && s[Pos] == '.')
            {
                Pos++;
                while (Pos < s.Length && char.IsDigit(s[Pos]))
                    Pos++;
            }
            var lit = s[start..Pos];
            // A lone "." is rejected; the invariant culture fixes '.' as the decimal separator,
            // and signs and exponents are not accepted here.
            if (lit == "." || !double.TryParse(lit, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d))
                throw new SyntaxError(start);
            return new Num(d);
        }
    }
}
