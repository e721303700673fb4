namespace IMPression
{
    /// <summary>
    /// A piece of an expression that yields a number: a constant, a function call or a term.
    /// </summary>
    public abstract class EquationValue : EquationElement
    {
        protected bool m_signed;

        /// <summary>
        /// Set when a leading minus negates the value.
        /// </summary>
        public abstract bool Signed
        { get; set; }

        public abstract double Value
        { get; }

        /// <summary>
        /// Whether a value of this kind starts at index in equation.
        /// </summary>
        public abstract bool IsValid(string equation, int index);

        /// <summary>
        /// The number of characters of the source that the value covers.
        /// </summary>
        public abstract int Length
        { get; }
    }
}
