using Soltelix.Core.Auth;
using Soltelix.Core.Sync;

namespace CyteMex.UI.Services;

/// <summary>
/// IDeviceInfo whose DeviceId carries the signed-in user, so revisions are stamped per user, not per install.
/// </summary>
/// <param name="state">Which user is active; the id is re-read on every access so a switch takes effect at the next push.</param>
/// <param name="machine">This device's stable id.</param>
public sealed class UserDeviceInfo(AuthState state, string machine) : IDeviceInfo
{
    public string DeviceId
    {
        get
        {
            var u = state.CurrentUser;
            // Only the first 8 hex digits of the user id are kept. For example, machine "pc1" and
            // a user id starting "3fa85f64" give "pc1-3fa85f64".
            return u is null ? machine : machine + "-" + u.Id.ToString("N")[..8];
        }
    }
}
