/*
 * Keeps the signed-in user's signature image as base64 JSON under one fixed kind in the per-user
 * preference store. Without a current user, every call returns null, returns false or does
 * nothing. Store and parse exceptions are swallowed.
 */
using Soltelix.Core.Kim;

namespace CyteMex.UI.Services;

/// <summary>Shranjen podpis prijavljenca v obstoječem per-user kvot-blobu (GridLayoutStore).</summary>
public sealed class SavedSignatures(IGridLayoutStore prefs, AuthState auth)
{
  const string Kind = "kim.signature";

  public KimSavedSignature? Current()
  {
    var u = auth.CurrentUser;
    if (u is null)
    {
      return null;
    }
    try
    {
      return KimSavedSignature.Parse(prefs.Load(u.Id, Kind));
    }
    catch
    {
      return null;
    }
  }

  public bool Save(byte[] png)
  {
    var u = auth.CurrentUser;
    // Empty images and images over 300,000 bytes are rejected before encoding.
    if (u is null || png.Length == 0 || png.Length > 300_000)
    {
      return false;
    }
    return Write(u.Id, new KimSavedSignature(Convert.ToBase64String(png), DateTime.UtcNow));
  }

  public void Remove()
  {
    var u = auth.CurrentUser;
    if (u is not null)
    {
      // Removal overwrites the entry with a null image instead of deleting it.
      Write(u.Id, new KimSavedSignature(null, DateTime.UtcNow));
    }
  }

  bool Write(Guid userId, KimSavedSignature saved)
  {
    try
    {
      prefs.Save(userId, Kind, saved.ToJson());
      return true;
    }
    catch
    {
      return false;
    }
  }
}
