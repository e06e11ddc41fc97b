namespace CyteMex.UI.Services.Demo;

/// <summary>Envía el PIN por email al registrarse en la prueba demo.</summary>
public interface IDemoMailer
{
    Task SendPinAsync(string toEmail, string toName, string pin, CancellationToken ct = default);
}

/// <summary>Registra acciones del usuario demo para armar el informe.</summary>
public interface IDemoActivityLogger
{
    void Log(string kind, string detail = "");
    void LogRecording(string method);
}

/// <summary>Resultados del login/registro demo.</summary>
public enum DemoLoginResult { Success, WrongPin, Expired, Unknown, TrialOver }
/// <summary>
/// RateLimited, IpUsed and TrialOver are refusals that happen before any PIN is sent.
/// </summary>
public enum DemoRegisterResult { PinSent, RateLimited, Invalid, IpUsed, TrialOver }
