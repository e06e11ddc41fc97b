using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace CyteMex.UI.Services.Demo;

/// <summary>
/// Demo sign-in: email PIN.
/// </summary>
public sealed class DemoAuthService(IDbContextFactory<DemoAdminDb> dbf, IDemoMailer mailer, DemoOptions options)
{
    private readonly IDbContextFactory<DemoAdminDb> _dbf = dbf;
    private readonly IDemoMailer _mailer = mailer;
    private readonly DemoOptions _options = options;

    /// <summary>Registers (or refreshes) a supplicant and emails a fresh PIN.</summary>
    public async Task<DemoRegisterResult> RegisterAsync(string email, string name, string company, string ip, CancellationToken ct = default)
    {
        // LoginAsync and ReopensUtcAsync normalise the same way. If one changes alone, stored
        // accounts can no longer be found.
        email = (email ?? "").Trim().ToLowerInvariant();
        name = (name ?? "").Trim();
        company = (company ?? "").Trim();
        if (!IsPlausibleEmail(email) || name.Length == 0 || company.Length == 0)
            return DemoRegisterResult.Invalid;

        await using var db = await _dbf.CreateDbContextAsync(ct);

        var since = DateTime.UtcNow.AddHours(-1);
        // Counts every hit from this IP in the last hour, including blocked ones. With the default
        // of 5, a sixth attempt within the hour is refused. This runs before the account lookup,
        // so returning emails are limited too.
        if (await db.RegistrationHits.CountAsync(h => h.Ip == ip && h.TimestampUtc >= since, ct) >= _options.RegistrationsPerIpPerHour)
            return DemoRegisterResult.RateLimited;

        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Email == email, ct);
        if (account is null)
        {
            // One demo per IP address. A new email from an IP that already has a demo is refused,
            // so disposable addresses can't stack free trials for the same machine. An empty IP
            // is exempt. This check never eases: no amount of waiting frees the IP.
            if (ip.Length > 0 && await db.Accounts.AnyAsync(a => a.RegistrationIp == ip, ct))
            {
                // Logged as a blocked attempt.
                db.RegistrationHits.Add(new DemoRegistrationHit { Ip = ip, Email = email, Blocked = true, TimestampUtc = DateTime.UtcNow });
                // Saved before returning so that the refused attempt counts toward the hourly
                // limit above.
                await db.SaveChangesAsync(ct);
                return DemoRegisterResult.IpUsed;
            }

            account = new DemoAccount
            {
                Id = Guid.NewGuid(), Email = email, Name = name, Company = company,
                ConsentUtc = DateTime.UtcNow, CreatedUtc = DateTime.UtcNow,
                RegistrationIp = ip
            };
            db.Accounts.Add(account);
        }
        else
        {
            var n = DateTime.UtcNow;
            // With TrialDays 7 and CoolOffDays 30, an account created on day 0 is refused from day
            // 7 and admitted again from day 37. With CoolOffDays 0 it is refused for good.
            if (_options.TrialOver(account.CreatedUtc, n))
            {
                // A person already registered: admit a return only once the cool-off has passed.
                if (!_options.CanReopen(account.CreatedUtc, n)) return DemoRegisterResult.TrialOver;
                // Resetting the creation time restarts both the trial and any later cool-off from
                // now.
                account.CreatedUtc = n; // the cycle restarts
            }
            account.Name = name;
            account.Company = company;
            account.ConsentUtc = DateTime.UtcNow; // re-asserted on every registration
        }

        // One live PIN per account: a new registration invalidates the old one.
        var old = await db.Pins.Where(p => p.AccountId == account.Id).ToListAsync(ct);
        db.Pins.RemoveRange(old);

        // GetInt32's upper bound is exclusive, so the PIN is 0–999999. "D6" left-pads it, e.g. 42
        // becomes "000042", so every PIN is exactly six digits.
        var pin = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        db.Pins.Add(new DemoPin
        {
            Id = Guid.NewGuid(), AccountId = account.Id, Salt = salt,
            PinHash = Hash(salt, pin), ExpiresUtc = DateTime.UtcNow.AddHours(_options.PinValidHours)
        });
        db.RegistrationHits.Add(new DemoRegistrationHit { Ip = ip, Email = email, TimestampUtc = DateTime.UtcNow });
        // Saved before mailing, so if sending throws, the new PIN and the hit are already stored.
        await db.SaveChangesAsync(ct);

        // The plain PIN leaves only through this email. Only its salted hash is stored.
        await _mailer.SendPinAsync(email, name, pin, ct);
        return DemoRegisterResult.PinSent;
    }

    /// <summary>Validates email+PIN. Resends nothing; expired or wrong PIN just fails.</summary>
    public async Task<(DemoLoginResult Result, DemoAccount? Account)> LoginAsync(string email, string pin, string ip = "", CancellationToken ct = default)
    {
        email = (email ?? "").Trim().ToLowerInvariant();
        pin = (pin ?? "").Trim();

        await using var db = await _dbf.CreateDbContextAsync(ct);

        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Email == email, ct);
        if (account is null) return (DemoLoginResult.Unknown, null);
        // Checked before the PIN, so even a correct PIN fails once the trial has ended.
        if (_options.TrialOver(account.CreatedUtc, DateTime.UtcNow)) return (DemoLoginResult.TrialOver, null);

        var last = await db.Pins.Where(p => p.AccountId == account.Id).OrderByDescending(p => p.ExpiresUtc).FirstOrDefaultAsync(ct);
        if (last is null) return (DemoLoginResult.Unknown, null);
        if (last.ExpiresUtc < DateTime.UtcNow) return (DemoLoginResult.Expired, null);
        // The check uses the stored salt and the exact string, so "42" does not match a PIN issued
        // as "000042".
        if (Hash(last.Salt, pin) != last.PinHash) return (DemoLoginResult.WrongPin, null);

        last.UsedUtc = DateTime.UtcNow;
        account.LastSeenUtc = DateTime.UtcNow;
        db.Activity.Add(new DemoActivity { AccountId = account.Id, TimestampUtc = DateTime.UtcNow, Kind = "login", Detail = ip });
        await db.SaveChangesAsync(ct);
        return (DemoLoginResult.Success, account);
    }

    /// <summary>When the email's demo has ended, the date from which it may reopen; otherwise null.</summary>
    public async Task<DateTime?> ReopensUtcAsync(string email, CancellationToken ct = default)
    {
        email = (email ?? "").Trim().ToLowerInvariant();
        await using var db = await _dbf.CreateDbContextAsync(ct);
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Email == email, ct);
        // Null for an unknown email, while the trial runs, and when the email can never reopen.
        return account is not null && _options.TrialOver(account.CreatedUtc, DateTime.UtcNow)
            ? _options.ReopensUtc(account.CreatedUtc) : null;
    }

    private static string Hash(string salt, string pin) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + pin)));

    private static bool IsPlausibleEmail(string email)
    {
        var at = email.IndexOf('@');
        return at > 0 && at < email.Length - 3 && email.IndexOf('.', at) > at + 1 && !email.Contains(' ');
    }
}
