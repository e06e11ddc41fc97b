namespace CyteMex.UI.Services;

/// <summary>
/// Resultado del login (online o en modo avión). Mapea los códigos de auth para que la vista
/// muestre mensajes claros y no, por ejemplo, "usuario o contraseña incorrectos" cuando en
/// realidad no hay conexión.
/// </summary>
public enum OnlineLoginResult
{
    Success,
    /// <summary>
    /// Wrong credentials are kept apart from ServerUnreachable, so the view never reports a bad
    /// password when the real problem is no connection.
    /// </summary>
    InvalidCredentials,
    ServerUnreachable, // sin conexión (no confundir con credenciales inválidas)
    /// <summary>
    /// This result belongs to the offline path, where the PIN stands in for the online credentials.
    /// </summary>
    InvalidPin,        // PIN offline no configurado o incorrecto
    MfaRequired,       // el caller muestra el paso del código email
}

/// <summary>Resultado de completar el 2FA (email OTP).</summary>
public enum MfaCompleteResult
{
    Success,
    WrongCode,
    ChallengeDead,
    ServerUnreachable,
}

/// <summary>Razón de un fallo de transferencia (descarga/subida), para mostrar un mensaje útil en
/// lugar de un texto genérico.</summary>
public enum TransferFailureKind
{
    Network,      // sin conexión / servidor inalcanzable
    Server,       // el servidor respondió con error
    Auth,         // credenciales/no autenticado
    LocalStorage, // problema escribiendo la base local
    Unknown,
}

/// <summary>
/// Sign-in on this machine without a server. BundleWiped, Expired and NoBundle all mean an online
/// sign-in is needed first.
/// </summary>
public enum OfflineLoginResult
{
    Success,
    WrongPin,
    BundleWiped, // demasiados intentos: cuenta borrada de este equipo, hay que conectarse online
    Expired,     // expiró la BD local: hay que conectarse online para renovarla
    NoBundle,    // todavía no se ingresó online en este equipo
}
