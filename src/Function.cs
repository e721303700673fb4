/*
 * Evaluates named math functions inside a parsed equation and holds the numeric routines behind
 * them. The static constructor fills five name-keyed tables, one per argument count, plus a
 * variadic table and a no-argument table. The instance constructor reads a lowercase name and a
 * parenthesised, ';'-separated argument list from the source text. Each argument becomes a child
 * Term. Reading Value evaluates the children, picks the table that matches the argument count,
 * applies the sign flag and returns the result. ToString writes the call back out in the same
 * name(arg;arg) form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IMPression
{
  /// <summary>
  /// An equation node for one function call. It keeps the lowercase name, the span of source text
  /// it was parsed from, and one Term per argument. Nothing is cached, so every read of Value
  /// evaluates the argument terms again.
  /// </summary>
  public class Function : EquationValue
  {
    #region Core
    /// <summary>
    /// One delegate type per arity, so each table's entries can be invoked with a fixed argument
    /// list. The table a name is registered in decides how many arguments that name accepts.
    /// </summary>
    delegate double FunctionCallback(double value);
    delegate double FunctionCallback2(double value, double value1);
    delegate double FunctionCallback3(double value, double value1, double value2);
    /// <summary>
    /// Entries in the variadic table get every argument value in one array, whatever the count.
    /// </summary>
    delegate double FunctionCallbackInf(params double[] values);
    delegate double FunctionCallbackNone();

    /// <summary>
    /// Display strings only, set once by the static constructor. They show the ';' argument syntax
    /// and also include constant names, so they are not the lookup keys.
    /// </summary>
    public static string[] FunctionsList { get; private set; }

    /// <summary>
    /// Sign flag that Value applies to the computed result by negating it after the callback
    /// returns.
    /// </summary>
    public override bool Signed
    {
      get { return m_signed; }
      set { m_signed = value; }
    }

    public override double Value
    {
      // The variadic table is checked first, then zero arguments, then counts one to three. A name
      // found in the variadic table is therefore never sent to a fixed-arity table.
      get
      {
        if (FunctionsInf.ContainsKey(m_func))
        {
          // Argument terms are evaluated in order into one array, so max(1;5;3) calls Max with [1,
          // 5, 3].
          var ret = FunctionsInf[m_func](m_terms.Select((x) => x.Value).ToArray());
          if (this.Signed) return -ret;
          else return ret;
        }
        else
        {
          // An empty Stack on the first term is treated as a call with no arguments. This check
          // comes before the count checks, so a call with nothing between its parentheses goes to
          // FunctionsNone even though m_terms holds one term.
          if (m_terms[0].Stack.Count == 0)
          {
            var ret = FunctionsNone[m_func]();
            if (this.Signed) return -ret;
            else return ret;
          }
          else if (m_terms.Count == 1)
          {
            // The dictionary indexer raises KeyNotFoundException when the name is registered only
            // under another arity, for example "sin" called with two arguments.
            var ret = Functions[m_func](m_terms[0].Value);
            if (this.Signed) return -ret;
            else return ret;
          }
          else if (m_terms.Count == 2)
          {
            var ret = Functions2[m_func](m_terms[0].Value, m_terms[1].Value);
            if (this.Signed) return -ret;
            else return ret;
          }
          else if (m_terms.Count == 3)
          {
            var ret = Functions3[m_func](m_terms[0].Value, m_terms[1].Value, m_terms[2].Value);
            if (this.Signed) return -ret;
            else return ret;
          }
          else
          {
            // Reached only with four or more arguments for a name that is not variadic. The
            // message text is in French, like the other parse errors in this class.
            throw new ParseException(string.Empty, 0, string.Format("Aucune fonction acceptant {0} arguments", m_terms.Count));
          }
        }
      }
    }

    /// <summary>
    /// Reports whether the identifier starting at index names a registered function in any of the
    /// five tables. The name is lowercased first, so "SIN" matches "sin". Names shorter than two
    /// characters are rejected, so single-letter identifiers are never treated as functions.
    /// </summary>
    public static bool IsValidDigit(string equation, int index)
    {
      string ret = Term.ExtractName(equation, index).ToLower();
      if (ret.Length < 2) return false;
      else if (Functions.ContainsKey(ret)) return true;
      else if (Functions2.ContainsKey(ret)) return true;
      else if (Functions3.ContainsKey(ret)) return true;
      else if (FunctionsInf.ContainsKey(ret)) return true;
      else if (FunctionsNone.ContainsKey(ret)) return true;
      else return false;
    }

    /// <summary>
    /// Instance form of the static check, used through the EquationValue override.
    /// </summary>
    public override bool IsValid(string equation, int index)
    {
      return IsValidDigit(equation, index);
    }

    /// <summary>
    /// Inclusive span from the first letter of the name to the closing parenthesis: "sin(x)" parsed
    /// at 0 ends at 5, giving a length of 6.
    /// </summary>
    public override int Length
    {
      get { return m_endIndex - m_startIndex + 1; }
    }

    /// <summary>
    /// Reciprocal trigonometric functions built from Math; a zero denominator follows IEEE division
    /// rules.
    /// </summary>
    public static double Sec(double a) { return 1 / Math.Cos(a); }
    public static double Csc(double a) { return 1 / Math.Sin(a); }
    public static double Cot(double a) { return 1 / Math.Tan(a); }

    /// <summary>
    /// Hyperbolic reciprocals, formed the same way from Math.Cosh, Math.Sinh and Math.Tanh.
    /// </summary>
    public static double Sech(double a) { return 1 / Math.Cosh(a); }
    public static double Csch(double a) { return 1 / Math.Sinh(a); }
    public static double Coth(double a) { return 1 / Math.Tanh(a); }

    /// <summary>
    /// Inverse reciprocal functions use the identity arcsec(a) = arccos(1/a) and its siblings.
    /// Arccot is pi/2 minus arctan, which gives values in (0, pi).
    /// </summary>
    public static double Arcsec(double a) { return Math.Acos(1 / a); }
    public static double Arccsc(double a) { return Math.Asin(1 / a); }
    public static double Arccot(double a) { return Constant.Pi / 2 - Math.Atan(a); }

    /// <summary>
    /// Inverse hyperbolic functions written as natural logarithms through Ln. For example,
    /// Arctanh(0.5) = 0.5 * ln(1.5 / 0.5) = 0.5 * ln 3 ≈ 0.549.
    /// </summary>
    public static double Arcsinh(double a) { return Function.Ln(a + Math.Sqrt(a * a + 1)); }
    public static double Arccosh(double a) { return Function.Ln(a + Math.Sqrt(a + 1) * Math.Sqrt(a - 1)); }
    public static double Arctanh(double a) { return .5 * Ln((1 + a) / (1 - a)); }

    /// <summary>
    /// Arccoth, Arccsch and Arcsech use the same logarithmic forms, applied to 1/a or to the ratio
    /// (a+1)/(a-1).
    /// </summary>
    public static double Arccoth(double a) { return .5 * Ln((a + 1) / (a - 1)); }
    public static double Arccsch(double a) { return Ln(1 / a + Math.Sqrt(1 / (a * a) + 1)); }
    public static double Arcsech(double a) { return Ln(1 / a + Math.Sqrt(1 / a + 1) * Math.Sqrt(1 / a - 1)); }

    //.Net does not provide implementations for these
    public static double Sinc(double a) { return Math.Sin(a) / a; }

    /// <summary>
    /// Natural log computed as Math.Log with base Constant.E, so it depends on that constant's
    /// value.
    /// </summary>
    public static double Ln(double value) { return Math.Log(value, Constant.E); }


    /// <summary>
    /// A single Random instance shared by every rand, randn and rand(a;b) call, created during
    /// static initialisation.
    /// </summary>
    static System.Random _rnd = new Random();
    public static double Rand() { return _rnd.NextDouble(); }

    /// <summary>
    /// Swaps the bounds so that a is the lower one, truncates both to int, and uses Random.Next,
    /// whose upper bound is exclusive. For example, randn(6;1) swaps to (1, 6) and returns an
    /// integer from 1 to 5.
    /// </summary>
    public static double RandN(double a, double b)
    {
      if (b <= a)
      {
        double temp = a;
        a = b;
        b = temp;
      }
      return _rnd.Next((int)a, (int)b);
    }

    /// <summary>
    /// Uniform value in [a, b) after the same swap. rand(5;2) becomes NextDouble() * 3 + 2.
    /// </summary>
    public static double Rand(double a, double b)
    {
      if (b <= a)
      {
        double temp = a;
        a = b;
        b = temp;
      }
      return _rnd.NextDouble() * (b - a) + a;
    }

    /// <summary>
    /// Integer exponents are computed by short multiplication chains, and any other exponent goes
    /// to Math.Pow. For example, d = 6 squares x once and then cubes the square.
    /// </summary>
    public static double Pow(double x, double d)
    {
      if (Math.Truncate(d) == d)
      {
        int y = (int)Math.Truncate(d);
        // Negative integer powers are reciprocals of the positive power: x^-2 becomes 1 /
        // Math.Pow(x, 2).
        if (y < 0) return 1 / Math.Pow(x, -y);
        else
        {
          switch (y)
          {
            case 0:
              return 1;
            case 1:
              return x;
            case 2:
              return x * x;
            case 3:
              return x * x * x;
            case 4:
              double square4 = x * x;
              return square4 * square4;
            case 5:
              double square = x * x;
              return square * square * x;
            case 6:
              double square6 = x * x;
              return square6 * square6 * square6;
            case 7:
              double cube7 = x * x * x;
              return cube7 * cube7 * x;
            case 8:
              double square8 = x * x;
              double quad8 = square8 * square8;
              return quad8 * quad8;
            case 9:
              double cube = x * x * x;
              return cube * cube * cube;
            case 10:
              double square10 = x * x;
              double quad10 = square10 * square10;
              return quad10 * quad10 * square10;
            case 12:
              double cube12 = x * x * x;
              double cubeCube12 = cube12 * cube12;
              return cubeCube12 * cubeCube12;
            case 16:
              double square16 = x * x;
              double quad16 = square16 * square16;
              double quadQuad16 = quad16 * quad16;
              return quadQuad16 * quadQuad16;
            // Integer exponents with no case of their own, such as 11, 13 to 15, or 17 and above,
            // fall through to Math.Pow.
            default:
              return Math.Pow(x, y);
          }
        }
      }
      return Math.Pow(x, d);
    }

    /// <summary>
    /// Exact floating-point equality, returned as 1 or 0 so the result can be used in further
    /// arithmetic.
    /// </summary>
    public static double Eq(double a, double b) { return a == b ? 1 : 0; }

    #endregion

    #region Function Library
    /// <summary>
    /// Returns NaN for negative or fractional input. Otherwise it recurses down to 1: Fact(4) = 4 *
    /// 3 * 2 * 1 = 24, while Fact(0) and Fact(1) both return 1.
    /// </summary>
    public static double Fact(double a)
    {
      if (Math.Truncate(a) != a || a < 0) return double.NaN;
      else return a > 1 ? a * Fact(a - 1) : 1;
    }

    /// <summary>
    /// Euclid's algorithm on doubles using %. GCD(12, 18) goes to GCD(18, 12), then GCD(12, 6),
    /// then GCD(6, 0), which gives 6.
    /// </summary>
    public static double GCD(double a, double b) { return b == 0 ? a : GCD(b, a % b); }

    /// <summary>
    /// Folds the pairwise GCD left to right over all arguments. Aggregate throws
    /// InvalidOperationException on an empty array.
    /// </summary>
    public static double GCD(params double[] a) { return a.Aggregate(GCD); }

    /// <summary>
    /// LCM from the product divided by the GCD: LCM(4, 6) = 24 / 2 = 12. The variadic form below
    /// folds it pairwise in the same way.
    /// </summary>
    public static double LCM(double a, double b) { return a * b / GCD(a, b); }

    public static double LCM(params double[] a) { return a.Aggregate(LCM); }

    /// <summary>
    /// Closed form built from powers of Constant.Phi and of -1/Constant.Phi, scaled by 1/sqrt(5).
    /// </summary>
    public static double Fibo(double a) { return 1 / Math.Sqrt(5) * (Math.Pow(Constant.Phi, a) - Math.Pow(-(1 / Constant.Phi), a)); }

    /// <summary>
    /// For even a the cosine term is 1, so the leading factor is 1. Fact2(4) = 1 * 2^2 * Gamma(3) =
    /// 4 * 2 = 8. For odd a the factor is sqrt(2/pi): Fact2(3) ≈ 0.798 * 2.828 * 1.329 ≈ 3.
    /// </summary>
    public static double Fact2(double a) { return Math.Pow(2 / Constant.Pi, 0.25 * (1 - Math.Cos(Constant.Pi * (a)))) * Math.Pow(2, a / 2) * Gamma(a / 2 + 1); }

    /// <summary>
    /// The digit count is truncated to int before it is passed to Math.Round.
    /// </summary>
    public static double Round(double a, double b) { return Math.Round(a, (int)b); }

    /// <summary>
    /// Cube root taken as Math.Pow with the double closest to one third.
    /// </summary>
    public static double CubeRoot(double a) { return Math.Pow(a, 0.33333333333333331); }

    /// <summary>
    /// Nth root taken as a to the power 1/n.
    /// </summary>
    public static double NthRoot(double a, double n) { return Math.Pow(a, 1.0 / n); }

    /// <summary>
    /// Max and Min use LINQ over the argument array, which throws on an empty sequence.
    /// </summary>
    public static double Max(params double[] a) { return a.Max(); }

    public static double Min(params double[] a) { return a.Min(); }

    /// <summary>
    /// Log of the beta function from three GammaLn calls. Non-positive z or w raises a
    /// ParseException that carries the offending value.
    /// </summary>
    public static double BetaLn(double z, double w)
    {
      if (z <= 0)
      {
        throw new ParseException(z.ToString(), 0, "z doit être positif.");
      }
      if (w <= 0)
      {
        throw new ParseException(w.ToString(), 0, "w doit être positif.");
      }
      return Function.GammaLn(z) + Function.GammaLn(w) - Function.GammaLn(z + w);
    }

    /// <summary>
    /// Exponentiates BetaLn, so Beta inherits its positivity checks.
    /// </summary>
    public static double Beta(double z, double w) { return Math.Exp(Function.BetaLn(z, w)); }

    /// <summary>
    /// Unregularized incomplete beta, computed as the regularized value times Beta(a, b).
    /// </summary>
    public static double BetaIncomplete(double a, double b, double x)
    {
      return Function.BetaRegularized(a, b, x) * Function.Beta(a, b);
    }

    /// <summary>
    /// Regularized incomplete beta I_x(a, b), evaluated as a continued fraction multiplied by the
    /// prefactor x^a (1-x)^b / B(a, b). Arguments are checked before any work: a and b must not be
    /// negative and x must lie in [0, 1].
    /// </summary>
    public static double BetaRegularized(double a, double b, double x)
    {
      if (a < 0)
      {
        throw new ParseException(a.ToString(), 0, "a doit être positif.");
      }
      if (b < 0)
      {
        throw new ParseException(b.ToString(), 0, "b doit être positif.");
      }
      if (x < 0 || x > 1)
      {
        throw new ParseException(x.ToString(), 0, "x doit être entre 0 et 1.");
      }
      double prefactor;
      // At the endpoints the prefactor is set to zero. x = 0 is never swapped, so it returns 0. x
      // = 1 is always swapped, so it returns 1 - 0 = 1.
      if (x == 0.0 || x == 1.0)
      {
        prefactor = 0.0;
      }
      else
      {
        // Computed in log space and then exponentiated. This expression is symmetric under the
        // swap below, so it stays valid whichever branch runs.
        prefactor = Math.Exp(Function.GammaLn(a + b) - Function.GammaLn(a) - Function.GammaLn(b) + a * Math.Log(x) + b * Math.Log(1 - x));
      }
      // Above the point (a+1)/(a+b+2) the fraction converges slowly. The code then uses I_x(a, b)
      // = 1 - I_{1-x}(b, a) and swaps x, a and b to match.
      bool swapped = x >= (a + 1.0) / (a + b + 2.0);
      // Any intermediate value smaller in magnitude than this floor is replaced by it, so the
      // reciprocals never divide by zero.
      double epsilon = Math.Pow(2.0, -53.0);
      if (swapped)
      {
        x = 1.0 - x;
        double temp = a;
        a = b;
        b = temp;
      }
      double aPlusB = a + b;
      double aPlusOne = a + 1.0;
      double aMinusOne = a - 1.0;
      double c = 1.0;
      double d = 1.0 - aPlusB * x / aPlusOne;
      if (Math.Abs(d) < epsilon)
      {
        d = epsilon;
      }
      d = 1.0 / d;
      double fraction = d;
      // Modified Lentz evaluation. Each pass applies one even-indexed term and then one
      // odd-indexed term, with j = 2i. That gives at most 280 terms before the loop gives up.
      for (int i = 1, j = 2; i <= 140; i++, j += 2)
      {
        double term = i * (b - i) * x / ((aMinusOne + j) * (a + j));
        d = 1.0 + term * d;
        if (Math.Abs(d) < epsilon)
        {
          d = epsilon;
        }
        c = 1.0 + term / c;
        if (Math.Abs(c) < epsilon)
        {
          c = epsilon;
        }
        d = 1.0 / d;
        fraction *= d * c;
        term = -(a + i) * (aPlusB + i) * x / ((a + j) * (aPlusOne + j));
        d = 1.0 + term * d;
        if (Math.Abs(d) < epsilon)
        {
          d = epsilon;
        }
        c = 1.0 + term / c;
        if (Math.Abs(c) < epsilon)
        {
          c = epsilon;
        }
        d = 1.0 / d;
        double delta = d * c;
        fraction *= delta;
        // Converged once the latest correction factor is within epsilon of 1. The swap is undone
        // here as well.
        if (Math.Abs(delta - 1.0) <= epsilon)
        {
          if (swapped)
          {
            return 1.0 - prefactor * fraction / a;
          }
          return prefactor * fraction / a;
        }
      }
      // Reached only if 140 passes did not converge. The last partial fraction is returned
      // unchanged.
      if (swapped)
      {
        return 1.0 - prefactor * fraction / a;
      }
      return prefactor * fraction / a;
    }

    /// <summary>
    /// Log-gamma through a Lanczos-style sum over GammaDk with shift GammaR. It is evaluated
    /// directly for z &gt;= 0.5. For smaller z the sum is taken at the reflected argument through
    /// the (i - z) terms, and the sin(pi z) factor applies the reflection.
    /// </summary>
    public static double GammaLn(double z)
    {
      if (z < 0.5)
      {
        double sum = Function.GammaDk[0];
        for (int i = 1; i <= Function.GammaN; i++)
        {
          sum += Function.GammaDk[i] / (i - z);
        }
        return 1.1447298858494002 - Math.Log(Math.Sin(Math.PI * z)) - Math.Log(sum) - 0.6207822376352452 - (0.5 - z) * Math.Log((0.5 - z + Function.GammaR) / Math.E);
      }
      else
      {
        double sum = Function.GammaDk[0];
        for (int i = 1; i <= Function.GammaN; i++)
        {
          sum += Function.GammaDk[i] / (z + i - 1.0);
        }
        return Math.Log(sum) + 0.6207822376352452 + (z - 0.5) * Math.Log((z - 0.5 + Function.GammaR) / Math.E);
      }
    }

    /// <summary>
    /// Upper regularized gamma Q(a, x). Non-positive x or a returns 1. The region where a series
    /// converges well is handled as 1 - P. Elsewhere a continued fraction is used, scaled by x^a
    /// e^-x / Gamma(a).
    /// </summary>
    public static double GammaUpperRegularized(double a, double x)
    {
      if (x <= 0.0 || a <= 0.0)
      {
        return 1.0;
      }
      // With x below 1 or below a, the lower series converges faster, so Q is taken as its
      // complement.
      if (x < 1.0 || x < a)
      {
        return 1.0 - Function.GammaLowerRegularized(a, x);
      }
      double prefactor = a * Math.Log(x) - x - Function.GammaLn(a);
      // When the log prefactor falls below this fixed cutoff, the result is set to 0 or 1 by
      // comparing a with x, without running the fraction.
      if (prefactor < -709.782712893384)
      {
        return (a < x) ? 0.0 : 1.0;
      }
      prefactor = Math.Exp(prefactor);
      double change;
      double nPlusOneMinusA = 1.0 - a;
      double partialDenominator = x + nPlusOneMinusA + 1.0;
      double n = 0.0;
      double prevNumerator = 1.0;
      double prevDenominator = x;
      // The fraction is advanced by a three-term recurrence on numerator and denominator
      // convergents. The previous pair seeds the first step.
      double numerator = x + 1.0;
      double denominator = partialDenominator * x;
      double fraction = numerator / denominator;
      do
      {
        n += 1.0;
        nPlusOneMinusA += 1.0;
        partialDenominator += 2.0;
        double partialNumerator = nPlusOneMinusA * n;
        double nextNumerator = numerator * partialDenominator - prevNumerator * partialNumerator;
        double nextDenominator = denominator * partialDenominator - prevDenominator * partialNumerator;
        // A zero denominator skips the ratio and forces change to 1 so the loop keeps going.
        if (nextDenominator != 0.0)
        {
          double nextFraction = nextNumerator / nextDenominator;
          change = Math.Abs((fraction - nextFraction) / nextFraction);
          fraction = nextFraction;
        }
        else
        {
          change = 1.0;
        }
        prevNumerator = numerator;
        numerator = nextNumerator;
        prevDenominator = denominator;
        denominator = nextDenominator;
        // Once the numerator exceeds 2^52, all four running values are multiplied by the same
        // small factor. Their ratios, and so the fraction, are unchanged, and the values stay
        // finite.
        if (Math.Abs(nextNumerator) > 4.503599627370496E+15)
        {
          prevNumerator *= 2.220446049250313E-16;
          numerator *= 2.220446049250313E-16;
          prevDenominator *= 2.220446049250313E-16;
          denominator *= 2.220446049250313E-16;
        }
      }
      while (change > 1E-15);
      return fraction * prefactor;
    }
    /// <summary>
    /// Multiplies by Gamma(a), which throws a ParseException for a &lt;= 0 even though the
    /// regularized call returns 1 there.
    /// </summary>
    public static double GammaUpperIncomplete(double a, double x)
    {
      return Function.GammaUpperRegularized(a, x) * Function.Gamma(a);
    }
    /// <summary>
    /// Lower incomplete gamma, computed as the regularized P(a, x) times Gamma(a).
    /// </summary>
    public static double GammaLowerIncomplete(double a, double x)
    {
      return Function.GammaLowerRegularized(a, x) * Function.Gamma(a);
    }
    /// <summary>
    /// Lower regularized gamma P(a, x). Negative inputs throw. For a = 0 the result is NaN at x = 0
    /// and 1 otherwise. For positive a, x = 0 gives 0.
    /// </summary>
    public static double GammaLowerRegularized(double a, double x)
    {
      if (a < 0.0)
      {
        throw new ParseException(a.ToString(), 0, "a doit être positif.");
      }
      if (x < 0.0)
      {
        throw new ParseException(x.ToString(), 0, "x doit être positif.");
      }
      if (a == 0.0)
      {
        if (x == 0.0)
        {
          return double.NaN;
        }
        return 1.0;
      }
      else
      {
        if (x == 0.0)
        {
          return 0.0;
        }
        double logPrefactor = a * Math.Log(x) - x - Function.GammaLn(a);
        // Below the cutoff, P is taken as 1 when a < x and 0 otherwise, the mirror image of the
        // upper function.
        if (logPrefactor < -709.782712893384)
        {
          return (a < x) ? 1.0 : 0.0;
        }
        // Power series: sum of x^n / ((a+1)...(a+n)), stopped when the last term falls below 1e-15
        // of the sum. For a = 1, x = 0.5: the prefactor is 0.5 e^-0.5 ≈ 0.303, the sum ≈ 1.297,
        // and the result ≈ 0.393 = 1 - e^-0.5.
        if (x <= 1.0 || x <= a)
        {
          double aPlusN = a;
          double term = 1.0;
          double sum = 1.0;
          do
          {
            aPlusN += 1.0;
            term = term * x / aPlusN;
            sum += term;
          }
          while (term / sum > 1E-15);
          return Math.Exp(logPrefactor) * sum / a;
        }
        // Same continued fraction as GammaUpperRegularized, including the rescaling above 2^52.
        // Its value is Q, so the result is returned as its complement.
        int n = 0;
        double nPlusOneMinusA = 1.0 - a;
        double partialDenominator = x + nPlusOneMinusA + 1.0;
        double prevNumerator = 1.0;
        double prevDenominator = x;
        double numerator = x + 1.0;
        double denominator = partialDenominator * x;
        double fraction = numerator / denominator;
        double change;
        do
        {
          n++;
          nPlusOneMinusA += 1.0;
          partialDenominator += 2.0;
          double partialNumerator = nPlusOneMinusA * n;
          double nextNumerator = numerator * partialDenominator - prevNumerator * partialNumerator;
          double nextDenominator = denominator * partialDenominator - prevDenominator * partialNumerator;
          if (nextDenominator != 0.0)
          {
            double nextFraction = nextNumerator / nextDenominator;
            change = Math.Abs((fraction - nextFraction) / nextFraction);
            fraction = nextFraction;
          }
          else
          {
            change = 1.0;
          }
          prevNumerator = numerator;
          numerator = nextNumerator;
          prevDenominator = denominator;
          denominator = nextDenominator;
          if (Math.Abs(nextNumerator) > 4.503599627370496E+15)
          {
            prevNumerator *= 2.220446049250313E-16;
            numerator *= 2.220446049250313E-16;
            prevDenominator *= 2.220446049250313E-16;
            denominator *= 2.220446049250313E-16;
          }
        }
        while (change > 1E-15);
        return 1.0 - Math.Exp(logPrefactor) * fraction;
      }
    }

    /// <summary>
    /// Finds x with P(a, x) = y0. It uses guarded Newton steps, then a search for an upper bound if
    /// needed, then bracketed bisection and interpolation. It throws ArgumentOutOfRangeException
    /// for a &lt;= 0 or y0 outside [0, 1]. NaN in either input gives NaN.
    /// </summary>
    public static double GammaLowerRegularizedInv(double a, double y0)
    {
      if (double.IsNaN(a) || double.IsNaN(y0))
      {
        return double.NaN;
      }
      if (a <= 0.0)
      {
        throw new ArgumentOutOfRangeException("a");
      }
      if (y0 < 0.0 || y0 > 1.0)
      {
        throw new ArgumentOutOfRangeException("y0");
      }
      // Exact endpoints: P = 0 only at x = 0, and P = 1 only in the limit, so the result is
      // positive infinity.
      if (y0 == 0.0)
      {
        return 0.0;
      }
      else if (y0 == 1.0)
      {
        return double.PositiveInfinity;
      }
      else
      {
        // From here y0 is the upper-tail target 1 - y0. From the Newton loop on, tail holds Q(a,x),
        // not P.
        y0 = 1.0 - y0;
        // The bracket runs from lowerX (with tail lowerTail) to upperX (with tail upperTail).
        // upperX starts at 2^52, which means no upper bound has been found yet. The check after the
        // Newton loop depends on this exact value.
        double upperX = 4.503599627370496E+15;
        double lowerX = 0.0;
        double lowerTail = 1.0;
        double upperTail = 0.0;
        // Starting point a * tail^3, where tail is built from step = 1/(9a) and ErfInv of the
        // upper-tail target.
        double step = 1.0 / (9.0 * a);
        double tail = 1.0 - step - 1.3859292911256331 * Function.ErfInv(2.0 * y0 - 1.0) * Math.Sqrt(step);
        double x = a * tail * tail * tail;
        double logGammaA = Function.GammaLn(a);
        // Makes at most GammaN Newton steps. If an iterate leaves the bracket or the derivative
        // underflows, step is set to 0.0625, which becomes the growth factor and the fallback.
        for (int i = 0; i < Function.GammaN; i++)
        {
          // An iterate outside the current bracket ends the Newton phase without evaluating P.
          if (x < lowerX || x > upperX)
          {
            step = 0.0625;
            break;
          }
          tail = 1.0 - Function.GammaLowerRegularized(a, x);
          // A tail value outside the tails recorded at the bracket ends also ends the Newton
          // phase.
          if (tail < upperTail || tail > lowerTail)
          {
            step = 0.0625;
            break;
          }
          // Q decreases as x grows, so a tail below the target means x is past the root and
          // becomes the upper end. Otherwise it becomes the lower end.
          if (tail < y0)
          {
            upperX = x;
            upperTail = tail;
          }
          else
          {
            lowerX = x;
            lowerTail = tail;
          }
          // Log of x^(a-1) e^-x / Gamma(a), the derivative of P in x. Q has the negative of this
          // as its slope, which is why the sign is flipped before dividing.
          step = (a - 1.0) * Math.Log(x) - x - logGammaA;
          if (step < -709.782712893384)
          {
            step = 0.0625;
            break;
          }
          step = -Math.Exp(step);
          step = (tail - y0) / step;
          // A Newton step smaller than 1e-15 relative to x counts as converged, and x is returned
          // directly.
          if (Math.Abs(step / x) < 1E-15)
          {
            return x;
          }
          // When the target tail is small and the step would remove more than a quarter of x, the
          // step is cut to a tenth of x.
          if (step > x / 4.0 && y0 < 0.05)
          {
            step = x / 10.0;
          }
          x -= step;
        }
        // If no point with Q < y0 was found, x is grown geometrically by (1+step). step doubles
        // each time until such a point bounds the root from above.
        if (upperX == 4.503599627370496E+15)
        {
          // Geometric growth needs a positive start, so a non-positive x is reset to 1.
          if (x <= 0.0)
          {
            x = 1.0;
          }
          while (upperX == 4.503599627370496E+15)
          {
            x = (1.0 + step) * x;
            tail = 1.0 - Function.GammaLowerRegularized(a, x);
            if (tail < y0)
            {
              upperX = x;
              upperTail = tail;
              break;
            }
            step += step;
          }
        }
        // Runs up to 400 rounds of bisection and interpolation inside [lowerX, upperX]. moves
        // counts consecutive moves of the same end: positive for the lower end and negative for the
        // upper end.
        int moves = 0;
        // The first trial point is the midpoint of the bracket.
        step = 0.5;
        for (int i = 0; i < 400; i++)
        {
          x = lowerX + step * (upperX - lowerX);
          tail = 1.0 - Function.GammaLowerRegularized(a, x);
          // Stops when the bracket's relative width (upperX-lowerX)/(lowerX+upperX) or the relative
          // residual is under 5e-15.
          double relative = (upperX - lowerX) / (lowerX + upperX);
          if (Math.Abs(relative) < 5.000000000000001E-15)
          {
            return x;
          }
          relative = (tail - y0) / y0;
          if (Math.Abs(relative) < 5.000000000000001E-15)
          {
            return x;
          }
          // A trial at or below zero returns 0.
          if (x <= 0.0)
          {
            return 0.0;
          }
          // Q at or above the target means x is still below the root, so x becomes the new lower
          // end.
          if (tail >= y0)
          {
            lowerX = x;
            lowerTail = tail;
            // A switch from moving the upper end resets the search to plain bisection.
            if (moves < 0)
            {
              moves = 0;
              step = 0.5;
            }
            else
            {
              // After more than one move of the lower end in a row, the next trial point is pushed
              // toward upperX. A single move uses linear interpolation of y0 between the bracket's
              // tails.
              if (moves > 1)
              {
                step = 0.5 * step + 0.5;
              }
              else
              {
                step = (y0 - upperTail) / (lowerTail - upperTail);
              }
            }
            moves++;
          }
          else
          {
            upperX = x;
            upperTail = tail;
            // A switch from moving the lower end resets to bisection in the same way.
            if (moves > 0)
            {
              moves = 0;
              step = 0.5;
            }
            else
            {
              // Repeated moves of the upper end halve the fraction, pulling the next trial point
              // toward lowerX.
              if (moves < -1)
              {
                step = 0.5 * step;
              }
              else
              {
                // Linear interpolation of the target between the two end tails, the same formula
                // as on the lower side.
                step = (y0 - upperTail) / (lowerTail - upperTail);
              }
            }
            moves--;
          }
        }
        // After 400 rounds without meeting either tolerance, the last trial point is returned.
        return x;
      }
    }

    /// <summary>
    /// Digamma psi(x). NaN and negative infinity give NaN, and non-positive integers are poles
    /// returning negative infinity. Negative arguments are reflected. Small positive arguments are
    /// shifted up to 12 or more with psi(x) = psi(x+1) - 1/x, then an asymptotic series in 1/x^2 is
    /// added.
    /// </summary>
    public static double DiGamma(double x)
    {
      if (double.IsNegativeInfinity(x) || double.IsNaN(x))
      {
        return double.NaN;
      }
      if (x <= 0.0 && Math.Floor(x) == x)
      {
        return double.NegativeInfinity;
      }
      if (x < 0.0)
      {
        // Reflection psi(x) = psi(1 - x) - pi cot(pi x), written with tan(-pi x) to carry the
        // sign.
        return Function.DiGamma(1.0 - x) + Math.PI / Math.Tan(-Math.PI * x);
      }
      // Near zero psi(x) ~ -gamma - 1/x + (pi^2/6)x, where 1.6449... is pi^2/6.
      if (x <= 1E-06)
      {
        return -Constant.EulerGamma - 1.0 / x + 1.6449340668482264 * x;
      }
      double result = 0.0;
      // Each pass subtracts 1/x and moves x up by one. psi(1) is built as -(1 + 1/2 + ... + 1/11)
      // plus the series evaluated at 12.
      while (x < 12.0)
      {
        result -= 1.0 / x;
        x += 1.0;
      }
      if (x >= 12.0)
      {
        double inverse = 1.0 / x;
        // Leading terms ln x - 1/(2x). The nested expression that follows is a Horner evaluation
        // of the remaining terms in powers of 1/x^2.
        result += Math.Log(x) - 0.5 * inverse;
        inverse *= inverse;
        result -= inverse * (0.08333333333333333 - inverse * (0.008333333333333333 - inverse * (0.003968253968253968 - inverse * (0.004166666666666667 - inverse * 0.007575757575757576))));
      }
      return result;
    }
    /// <summary>
    /// Inverts DiGamma by a walk that starts from e^p. Steps halve from 1 down to 1e-15 and follow
    /// the sign of p - psi(x). The total possible movement is just under 2, so the answer must
    /// lie within that distance of e^p.
    /// </summary>
    public static double DiGammaInv(double p)
    {
      if (double.IsNaN(p))
      {
        return double.NaN;
      }
      // psi(x) tends to negative infinity as x approaches 0 from above, so that limit maps back to
      // 0.
      if (double.IsNegativeInfinity(p))
      {
        return 0.0;
      }
      if (double.IsPositiveInfinity(p))
      {
        return double.PositiveInfinity;
      }
      double x = Math.Exp(p);
      for (double step = 1.0; step > 1E-15; step /= 2.0)
      {
        x += step * Math.Sign(p - Function.DiGamma(x));
      }
      return x;
    }

    /// <summary>
    /// Erf handles zero, infinities and NaN directly, then calls ErfImp with invert false.
    /// </summary>
    public static double Erf(double x)
    {
      if (x == 0.0)
      {
        return 0.0;
      }
      if (double.IsPositiveInfinity(x))
      {
        return 1.0;
      }
      if (double.IsNegativeInfinity(x))
      {
        return -1.0;
      }
      if (double.IsNaN(x))
      {
        return double.NaN;
      }
      return Function.ErfImp(x, false);
    }
    /// <summary>
    /// Complement counterpart of Erf: the same special cases with complementary values, then ErfImp
    /// with invert true.
    /// </summary>
    public static double Erfc(double x)
    {
      if (x == 0.0)
      {
        return 1.0;
      }
      if (double.IsPositiveInfinity(x))
      {
        return 0.0;
      }
      if (double.IsNegativeInfinity(x))
      {
        return 2.0;
      }
      if (double.IsNaN(x))
      {
        return double.NaN;
      }
      return Function.ErfImp(x, true);
    }

    /// <summary>
    /// Inverse error function. Inputs at or beyond ±1 give infinities. Otherwise the sign is split
    /// off and the magnitude p goes to ErfInvImpl with q = 1 - p.
    /// </summary>
    public static double ErfInv(double z)
    {
      if (z == 0.0)
      {
        return 0.0;
      }
      if (z >= 1.0)
      {
        return double.PositiveInfinity;
      }
      if (z <= -1.0)
      {
        return double.NegativeInfinity;
      }
      double p;
      double q;
      double s;
      // For z = -0.3 this gives p = 0.3, q = 0.7 and s = -1, so the result is the negated inverse
      // of 0.3.
      if (z < 0.0)
      {
        p = -z;
        q = 1.0 - p;
        s = -1.0;
      }
      else
      {
        p = z;
        q = 1.0 - z;
        s = 1.0;
      }
      return Function.ErfInvImpl(p, q, s);
    }

    /// <summary>
    /// Numeric form of the invert flag, registered as "erfimpl" so that expressions can call it.
    /// Only 0 (erf) and 1 (erfc) are mapped to the bool overload. Any other flag value returns 0.
    /// </summary>
    private static double ErfImp(double z, double invert)
    {
      if (invert != 1.0 && invert != 0.0)
        return 0;
      return Function.ErfImp(z, invert == 1.0);
    }
    /// <summary>
    /// Computes erf(z) or, when invert is true, erfc(z), using piecewise rational approximations.
    /// Below 0.5 it evaluates erf directly. From 0.5 up to 110 it evaluates erfc directly. Beyond
    /// that erfc is taken as zero.
    /// </summary>
    private static double ErfImp(double z, bool invert)
    {
      // Negative arguments use symmetry. erf is odd. For z < -0.5, erfc(z) = 2 - erfc(-z). For
      // -0.5 <= z < 0, erfc(z) = 1 + erf(-z).
      if (z < 0.0)
      {
        if (!invert)
        {
          return -Function.ErfImp(-z, false);
        }
        if (z < -.5)
        {
          return 2.0 - Function.ErfImp(-z, true);
        }
        return 1.0 + Function.ErfImp(-z, false);
      }

      double result;
      if (z < 0.5)
      {
        // For tiny z only the linear term matters, so the rational part is reduced to its constant
        // coefficient.
        if (z < 1e-10)
        {
          result = z * 1.125 + z * 0.0033791670955125737;
        }
        else
        {
          double[] num = new double[]
                    {
                        0.0033791670955125737,
                        -0.0007369565304816795,
                        -0.3747323373929196,
                        0.08174424487335873,
                        -0.04210893199365486,
                        0.007016570951209575,
                        -0.004950912559824351,
                        0.0008716465990379225
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        -0.21808821808792464,
                        0.4125429727254421,
                        -0.08418911478731067,
                        0.06553388564002416,-0.012001960445494177,
                        0.00408165558926174,
                        -0.0006159007215577697
                    }; // Includes a leading 1 so that indexing is the same for both
          // Each table lists coefficients from the constant term upward, matching Polynomial's
          // Horner order.
          result = z * 1.125 + z * Function.Polynomial(z, num) / Function.Polynomial(z, denom);
        }
      }
      else if (z < 110.0)
      {
        // This branch computes erfc, so invert is flipped. Asking for erf then ends with 1 - erfc,
        // and asking for erfc skips the final subtraction.
        invert = !invert;
        double rational;
        double coefP;
        if (z < 0.75)
        {
          double[] num = new double[]
                    {
                        -0.03617903907182625,
                        0.2922518834448827,
                        0.2814470417976045,
                        0.12561020886276694,
                        0.027413502826893053,
                        0.0025083967216806575 // Numerator coefficients
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        1.8545005897903486,
                        1.4357580303783142,
                        0.5828276587530365,
                        0.12481047693294975,
                        0.011372417654635328 // Denominator coefficients, includes leading 1 so that indexing is the same for both
                    };
          // Each interval evaluates its rational function in z minus the interval's lower bound,
          // here 0.5, and has its own coefP.
          rational = (Function.Polynomial(z - 0.5, num) / Function.Polynomial(z - 0.5, denom));
          coefP = 0.3440242111682892;
        }
        else if (z < 1.25)
        {
          double[] num = new double[]
                    {
                        -0.03978768926111369,
                        0.1531652124678783,
                        0.19126029560093624,
                        0.10276327061989304,
                        0.029637090615738836,
                        0.004609348678027549,
                        0.0003076078203486802 // Numerator coefficients
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        1.955200729876277,
                        1.6476231719938486,
                        0.7682386070221262,
                        0.20979318593650978,
                        0.031956931689991336,
                        0.0021336316089578537 // Denominator coefficients, includes leading 1 so that indexing is the same for both
                    };
          rational = (Function.Polynomial(z - 0.75, num) / Function.Polynomial(z - 0.75, denom));
          coefP = 0.4199909269809723;
        }
        else if (z < 2.25)
        {
          double[] num = new double[]
                    {
                        -0.030083856055794972,
                        0.05385788298444545,
                        0.07262115416519142,
                        0.036762846988804936,
                        0.009646290155725275,
                        0.0013345348007529107,
                        7.780875997825043e-05 // Numerator coefficients
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        1.7596709814716753,
                        1.3288357143796112,
                        0.5525285965087576,
                        0.13379305694133287,
                        0.017950964517628076,
                        0.0010471244001993736,
                        -1.0664038182035734e-08 // Denominator coefficients, includes leading 1 so that indexing is the same for both
                    };
          rational = (Function.Polynomial(z - 1.25, num) / Function.Polynomial(z - 1.25, denom));
          coefP = 0.48986250162124634;
        }
        else if (z < 3.5)
        {
          double[] num = new double[]
                    {
                        -0.011790757013722784,
                        0.01426213209053881,
                        0.020223443590296084,
                        0.009306682999904321,
                        0.00213357802422066,
                        0.00025022987386460105,
                        1.2053491221958819e-05 // Numerator coefficients
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        1.5037622520362048,
                        0.9653977862044629,
                        0.3392652304767967,
                        0.06897406495415698,
                        0.007710602624917683,
                        0.0003714211015310693 // Denominator coefficients, includes leading 1 so that indexing is the same for both
                    };
          rational = (Function.Polynomial(z - 2.25, num) / Function.Polynomial(z - 2.25, denom));
          coefP = 0.5317370891571045;
        }
        else if (z < 5.25)
        {
          double[] num = new double[]
                    {
                        -0.005469547955387293,
                        0.004041902787317071,
                        0.005496336955316117,
                        0.002126164726039454,
                        0.0003949840144950839,
                        3.655654770644424e-05,
                        1.3548589710993232e-06 // Numerator coefficients
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        1.2101969777363077,
                        0.6209146682211439,
                        0.17303843066114277,
                        0.027655081377343203,
                        0.0024062597442430973,
                        8.918118172513365e-05,
                        -4.655288362833827e-12 // Denominator coefficients, includes leading 1 so that indexing is the same for both
                    };
          rational = (Function.Polynomial(z - 3.5, num) / Function.Polynomial(z - 3.5, denom));
          coefP = 0.5489973425865173;
        }
        else if (z < 8.0)
        {
          double[] num = new double[]
                    {
                        -0.0027072253590577837,
                        0.00131875634250294,
                        0.0011992593326100233,
                        0.00027849619811344664,
                        2.6782298821833186e-05,
                        9.230436723150282e-07 // Numerator coefficients
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        0.8146328085431416,
                        0.26890166585629954,
                        0.044987721610304114,
                        0.0038175966332024847,
                        0.00013157189788859692,
                        4.048153596757641e-12 // Denominator coefficients, includes leading 1 so that indexing is the same for both
                    };
          rational = (Function.Polynomial(z - 5.25, num) / Function.Polynomial(z - 5.25, denom));
          coefP = 0.5571740865707397;
        }
        else if (z < 11.5)
        {
          double[] num = new double[]
                    {
                        -0.001099467206917422,
                        0.00040642544275042267,
                        0.0002744994894169007,
                        4.652937706466594e-05,
                        3.2095542539576746e-06,
                        7.782860181450209e-08 // Numerator coefficients
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        0.5881737106118461,
                        0.13936333128940975,
                        0.016632934041708368,
                        0.0010002392131023491,
                        2.4254837521587224e-05 // Denominator coefficients, includes leading 1 so that indexing is the same for both
                    };
          rational = (Function.Polynomial(z - 8, num) / Function.Polynomial(z - 8, denom));
          coefP = 0.5609807968139648;
        }
        else if (z < 17.0)
        {
          double[] num = new double[]
                    {
                        -0.0005690799360109496,
                        0.00016949854037376225,
                        5.184723545811009e-05,
                        3.8281931223192885e-06,
                        8.249899312818944e-08 // Numerator coefficients
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        0.33963725005113937,
                        0.04347264787031066,
                        0.002485493352246371,
                        5.356333053371529e-05,
                        -1.1749094440545958e-13 // Denominator coefficients, includes leading 1 so that indexing is the same for both
                    };
          rational = (Function.Polynomial(z - 11.5, num) / Function.Polynomial(z - 11.5, denom));
          coefP = 0.5626493692398071;
        }
        else if (z < 24.0)
        {
          double[] num = new double[]
                    {
                        -0.00024131359948399134,
                        5.742249752025015e-05,
                        1.1599896292738377e-05,
                        5.817621344025938e-07,
                        8.539715550856736e-09 // Numerator coefficients
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        0.23304413829968784,
                        0.02041869405464403,
                        0.0007971856475643983,
                        1.1701928167017232e-05 // Denominator coefficients, includes leading 1 so that indexing is the same for both
                    };
          rational = (Function.Polynomial(z - 17, num) / Function.Polynomial(z - 17, denom));
          coefP = 0.5634598135948181;
        }
        else if (z < 38.0)
        {
          double[] num = new double[]
                    {
                        -0.00014667469927776036,
                        1.6266655211228053e-05,
                        2.6911624850916523e-06,
                        9.79584479468092e-08,
                        1.0199464762572346e-09 // Numerator coefficients
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        0.16590781294484722,
                        0.010336171619150588,
                        0.0002865930263738684,
                        2.9840157084090034e-06 // Denominator coefficients, includes leading 1 so that indexing is the same for both
                    };
          rational = (Function.Polynomial(z - 24, num) / Function.Polynomial(z - 24, denom));
          coefP = 0.5638477802276611;
        }
        else if (z < 60.0)
        {
          double[] num = new double[]
                    {
                        -5.839057976297718e-05,
                        4.125103251054962e-06,
                        4.3179092242025094e-07,
                        9.933651555900132e-09,
                        6.534805100201047e-11 // Numerator coefficients
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        0.10507708607203992,
                        0.004142784286754756,
                        7.263387546445238e-05,
                        4.778184710473988e-07 // Denominator coefficients, includes leading 1 so that indexing is the same for both
                    };
          rational = (Function.Polynomial(z - 38, num) / Function.Polynomial(z - 38, denom));
          coefP = 0.5640528202056885;
        }
        else if (z < 85.0)
        {
          double[] num = new double[]
                    {
                        -1.9645779760922958e-05,
                        1.572438876668007e-06,
                        5.439025111927009e-08,
                        3.174724923691177e-10 // Numerator coefficients
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        0.05280398924095763,
                        0.0009268760691517533,
                        5.410117232266303e-06,
                        5.350938458036424e-16 // Denominator coefficients, includes leading 1 so that indexing is the same for both
                    };
          rational = (Function.Polynomial(z - 60, num) / Function.Polynomial(z - 60, denom));
          coefP = 0.5641309022903442;
        }
        else
        {
          double[] num = new double[]
                    {
                        -7.892247039787227e-06,
                        6.22088451660987e-07,
                        1.457284456768824e-08,
                        6.037155055427153e-11 // Numerator coefficients
                    };
          double[] denom = new double[]
                    {
                        1.0,
                        0.03753288463562937,
                        0.0004679195359746253,
                        1.9384703927584565e-06 // Denominator coefficients, includes leading 1 so that indexing is the same for both
                    };
          rational = (Function.Polynomial(z - 85, num) / Function.Polynomial(z - 85, denom));
          coefP = 0.5641584396362305;
        }
        // erfc is formed as e^(-z^2) / z times the sum of the interval constant and the rational
        // correction.
        double exp1 = Math.Exp(-z * z) / z;
        result = exp1 * coefP + exp1 * rational;
      }
      else
      {
        // At 110 and above, erfc is set to 0, and the flip makes a request for erf return 1.
        result = 0.0;
        invert = !invert;
      }
      // Converts between erf and erfc whenever the computed quantity is not the one requested.
      if (invert)
      {
        result = 1.0 - result;
      }
      return result;
    }

    /// <summary>
    /// Inverse error function for p in [0, 1) with q = 1 - p, multiplied by the sign s at the end.
    /// The central region p &lt;= 0.5 uses one rational function. Otherwise q &gt;= 0.25 uses a
    /// log-based form, and smaller q uses t = sqrt(-ln q) with separate fits on t intervals split
    /// at 3, 6, 18 and 44.
    /// </summary>
    private static double ErfInvImpl(double p, double q, double s)
    {
      double result;
      if (p <= 0.5)
      {
        double[] y = new double[]
                {
                    -0.0005087819496582806,
                    -0.008368748197417368,
                    0.03348066254097446,
                    -0.012692614766297404,
                    -0.03656379714117627,
                    0.02198786811111689,
                    0.008226878746769157,
                    -0.005387729650712429
                };
        double[] r = new double[]
                {
                    1.0,
                    -0.9700050433032906,
                    -1.5657455823417585,
                    1.5622155839842302,
                    0.662328840472003,
                    -0.7122890234154284,
                    -0.05273963823400997,
                    0.07952836873415717,
                    -0.0023339375937419,
                    0.0008862163904564247
                };
        // In the central region the result is p(p + 10) times the sum of a fixed constant and a
        // rational function of p.
        double r2 = p * (p + 10.0);
        double rational = Function.Polynomial(p, y) / Function.Polynomial(p, r);
        result = r2 * 0.08913147449493408 + r2 * rational;
      }
      else
      {
        if (q >= 0.25)
        {
          double[] y = new double[]
                    {
                        -0.20243350835593876,
                        0.10526468069939171,
                        8.3705032834312,
                        17.644729840837403,
                        -18.851064805871424,
                        -44.6382324441787,
                        17.445385985570866,
                        21.12946554483405,
                        -3.6719225470772936
                    };
          double[] r = new double[]
                    {
                        1.0,
                        6.242641248542475,
                        3.971343795334387,
                        -28.66081804998,
                        -20.14326346804852,
                        48.560921310873994,
                        10.826866735546016,
                        -22.643693341313973,
                        1.7211476576120028
                    };
          // Middle region: the rational function is evaluated in q - 0.25, and its sum with a
          // fixed constant divides sqrt(-2 ln q).
          double r2 = Math.Sqrt(-2.0 * Math.Log(q));
          double shifted = q - 0.25;
          double rational = Function.Polynomial(shifted, y) / Function.Polynomial(shifted, r);
          result = r2 / (2.249481201171875 + rational);
        }
        else
        {
          // Tail regions: the result is t times the sum of an interval constant and a rational
          // function in t minus the interval's lower bound.
          double t = Math.Sqrt(-Math.Log(q));
          if (t < 3.0)
          {
            double[] y = new double[]
                        {
                            -0.1311027816799519,
                            -0.16379404719331705,
                            0.11703015634199525,
                            0.38707973897260434,
                            0.3377855389120359,
                            0.14286953440815717,
                            0.029015791000532906,
                            0.0021455899538880526,
                            -6.794655751811263e-07,
                            2.8522533178221704e-08,
                            -6.81149956853777e-10
                        };
            double[] r = new double[]
                        {
                            1.0,
                            3.4662540724256723,
                            5.381683457070069,
                            4.778465929458438,
                            2.5930192162362027,
                            0.848854343457902,
                            0.15226433829533179,
                            0.011059242293464892
                        };
            double shifted = t - 1.125;
            double rational = Function.Polynomial(shifted, y) / Function.Polynomial(shifted, r);
            result = 0.807220458984375 * t + rational * t;
          }
          else if (t < 6.0)
          {
            double[] y = new double[]
                        {
                            -0.0350353787183178,
                            -0.0022242652921344794,
                            0.018557330651423107,
                            0.009508047013259196,
                            0.0018712349281955923,
                            0.00015754461742496055,
                            4.60469890584318e-06,
                            -2.304047769118826e-10,
                            2.6633922742578204e-12
                        };
            double[] r = new double[]
                        {
                            1.0,
                            1.3653349817554064,
                            0.7620591645536234,
                            0.22009110576413124,
                            0.03415891436709477,
                            0.00263861676657016,
                            7.646752923027944e-05
                        };
            double shifted = t - 3.0;
            double rational = Function.Polynomial(shifted, y) / Function.Polynomial(shifted, r);
            result = 0.9399557113647461 * t + rational * t;
          }
          else if (t < 18.0)
          {
            double[] y = new double[]
                        {
                            -0.016743100507663373,
                            -0.0011295143874558028,
                            0.001056288621524929,
                            0.00020938631748758808,
                            1.4962478375834237e-05,
                            4.4969678992770644e-07,
                            4.625961635228786e-09,
                            -2.811287356288318e-14,
                            9.905570997331033e-17
                        };
            double[] r = new double[]
                        {
                            1.0,
                            0.5914293448864175,
                            0.1381518657490833,
                            0.016074608709367652,
                            0.0009640118070051656,
                            2.7533547476472603e-05,
                            2.82243172016108e-07
                        };
            double shifted = t - 6.0;
            double rational = Function.Polynomial(shifted, y) / Function.Polynomial(shifted, r);
            result = 0.9836282730102539 * t + rational * t;
          }
          else if (t < 44.0)
          {
            double[] y = new double[]
                        {
                            -0.002497821279189813,
                            -7.79190719229054e-06,
                            2.5472303741302746e-05,
                            1.6239777734251093e-06,
                            3.963410113048012e-08,
                            4.116328311909442e-10,
                            1.4559628671867504e-12,
                            -1.1676501239718427e-18
                        };
            double[] r = new double[]
                        {
                            1.0,
                            0.2071231122144225,
                            0.01694108381209759,
                            0.0006905382656226846,
                            1.4500735981823264e-05,
                            1.4443775662814415e-07,
                            5.097612765997785e-10
                        };
            double shifted = t - 18.0;
            double rational = Function.Polynomial(shifted, y) / Function.Polynomial(shifted, r);
            result = 0.9971456527709961 * t + rational * t;
          }
          else
          {
            double[] y = new double[]
                        {
                            -0.0005390429110190785,
                            -2.8398759004727723e-07,
                            8.994651148922914e-07,
                            2.2934585926592085e-08,
                            2.2556144486350015e-10,
                            9.478466275030226e-13,
                            1.3588013010892486e-15,
                            -3.4889039339994887e-22
                        };
            double[] r = new double[]
                        {
                            1.0,
                            0.08457462340018994,
                            0.002820929847262647,
                            4.682929219408942e-05,
                            3.999688121938621e-07,
                            1.6180929088790448e-09,
                            2.315586083102596e-12
                        };
            double shifted = t - 44.0;
            double rational = Function.Polynomial(shifted, y) / Function.Polynomial(shifted, r);
            result = 0.9994134902954102 * t + rational * t;
          }
        }
      }
      return s * result;
    }

    /// <summary>
    /// Horner evaluation where args[0] is z and the remaining entries are coefficients from the
    /// constant term up. polynomial(2;1;3;5) runs 5, then 5*2+3 = 13, then 13*2+1 = 27, which is 1
    /// + 3*2 + 5*4.
    /// </summary>
    public static double Polynomial(params double[] args)
    {
      double z = args[0];
      var coefficients = args.ToList();
      coefficients.RemoveAt(0);
      double[] array = coefficients.ToArray();
      // Horner starts from the highest-degree coefficient and works back toward the constant term.
      double result = array[array.Length - 1];
      for (int i = array.Length - 2; i >= 0; i--)
      {
        result *= z;
        result += array[i];
      }
      return result;
    }

    /// <summary>
    /// Array form used by the erf code. It copies the coefficients into a new list with z in front
    /// and delegates to the variadic form.
    /// </summary>
    public static double Polynomial(double z, double[] coeffs)
    {
      var ret = new List<double>(coeffs);
      ret.Insert(0, z);
      return Function.Polynomial(ret.ToArray());
    }

    /// <summary>
    /// Harmonic number from H_t = EulerGamma + psi(t + 1). Fractional t returns 0. For t = 1,
    /// psi(2) = 1 - EulerGamma, so the result is 1.
    /// </summary>
    public static double Harmonic(double t)
    {
      if (Math.Truncate(t) != t) return 0;
      return Constant.EulerGamma + Function.DiGamma(t + 1);
    }

    /// <summary>
    /// Sum of k^-m for k = 1..n. Fractional n returns 0, and n &lt;= 0 returns 0 because the loop
    /// never runs. For n = 3, m = 2 the sum is 1 + 1/4 + 1/9 ≈ 1.361.
    /// </summary>
    public static double GeneralHarmonic(double n, double m)
    {
      if (Math.Truncate(n) != n) return 0;
      double result = 0.0;
      for (int i = 0; i < n; i++)
      {
        result += Math.Pow(i + 1, -m);
      }
      return result;
    }

    /// <summary>
    /// Gamma for positive x, using a separate method for each range. Below 0.001 a two-term
    /// approximation is used. Below 12 the argument is reduced to [1, 2) and a rational fit is
    /// applied. Up to 171.624 the value is exp(LogGamma). Above that it returns infinity, and
    /// non-positive input throws.
    /// </summary>
    public static double Gamma(double x)
    {
      if (x <= 0)
      {
        string msg = string.Format("Argument invalide {0}. L'argument doit être positif.", x);
        throw new ParseException(x.ToString(), 0, msg);
      }
      // Near zero, Gamma(x) ~ 1/(x(1 + gamma x)), with gamma the Euler-Mascheroni constant.
      if (x < 0.001)
        return 1 / (x * (1 + Constant.EulerGamma * x));

      if (x < 12)
      {
        double z = x;

        int n = 0;
        // For x < 1 the fit is evaluated at x + 1, and Gamma(x) = Gamma(x + 1) / x undoes the
        // shift.
        bool invert = z < 1;

        if (invert)
        {
          ++z;
        }
        else
        {
          // For x >= 1, n is floor(x) - 1, which moves z into [1, 2). For x = 4.5, n = 3 and z =
          // 1.5.
          n = (int)Math.Floor(z) - 1;
          z -= n;
        }

        double[] num = new double[]
                {
                    -1.716185138865495,
                    24.76565080557592,
                    -379.80425647094563,
                    629.3311553128184,
                    866.9662027904133,
                    -31451.272968848367,
                    -36144.413418691176,
                    66456.14382024054,
                };

        double[] denom = new double[]
                {
                    -30.840230011973897,
                    315.35062697960416,
                    -1015.1563674902192,
                    -3107.771671572311,
                    22538.11842098015,
                    4755.846277527881,
                    -134659.9598649693,
                    -115132.25967555349
                };

        double num2 = 0.0;
        double denom2 = 1.0;

        double z2 = z - 1;

        // Horner loops in z - 1 for both polynomials. The numerator picks up an extra factor of (z
        // - 1) and the denominator starts from 1.
        for (int i = 0; i < 8; i++)
        {
          num2 = (num2 + num[i]) * z2;
          denom2 = denom2 * z2 + denom[i];
        }

        double ret = num2 / denom2 + 1;

        if (invert)
        {
          // In the shifted case, z - 1 equals the original x.
          ret /= z - 1;
        }
        else
        {
          // Multiplies back up by z, z+1, and so on. For x = 4.5 the fit gives Gamma(1.5) ≈ 0.886,
          // and multiplying by 1.5, 2.5 and 3.5 gives ≈ 11.63.
          for (int i = 0; i < n; i++) ret *= z++;
        }

        return ret;
      }

      if (x > 171.624)
        return double.PositiveInfinity;//Overflow

      // LogGamma handles x >= 12 without calling back into Gamma, so the two methods never recurse
      // into each other.
      return Math.Exp(Function.LogGamma(x));
    }

    /// <summary>
    /// Natural log of Gamma. Below 12 it takes the log of Gamma's value. From 12 up it uses the
    /// Stirling asymptotic series, with its correction sum evaluated by Horner in 1/x^2 and divided
    /// by x.
    /// </summary>
    public static double LogGamma(double x)
    {
      if (x <= 0)
      {
        string msg = string.Format("Argument invalide {0}. L'argument doit être positif.", x);
        throw new ParseException(x.ToString(), 0, msg);
      }
      if (x < 12)
      {
        return Math.Log(Math.Abs(Gamma(x)));
      }
      //Abramowitz and Stegun 6.1.41
      //Asymptotic series should be good to at least 11 or 12 figures
      //For error analysis, seee Whittiker and Watson
      //A Course in Modern Analysis(1927), page 252

      double[] C ={
	        1.0/12.0,
	        -1.0/360.0,
	        1.0/1260.0,
	        -1.0/1680.0,
	        1.0/1188.0,
	        -691.0/360360.0,
	        1.0/156.0,
	        -3617.0/122400.0
	    };
      double z = 1.0 / (x * x);
      double sum = C[7];
      for (int i = 6; i >= 0; i--)
      {
        sum *= z;
        sum += C[i];
      }
      double series = sum / x;

      const double halfLogTwoPi = 0.9189385332046728;
      // Stirling form: (x - 0.5) ln x - x + ln(2 pi)/2 plus the correction series.
      double logGamma = (x - 0.5) * Math.Log(x) - x + halfLogTwoPi + series;
      return logGamma;
    }
    #endregion

    #region Variables
    /// <summary>
    /// GammaN is the number of terms after GammaDk[0] in the GammaLn sum, so GammaDk must hold
    /// GammaN + 1 entries. It also caps the Newton steps in GammaLowerRegularizedInv.
    /// </summary>
    private const int GammaN = 10;
    private const double GammaR = 10.900511;
    /// <summary>
    /// Lookup tables keyed by lowercase name, one per arity, filled only by the static constructor.
    /// A name may appear in more than one table, as "rand" does.
    /// </summary>
    private static Dictionary<string, FunctionCallback> Functions = new Dictionary<string, FunctionCallback>();

    private static Dictionary<string, FunctionCallback2> Functions2 = new Dictionary<string, FunctionCallback2>();

    private static Dictionary<string, FunctionCallback3> Functions3 = new Dictionary<string, FunctionCallback3>();

    private static Dictionary<string, FunctionCallbackInf> FunctionsInf = new Dictionary<string, FunctionCallbackInf>();

    private static Dictionary<string, FunctionCallbackNone> FunctionsNone = new Dictionary<string, FunctionCallbackNone>();

    static readonly double[] GammaDk ={
                2.4857408913875355e-05,
                1.0514237858172197,
                -3.4568709722201625,
                4.512277094668948,
                -2.9828522532357664,
                1.056397115771267,
                -0.19542877319164587,
                0.01709705434044412,
                -0.0005719261174043057,
                4.633994733599057e-06,
                -2.7199490848860772e-09
            };

    /// <summary>
    /// m_startIndex and m_endIndex are positions in the source string of the name's first letter
    /// and the closing parenthesis. m_terms holds the parsed arguments in order.
    /// </summary>
    private int m_startIndex;
    private int m_endIndex;
    private List<Term> m_terms;

    #endregion

    /// <summary>
    /// Runs once before the class is first used, so IsValidDigit and Value always see the complete
    /// tables. Keys must be lowercase because lookups lowercase the name first.
    /// </summary>
    static Function()
    {
      //********Math functions with an input and output value.********

      //Absolute Value
      Functions["abs"] = Math.Abs;

      //Factorial
      Functions["fact"] = Fact;

      Functions["fact2"] = Fact2;

      // Common trig functions
      Functions["sin"] = Math.Sin;
      Functions["arcsin"] = Math.Asin;
      Functions["sinh"] = Math.Sinh;
      Functions["arcsinh"] = Arcsinh;
      Functions["csc"] = Csc;
      Functions["arccsc"] = Arccsc;
      Functions["csch"] = Csch;
      Functions["arccsch"] = Arccsch;
      Functions["sinc"] = Sinc;
      Functions["cos"] = Math.Cos;
      Functions["arccos"] = Math.Acos;
      Functions["cosh"] = Math.Cosh;
      Functions["arccosh"] = Arccosh;
      Functions["sec"] = Sec;
      Functions["arcsec"] = Arcsec;
      Functions["sech"] = Sech;
      Functions["arcsech"] = Arcsech;
      Functions["tan"] = Math.Tan;
      Functions["arctan"] = Math.Atan;

      // Math.Atan2 takes y first, so arctan2(y; x) passes its arguments in the listed order.
      Functions2["arctan2"] = Math.Atan2;

      Functions["tanh"] = Math.Tanh;
      Functions["arctanh"] = Arctanh;
      Functions["cot"] = Cot;
      Functions["arccot"] = Arccot;
      Functions["coth"] = Coth;
      Functions["arccoth"] = Arccoth;

      // Square Root
      Functions["sqrt"] = Math.Sqrt;

      // Cube Root
      Functions["curt"] = CubeRoot;

      // root(a; n) takes the radicand first and the degree second.
      Functions2["root"] = NthRoot;

      // logarithms

      //Common logarithm (Log with base 10)
      Functions["log10"] = Math.Log10;

      //Logarithm with a given base
      Functions2["log"] = Math.Log;

      // The lambda has the same signature as Function.Ln, so both forms compute the same value.
      Functions["ln"] = (x) => Function.Ln(x);

      // exponential function
      Functions["exp"] = Math.Exp;

      //********Math functions with two or more input/output values.********
      FunctionsInf["gcd"] = GCD;

      FunctionsInf["lcm"] = LCM;

      //Max
      FunctionsInf["max"] = Max;

      //Min
      FunctionsInf["min"] = Min;

      // Variadic, with the first argument taken as z and the rest as coefficients from the
      // constant term up.
      FunctionsInf["polynomial"] = Polynomial;

      Functions2["betaln"] = BetaLn;

      Functions2["beta"] = Beta;

      Functions3["betainc"] = BetaIncomplete;

      Functions3["betareg"] = BetaRegularized;

      //sub for smallest integer greater then or equal to
      Functions["ceil"] = Math.Ceiling;

      //sub for largest integer less then or equal to
      Functions["floor"] = Math.Floor;

      Functions["gamma"] = Gamma;

      Functions["gammaln"] = GammaLn;

      Functions2["gammaupreg"] = GammaUpperRegularized;

      Functions2["gammaupinc"] = GammaUpperIncomplete;

      Functions2["gammalowinc"] = GammaLowerIncomplete;

      Functions2["gammalowreg"] = GammaLowerRegularized;

      // gammalowreginv throws ArgumentOutOfRangeException rather than ParseException for bad
      // input.
      Functions2["gammalowreginv"] = GammaLowerRegularizedInv;

      Functions["digamma"] = DiGamma;

      Functions["digammainv"] = DiGammaInv;

      Functions["loggamma"] = LogGamma;

      Functions["erf"] = Erf;

      Functions["erfc"] = Erfc;

      Functions["erfinv"] = ErfInv;

      // Overload resolution against the two-double delegate selects the ErfImp(double, double)
      // overload, the one that checks for a 0 or 1 flag.
      Functions2["erfimpl"] = ErfImp;

      // erfimplinv exposes ErfInvImpl directly, so the caller supplies p, q and s without the
      // checks that ErfInv performs.
      Functions3["erfimplinv"] = ErfInvImpl;

      Functions["harmonic"] = Harmonic;

      Functions2["genharmonic"] = GeneralHarmonic;

      Functions["int"] = Math.Truncate;

      Functions["fibo"] = Fibo;

      Functions2["rnd"] = Round;

      Functions2["eq"] = Eq;

      // "rand" is registered twice. Empty parentheses reach the no-argument entry in
      // FunctionsNone, and two arguments reach the uniform-range version in Functions2.
      FunctionsNone["rand"] = Rand;

      Functions2["rand"] = Rand;

      Functions2["randn"] = RandN;

      // Help text for callers. Entries are not checked against the tables, and some, such as "pi"
      // or "c", are not functions registered here.
      FunctionsList = new[] { "pi", "e", "phi", "eulergamma", "catalan", "c","abs(a)", "fact(a)", "fact2(a)", "sin(a)", "arcsin(a)", "sinh(a)", "arcsinh(a)", "csc(a)", "arccsc(a)", "csch(a)", "arccsch(a)", "sinc(a)", "cos(a)", "arccos(a)", "cosh(a)", "arccosh(a)", "sec(a)", "arcsec(a)", "sech(a)", "arcsech(a)", "tan(a)", "arctan(a)", "arctan2(y; x)", "tanh(a)", "arctanh(a)", "cot(a)", "arccot(a)", "coth(a)", "arccoth(a)", "sqrt(a)", "curt(a)", "root(a; n)", "log(a; base)", "log10(a)", "ln(a)", "exp(a)", "ceil(a)", "floor(a)", "fibo(a)", "int(a)", "max(a; b; c; ...)", "min(a; b; c; ...)", "gcd(a; b; c; ...)", "lcm(a; b; c; ...)","polynomial(z; a; b; c; ...)", "betaln(z; w)", "beta(z; w)", "betainc(a; b; x)", "betareg(a; b; x)", "harmonic(a)", "genharmonic(a; b)", "gamma(a)", "gammaln(a)", "gammaupreg(a; b)", "gammaupinc(a; b)", "gammalowinc(a; b)", "gammalowreg(a; b)", "gammalowreginv(a; b)", "digamma(a)", "digammainv(a)", "loggamma(a)", "erf(x)", "erfc(x)", "erfinv(z)", "erfimpl(z; inv)", "erfimplinv(p; q; s)","rand()", "rand(a; b)", "randn(a; b)", "rnd(a; b)" , "eq(a; b)"};
    }

    /// <summary>
    /// Lowercase function name taken from the source. It is the key used in every table lookup.
    /// </summary>
    private string m_func = string.Empty;
    /// <summary>
    /// Parses name(args) starting at start in src. It records the span, splits the text between the
    /// parentheses into arguments, and parses each one into a child Term whose Parent is this node.
    /// For "max(1;2)" at 0, the name is "max", the closing parenthesis is at 7, and the arguments
    /// are "1" and "2".
    /// </summary>
    public Function(string src, int start, EquationElement root)
    {
      m_startIndex = start;
      m_func = Term.ExtractName(src, start).ToLower();

      // skip past the name
      start += m_func.Length;
      // Spaces between the name and '(' are allowed and skipped.
      for (; start < src.Length && src[start] == ' '; start++) ;

      if (start == src.Length || src[start] != '(')
        throw new ParseException(src, m_startIndex, "La fonction doit commencer par '('");

      // skip the '('
      int end = start;
      // A result that comes before the opening parenthesis is treated as no matching ')'.
      int closingParen = Term.FindMatchingEnd('(', src, end);

      if (closingParen < end)
        throw new ParseException(src, m_startIndex, "Pas de parenthèse fermante correspondante trouvée");

      // mark the end
      m_endIndex = closingParen;

      // get the arguments and parse them
      string allterms = src.Substring(end + 1, closingParen - end - 1);
      // The argument text excludes both parentheses. Empty parentheses give one empty argument,
      // which Value treats as a zero-argument call.
      var terms = GetTerms(allterms);
      m_terms = new List<Term>();
      Term newTerm;
      foreach (string arg in terms)
      {
        newTerm = new Term();
        // Each argument is parsed against the same root element as the call itself.
        newTerm.Parse(arg, root);
        newTerm.Parent = this;
        m_terms.Add(newTerm);
      }
    }

    // break up the arguments: 34 * sin(33; x; y; ln(x;y)*(x-1); and)
    private IEnumerable<string> GetTerms(string allterms)
    {
      // first, is there only one term? no ; => only one term.
      int indexOfSemi = allterms.IndexOf(';');
      // Without any ';' the whole text is one argument, even if it is empty or contains nested
      // calls.
      if (indexOfSemi < 0)
        return new[] { allterms };

      // there were semi-colons, so things must be more interesting...
      char[] searchChars = new[] { '(', '[', ';' };
      // index marks where the current argument began. from only moves past bracketed groups, so a
      // ';' inside "(...)" or "[...]" never splits an argument.
      int index = 0;
      // Where the search resumes. Past a group, the same argument goes on.
      int from = 0;

      // the string will be broken along ';' unless it was inside '()'
      List<string> terms = new List<string>();

      // For "a; f(b;c); d" the loop cuts at the first ';', jumps from '(' past its matching ')',
      // cuts at the next ';', and ends with "d", giving "a", "f(b;c)" and "d".
      for (; index < allterms.Length; )
      {
        // get the index of some character we are interested in
        int matchedAt = allterms.IndexOfAny(searchChars, from);

        // no more characters?
        if (matchedAt < 0)
        {
          // add the final bit
          string final = allterms.Substring(index).Trim();
          // Pieces that are empty after trimming are dropped, so a trailing ';' adds no argument.
          if (final.Length > 0)
            terms.Add(final);
          break;
        }

        // ';'?
        if (allterms[matchedAt] == ';')
        {
          // add the chars from 'index' to 'matchedAt' to our list.
          int length = matchedAt - index;
          // The argument text runs from index up to the ';' and is trimmed of surrounding spaces.
          string sub = allterms.Substring(index, length).Trim();
          if (sub.Length > 0)
            terms.Add(sub);

          // update the new start of parsing
          index = matchedAt + 1;
          from = index;
        }
        else
        {
          // must be some sort of opening parenstheses

          // find the end of this group
          int closer = Term.FindMatchingEnd(allterms[matchedAt], allterms, matchedAt);

          // move onto the next bit
          from = closer + 1;
        }
      }
      return terms.ToArray();
    }

    /// <summary>
    /// Rebuilds the call as name(arg;arg), using each Term's own ToString for the arguments.
    /// </summary>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      sb.Append(m_func);
      sb.Append('(');
      for (int index = 0; index < m_terms.Count; index++)
      {
        sb.Append(m_terms[index]);
        if (index < m_terms.Count - 1)
          sb.Append(';');
      }
      sb.Append(')');
      return sb.ToString();
    }
  }
}
