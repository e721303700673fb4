using System;
using System.Collections.Generic;
using System.Text;

namespace IMPression
{
    /// <summary>
    /// One expression: a whole equation, a function's argument, or a bracketed group inside
    /// another expression.
    /// </summary>
    public class Term : EquationValue
    {
        private List<EquationElement> m_stack = new List<EquationElement>();
        private StringBuilder m_text = new StringBuilder();
        private int m_length;

        /// <summary>
        /// The elements in evaluation order (postfix): each operator follows its two operands.
        /// Empty when the source was empty.
        /// </summary>
        public List<EquationElement> Stack
        {
            get { return m_stack; }
        }

        public override bool Signed
        {
            get { return m_signed; }
            set { m_signed = value; }
        }

        public override double Value
        {
            get
            {
                if (m_stack.Count == 0)
                    throw new ParseException(string.Empty, 0, "Expression vide");

                Stack<double> values = new Stack<double>();
                foreach (EquationElement element in m_stack)
                {
                    Operator op = element as Operator;
                    if (op == null)
                    {
                        values.Push(((EquationValue)element).Value);
                        continue;
                    }
                    double right = values.Pop();
                    values.Push(op.Apply(values.Pop(), right));
                }
                return Signed ? -values.Peek() : values.Peek();
            }
        }

        /// <summary>
        /// A term inside an expression starts with '(' or '['.
        /// </summary>
        public override bool IsValid(string equation, int index)
        {
            return equation[index] == '(' || equation[index] == '[';
        }

        /// <summary>
        /// The source covered, through the closing bracket for a group.
        /// </summary>
        public override int Length
        {
            get { return m_length; }
        }

        /// <summary>
        /// The run of letters and digits that starts at index with a letter; empty when
        /// src[index] is not a letter.
        /// </summary>
        public static string ExtractName(string src, int index)
        {
            int end = index;
            if (index < src.Length && Char.IsLetter(src[index]))
                for (; end < src.Length && Char.IsLetterOrDigit(src[end]); end++) ;
            return src.Substring(index, end - index);
        }

        /// <summary>
        /// src[index] is open, '(' or '['. Returns the index of the matching ')' or ']', or -1 when
        /// there is none or the brackets between do not nest.
        /// </summary>
        public static int FindMatchingEnd(char open, string src, int index)
        {
            Stack<char> closers = new Stack<char>();
            closers.Push(open == '(' ? ')' : ']');
            for (int i = index + 1; i < src.Length; i++)
            {
                if (src[i] == '(')
                    closers.Push(')');
                else if (src[i] == '[')
                    closers.Push(']');
                else if (src[i] == ')' || src[i] == ']')
                {
                    if (closers.Pop() != src[i])
                        return -1;
                    if (closers.Count == 0)
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads src left to right into Stack, operators ordered by precedence. A '-' where a
        /// value is expected negates that value; a '+' there is skipped.
        /// </summary>
        public void Parse(string src, EquationElement root)
        {
            Stack<Operator> operators = new Stack<Operator>();
            bool expectValue = true;
            bool negate = false;
            m_length = src.Length;

            for (int i = 0; i < src.Length; )
            {
                char c = src[i];
                if (c == ' ')
                {
                    i++;
                }
                else if (expectValue && (c == '-' || c == '+'))
                {
                    negate ^= c == '-';
                    i++;
                }
                else if (expectValue)
                {
                    EquationValue value;
                    if (IsValid(src, i))
                    {
                        int end = FindMatchingEnd(c, src, i);
                        if (end < i)
                            throw new ParseException(src, i, "Pas de parenthèse fermante correspondante trouvée");
                        Term group = new Term();
                        group.Parse(src.Substring(i + 1, end - i - 1), root);
                        group.m_length = end - i + 1;
                        value = group;
                    }
                    else if (Function.IsValidDigit(src, i))
                        value = new Function(src, i, root);
                    else if (Char.IsLetterOrDigit(c) || c == '.')
                        value = new Constant(src, i);
                    else
                        throw new ParseException(src, i, "Valeur attendue");

                    value.Signed = negate;
                    value.Parent = this;
                    m_stack.Add(value);
                    m_text.Append(negate ? "-" : "").Append(value is Term ? "(" + value + ")" : value.ToString());
                    negate = false;
                    expectValue = false;
                    i += value.Length;
                }
                else if (Operator.Symbols.IndexOf(c) >= 0)
                {
                    Operator op = new Operator(c);
                    op.Parent = this;
                    while (operators.Count > 0 && (operators.Peek().Precedence > op.Precedence
                        || (operators.Peek().Precedence == op.Precedence && !op.RightAssociative)))
                        m_stack.Add(operators.Pop());
                    operators.Push(op);
                    m_text.Append(op);
                    expectValue = true;
                    i++;
                }
                else
                    throw new ParseException(src, i, "Opérateur attendu");
            }

            if (expectValue && (m_stack.Count > 0 || negate))
                throw new ParseException(src, src.Length, "Valeur attendue");
            while (operators.Count > 0)
                m_stack.Add(operators.Pop());
        }

        /// <summary>
        /// The parsed expression written back, without spaces.
        /// </summary>
        public override string ToString()
        {
            return m_text.ToString();
        }
    }
}
