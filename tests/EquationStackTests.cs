/*
 * Checks that EquationStack drops its oldest entries beyond MaxCount and raises change
 * notifications. It also checks that its XML output reads back into the same equations and values.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace IMPression.Tests
{
    public class EquationStackTests
    {
        [Fact]
        public void KeepsNewestEntries()
        {
            EquationStack stack = new EquationStack { MaxCount = 2 };
            List<NotifyCollectionChangedAction> actions = new List<NotifyCollectionChangedAction>();
            stack.CollectionChanged += (sender, e) => actions.Add(e.Action);
            // With no entries, LastAnswer is NaN rather than zero.
            Assert.True(double.IsNaN(stack.LastAnswer));

            foreach (string equation in new[] { "1", "2", "3" })
                stack.Add(new EquationParser { Equation = equation });

            Assert.Equal(new[] { "2", "3" }, stack.Select(eq => eq.Equation));
            Assert.Equal(3, stack.LastAnswer);
            // The first two additions raise actions 0 and 1. The third raises an Add and then a
            // Remove, so the newest entry goes in before the oldest is dropped.
            Assert.Equal(NotifyCollectionChangedAction.Add, actions[2]);
            Assert.Equal(NotifyCollectionChangedAction.Remove, actions[3]);
        }

        [Fact]
        public void ReadsBackWhatItWrites()
        {
            EquationStack stack = new EquationStack();
            stack.Add(new EquationParser { Equation = "1+2*3" });
            stack.Add(new EquationParser { Equation = "max(1;7;3)" });

            StringWriter text = new StringWriter();
            stack.Write(new XmlTextWriter(text));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(text.ToString());
            EquationStack read = new EquationStack();
            read.Read(doc.DocumentElement);

            // Comparing both the text and the values checks that each entry's equation was written
            // and was parsed again on reading.
            Assert.Equal(stack.Select(eq => eq.Equation), read.Select(eq => eq.Equation));
            Assert.Equal(stack.Select(eq => eq.Value), read.Select(eq => eq.Value));
        }
    }
}
