namespace IMPression
{
    /// <summary>
    /// The base of every parsed piece (values and operators) and of the root that parsing hands
    /// down.
    /// </summary>
    public abstract class EquationElement
    {
        public EquationElement Parent
        { get; set; }
    }
}
