using System.Xml;

namespace IMPression
{
    /// <summary>
    /// One entry of the history: an equation's text and its parsed term.
    /// </summary>
    public class EquationParser : EquationElement
    {
        public const string xmlTag = "eq";

        private string m_equation;
        private Term m_term;

        /// <summary>
        /// Setting the text parses it; a fault raises ParseException and leaves the entry as it
        /// was.
        /// </summary>
        public string Equation
        {
            get { return m_equation; }
            set
            {
                Term term = new Term();
                term.Parse(value, this);
                term.Parent = this;
                m_term = term;
                m_equation = value;
            }
        }

        public double Value
        {
            get { return m_term.Value; }
        }

        public override string ToString()
        {
            return m_term.ToString();
        }

        public void Write(XmlTextWriter wr)
        {
            wr.WriteElementString(xmlTag, m_equation);
        }

        public void Read(XmlElement node)
        {
            Equation = node.InnerText;
        }
    }
}
