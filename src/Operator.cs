namespace IMPression
{
    /// <summary>
    /// A binary operator: + - * / ^.
    /// </summary>
    public class Operator : EquationElement
    {
        /// <summary>
        /// In order of precedence, two a level: + and - bind loosest, ^ tightest.
        /// </summary>
        public const string Symbols = "+-*/^";

        private char m_symbol;

        public Operator(char symbol)
        {
            m_symbol = symbol;
        }

        public int Precedence
        {
            get { return Symbols.IndexOf(m_symbol) / 2; }
        }

        /// <summary>
        /// Only ^ groups from the right: 2^3^2 is 2^(3^2).
        /// </summary>
        public bool RightAssociative
        {
            get { return m_symbol == '^'; }
        }

        public double Apply(double a, double b)
        {
            switch (m_symbol)
            {
                case '+':
                    return a + b;
                case '-':
                    return a - b;
                case '*':
                    return a * b;
                case '/':
                    return a / b;
                default:
                    return Function.Pow(a, b);
            }
        }

        public override string ToString()
        {
            return m_symbol.ToString();
        }
    }
}
