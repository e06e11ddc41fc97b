/*
 * Sends one demo PIN mail per call over SMTP with SSL, using host, port, credentials and sender
 * from DemoOptions, and taking the subject and body text from DemoPinMail.
 */
using System.Net;
using System.Net.Mail;

namespace CyteMex.UI.Services.Demo;

/// Sends the demo PIN mail over SMTP (SSL).
public sealed class SmtpDemoMailer : IDemoMailer
{
    private readonly DemoOptions _opt;
    public SmtpDemoMailer(DemoOptions options) => _opt = options;

    public async Task SendPinAsync(string toEmail, string toName, string pin,
        CancellationToken ct = default)
    {
        // A new client is built and disposed on every call, so no connection is kept between
        // sends.
        using var client = new SmtpClient(_opt.SmtpHost, _opt.SmtpPort)
        {
            EnableSsl = true,
            Credentials = new NetworkCredential(_opt.SmtpUser, _opt.SmtpPassword),
        };
        using var msg = new MailMessage
        {
            From = new MailAddress(_opt.SmtpFrom, "Soltelix4Mobile demo"),
            Subject = DemoPinMail.Subject(pin),
            Body = DemoPinMail.Body(toName, pin, _opt.PinValidHours),
        };
        msg.To.Add(new MailAddress(toEmail, toName));
        // The token goes straight to the send, and a failed or cancelled send reaches the caller
        // as an exception.
        await client.SendMailAsync(msg, ct);
    }
}
