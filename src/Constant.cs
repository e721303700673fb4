/*
 * Turns the characters at a start index into a number: either a named constant, looked up without
 * regard to case, or a run of digits and dots read with the invariant culture. It reports how many
 * source characters it covered, so the caller can move past it. A leading minus is kept in Signed
 * and applied only when Value is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IMPression
{
    /// <summary>
    /// A number literal ('.' as decimal mark) or one of the named constants, matched ignoring case.
    /// </summary>
    public class Constant : EquationValue
    {
        public const double Pi = Math.PI;
        public const double E = Math.E;
        public const double Phi = 1.6180339887498948;
        public const double EulerGamma = 0.57721566490153287;

        private static Dictionary<string, double> Named = new Dictionary<string, double>
        {
            { "pi", Pi },
            { "e", E },
            { "phi", Phi },
            { "eulergamma", EulerGamma },
            { "catalan", 0.91596559417721901 },
            { "c", 299792458 }
        };

        private string m_text;
        private double m_value;

        public Constant(string src, int start)
        {
            if (!IsValid(src, start))
                throw new ParseException(src, start, string.Format("Nom inconnu : {0}", Term.ExtractName(src, start)));

            // A name is read only when the text starts with a letter, so "PI" is stored as "pi"
            // and ToString prints it lowercased. Length is then the length of the stored name,
            // which the caller uses to skip the source name.
            m_text = Term.ExtractName(src, start).ToLower();
            if (m_text.Length > 0)
            {
                m_value = Named[m_text];
                return;
            }

            int end = start;
            for (; end < src.Length && (Char.IsDigit(src[end]) || src[end] == '.'); end++) ;
            m_text = src.Substring(start, end - start);
            // Only a decimal point is allowed and the whole run of digits and dots is taken, so
            // "1.2.3" is read in full and fails here instead of stopping at the second dot.
            if (!Double.TryParse(m_text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out m_value))
                throw new ParseException(src, start, string.Format("Nombre invalide : {0}", m_text));
        }

        public override bool Signed
        {
            get { return m_signed; }
            set { m_signed = value; }
        }

        public override double Value
        {
            get { return Signed ? -m_value : m_value; }
        }

        public override bool IsValid(string equation, int index)
        {
            if (Char.IsDigit(equation[index]) || equation[index] == '.')
                return true;
            return Named.ContainsKey(Term.ExtractName(equation, index).ToLower());
        }

        public override int Length
        {
            get { return m_text.Length; }
        }

        public override string ToString()
        {
            return m_text;
        }
    }
}
