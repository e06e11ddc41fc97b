/*
 * Provides the fixed sender display name, the subject and the plain-text body of the PIN email.
 * Callers pass in the PIN and its validity in hours, and nothing here is stored or sent.
 */
namespace CyteMex.UI.Services.Demo;

/// <summary>
/// The demo PIN email content — Slovene + English.
/// </summary>
public static class DemoPinMail
{
    public const string SenderName = "Soltelix4Mobile demo";

    public static string Subject(string pin) => $"Soltelix4Mobile demo – vaša PIN koda / your PIN: {pin}";

    /// <summary>
    /// Lines are joined with CRLF, and validHours is printed unchanged, so with PinValidHours at 24
    /// the body says 24 hours.
    /// </summary>
    public static string Body(string toName, string pin, int validHours) =>
        $"Pozdravljeni {toName},\r\n\r\n" +
        $"vaša PIN koda za prijavo v Soltelix4Mobile demo: {pin}\r\n" +
        $"Koda velja {validHours} ur. Prijavite se na https://demo.soltelix.example\r\n\r\n" +
        $"Hello {toName},\r\n\r\n" +
        $"your PIN for the Soltelix4Mobile demo: {pin}\r\n" +
        $"The code is valid for {validHours} hours. Sign in at https://demo.soltelix.example\r\n\r\n" +
        "Example Software d.o.o. · www.soltelix.example";
}
