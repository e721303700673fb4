using System;
using System.IO;
using System.Xml;
using IMPression;

// Usage: example HISTORY.xml [EXPRESSION ...]
// Loads the history file when it exists, evaluates each expression into it and saves it back.
EquationStack stack = new EquationStack();
if (File.Exists(args[0]))
{
    XmlDocument doc = new XmlDocument();
    doc.Load(args[0]);
    stack.Read(doc.DocumentElement);
    foreach (EquationParser eq in stack)
        Console.WriteLine("(read) {0} = {1}", eq, eq.Value);
}

if (args.Length == 1)
    Console.WriteLine(string.Join(", ", Function.FunctionsList));

for (int i = 1; i < args.Length; i++)
{
    try
    {
        EquationParser eq = new EquationParser { Equation = args[i] };
        Console.WriteLine("{0} = {1}", eq, eq.Value);
        stack.Add(eq);
    }
    catch (ParseException e)
    {
        Console.WriteLine("{0} : {1} (position {2} dans \"{3}\")", args[i], e.Message, e.Index, e.Equation);
    }
}

Console.WriteLine("LastAnswer = {0}", stack.LastAnswer);
using (XmlTextWriter wr = new XmlTextWriter(args[0], null))
{
    stack.Write(wr);
}
