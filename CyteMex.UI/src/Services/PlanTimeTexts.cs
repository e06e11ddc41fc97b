/*
 * Turns regression-fit results and formula error codes into user-facing text. Status maps a fit's
 * failure reason to a localized message, Formula renders the fitted coefficients as a readable
 * equation, and FormulaProblem localizes formula parse codes.
 */
using Soltelix.Core.PlanTime;
using Soltelix.Core.Statistics;

namespace CyteMex.UI.Services;

/// <summary>Statusna besedila in formule planiranega časa.</summary>
public static class PlanTimeTexts
{
  public static string Status(LocService loc, RegressionFit fit)
  {
    if (fit.Ok)
    {
      return loc["plantime.rel.status.Ok"];
    }
    var raw = fit.Reason ?? "";
    // The reason is split at its first colon into a code and a detail. For example, "n: 3/5" gives
    // the code "n", the detail "3/5" and parts ["3","5"]. Unrecognized codes are returned as raw
    // text.
    var cut = raw.IndexOf(':');
    var reason = cut < 0 ? raw : raw[..cut];
    var detail = cut < 0 ? "" : raw[(cut + 1)..].Trim();
    var parts = detail.Split('/');
    return reason switch
    {
      "n" => loc.F("plantime.rel.status.n", parts[0],
      parts.Length > 1 ? parts[1] : ""),
      "x-distinct" => loc["plantime.rel.status.xDistinct"],
      "x<=0" => loc.F("plantime.rel.status.xPositive", detail),
      "y<=0" => loc.F("plantime.rel.status.yPositive", detail),
      "singular" => loc["plantime.rel.status.singular"],
      "k" => loc["plantime.rel.status.k"],
      _ => raw
    };
  }

  /// <summary>Izračunana funkcija kot prebrana matematična enačba.</summary>
  public static string Formula(PlanTimeDocument d, PlanTimeCandidate c)
  {
    // Without a successful fit there are no coefficients to show.
    if (!c.Fit.Ok)
    {
      return "";
    }
    var k = c.Fit.Coefficients;
    string Sym(Guid? id)
    {
      // A missing or unknown parameter id falls back to the symbol "x".
      var p = d.Parameters.FirstOrDefault(p => p.Id == id);
      return p is null ? "x" : d.SymbolOf(p);
    }
    var sym = Sym(c.ParameterId);
    // For a linear fit with k = [2, -0.5] and symbol "n", the result is "t = 2 - 0.5·n". The
    // default branch reads k[i+1] for each document parameter.
    return c.Form switch
    {
      RegressionForm.Linear => "t = " + C(k[0]) + Term(k[1], sym),
      RegressionForm.Power => $"t = {C(k[0])}·{sym}^{C(k[1])}",
      RegressionForm.Logarithmic => "t = " + C(k[0]) + Term(k[1], "ln " + sym),
      RegressionForm.Exponential => $"t = {C(k[0])}·e^({C(k[1])}·{sym})",
      _ => "t = " + C(k[0]) + string.Concat(
      d.Parameters.Select((p, i) => Term(k[i + 1], d.SymbolOf(p))))
    };
    // The sign goes into the joiner, so negative coefficients read as subtraction rather than "+
    // -".
    static string Term(double b, string sym) =>
    b < 0 ? " - " + C(-b) + "·" + sym : " + " + C(b) + "·" + sym;
  }

  /// <summary>
  /// Invariant culture keeps a dot as the decimal separator, with up to three decimals: 1.23456
  /// becomes "1.235" and 2.0 becomes "2".
  /// </summary>
  static string C(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>Koda napake formule kot prevedeno besedilo.</summary>
  public static string FormulaProblem(LocService loc, string code) =>
    code switch
    {
      _ when code.StartsWith("syntax:") && int.TryParse(
      code[7..], out var i) => loc.F("plantime.formula.syntax", i + 1),
      _ when code.StartsWith("symbol:") => loc.F("plantime.formula.symbol", code[7..]),
      "depth" => loc["plantime.formula.depth"],
      _ when code.StartsWith("cycle:") => loc.F("plantime.formula.cycle", code[6..]),
      _ => code
    };
}
