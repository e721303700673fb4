/*
 * Checks through EquationParser that expressions evaluate to the expected numbers, to ten decimal
 * places. Malformed ones must raise ParseException at the expected position.
 */
using System;
using System.Linq;
using Xunit;

namespace IMPression.Tests
{
    public class EquationParserTests
    {
        private static double Evaluate(string equation)
        {
            return new EquationParser { Equation = equation }.Value;
        }

        /// <summary>
        /// "2^3^2" giving 512 proves ^ groups from the right, and "8/4/2 - 1" giving 0 proves /
        /// groups from the left. "2*-3" and "-sin(pi/2)" cover a minus where a value is expected.
        /// </summary>
        [Theory]
        [InlineData("1+2*3", 7)]
        [InlineData("2^3^2", 512)]
        [InlineData("(1+2)*3", 9)]
        [InlineData("[1+2]*3", 9)]
        [InlineData("8/4/2 - 1", 0)]
        [InlineData("-sin(pi/2)", -1)]
        [InlineData("2*-3", -6)]
        [InlineData("e", Math.E)]
        [InlineData("c", 299792458)]
        [InlineData("log(8;2)", 3)]
        [InlineData("betareg(2;3;0.4)", 0.5248)]
        [InlineData("max(1;7;3)", 7)]
        [InlineData("SIN(0)", 0)]
        [InlineData("max(sin(0)+5;3)", 5)]
        [InlineData("max(1;(2)+3)", 5)]
        [InlineData("max(sin(0)*cos(0);-1)", 0)]
        [InlineData("arctanh(0.5)", 0.5493061443340548)]
        public void EvaluatesExpressions(string equation, double expected)
        {
            Assert.Equal(expected, Evaluate(equation), 10);
        }

        [Fact]
        public void EvaluatesCallWithoutArguments()
        {
            double value = Evaluate("rand()");
            Assert.InRange(value, 0, 1);
            Assert.NotEqual(1, value);
        }

        [Fact]
        public void ListedLogarithmCallEvaluates()
        {
            // The listed signature's placeholders are replaced with numbers, so the listing itself
            // must form a call that parses.
            string listed = Function.FunctionsList.Single(f => f.StartsWith("log("));
            Assert.Equal(3, Evaluate(listed.Replace("base", "2").Replace("a", "8")), 10);
        }

        /// <summary>
        /// Index is where parsing stopped: "2+" fails at its end, "1 2" and "1+2)" at the character
        /// after a complete value, and unmatched or crossed brackets at the opening one.
        /// </summary>
        [Theory]
        [InlineData("2+", 2)]
        [InlineData("foo(1)", 0)]
        [InlineData("(1+2", 0)]
        [InlineData("sin 2", 0)]
        [InlineData("1 2", 2)]
        [InlineData("1+2)", 3)]
        [InlineData("(1+[2)]", 0)]
        public void RejectsMalformedExpressions(string equation, int index)
        {
            ParseException e = Assert.Throws<ParseException>(() => Evaluate(equation));
            Assert.Equal(index, e.Index);
        }
    }
}
