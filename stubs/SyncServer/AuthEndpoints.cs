// Stand-in for the backend's sign-in (/auth/*) and MFA settings (/me/mfa*); e-mailed codes go to the console.
using System.Security.Cryptography;
using Soltelix.Core.Auth;

namespace SyncServer;

static class AuthEndpoints
{
    public static void Map(WebApplication app, Accounts accounts)
    {
        app.MapPost("/auth/login", (LoginRequest req) =>
        {
            var user = accounts.Find(req.Username);
            if (user is null || !PasswordHasher.Verify(req.Password, user.PasswordHash)) return Results.Unauthorized();
            if (!user.TotpEnabled && !user.MfaRequired) return Results.Ok(accounts.Issue(user));
            var c = accounts.OpenChallenge(user);
            List<string> methods = user.TotpEnabled ? [MfaMethods.Totp, MfaMethods.Email] : [MfaMethods.Email];
            return Results.Ok(new AuthResponse
            {
                Mfa = new MfaChallengeInfo { ChallengeId = c.Id, Methods = methods, EmailSent = false, ExpiresUtc = c.ExpiresUtc },
            });
        });

        app.MapPost("/auth/refresh", (RefreshRequest req) =>
            accounts.Refresh(req.RefreshToken) is { } resp ? Results.Ok(resp) : Results.Unauthorized());

        app.MapPost("/auth/mfa/email", (MfaEmailRequest req) =>
        {
            var c = accounts.LiveChallenge(req.ChallengeId);
            if (c is null) return Results.NotFound();
            lock (c)
            {
                if (c.EmailSentUtc > DateTime.UtcNow.AddSeconds(-30)) return Results.StatusCode(StatusCodes.Status429TooManyRequests);
                c.EmailCode = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
                c.EmailSentUtc = DateTime.UtcNow;
            }
            Console.WriteLine($"MFA e-mail code for {c.User.Username}: {c.EmailCode}");
            return Results.NoContent();
        });

        app.MapPost("/auth/mfa/verify", (MfaVerifyRequest req) =>
        {
            var c = accounts.LiveChallenge(req.ChallengeId);
            if (c is null) return Results.Json(new { reason = "expired" }, statusCode: StatusCodes.Status401Unauthorized);
            bool ok = req.Method switch
            {
                MfaMethods.Totp => c.User.TotpEnabled && Totp.Verify(c.User.TotpSecret!, req.Code),
                MfaMethods.Email => c.EmailCode is not null && c.EmailCode == req.Code.Trim(),
                _ => false,
            };
            if (ok)
            {
                accounts.Close(c);
                return Results.Ok(accounts.Issue(c.User));
            }
            int left;
            lock (c) left = --c.AttemptsLeft;
            if (left <= 0) accounts.Close(c);
            return Results.Json(new { reason = "code", attemptsLeft = left }, statusCode: StatusCodes.Status401Unauthorized);
        });

        app.MapGet("/me/mfa", (HttpContext ctx) =>
        {
            var user = Me(ctx);
            return new MfaStatus { TotpEnabled = user.TotpEnabled, Required = user.MfaRequired };
        });

        app.MapPost("/me/mfa/totp/begin", (HttpContext ctx) =>
        {
            var user = Me(ctx);
            var secret = user.PendingTotpSecret = Totp.NewSecret();
            return new TotpEnrolment
            {
                Secret = secret,
                Uri = $"otpauth://totp/CyteMex:{Uri.EscapeDataString(user.Username)}?secret={secret}&issuer=CyteMex",
            };
        });

        app.MapPost("/me/mfa/totp/confirm", (TotpConfirmRequest req, HttpContext ctx) =>
        {
            var user = Me(ctx);
            if (user.PendingTotpSecret is not { } secret || !Totp.Verify(secret, req.Code)) return Results.BadRequest();
            user.TotpSecret = secret;
            user.PendingTotpSecret = null;
            user.TotpEnabled = true;
            return Results.NoContent();
        });

        app.MapDelete("/me/mfa/totp", (HttpContext ctx) =>
        {
            var user = Me(ctx);
            user.TotpEnabled = false;
            user.TotpSecret = null;
            return Results.NoContent();
        });
    }

    static ServerUser Me(HttpContext ctx) => (ServerUser)ctx.Items[typeof(ServerUser)]!;
}
