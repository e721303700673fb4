using System;

namespace IMPression
{
    /// <summary>
    /// Raised when an expression cannot be parsed or evaluated. Keeps the source text and the
    /// position at which the fault was found.
    /// </summary>
    public class ParseException : Exception
    {
        private string m_equation;
        private int m_index;

        public ParseException(string equation, int index, string message)
            : base(message)
        {
            m_equation = equation;
            m_index = index;
        }

        public string Equation
        {
            get { return m_equation; }
        }

        public int Index
        {
            get { return m_index; }
        }
    }
}
