using System.Collections.Generic;

namespace Shared.Client.Tokens;

/// <summary>
/// The device claims the device-claims handler evaluated (claim name -> value). TokenParser turns
/// them into the untrusted claims token sent to the controller and the gateways.
/// </summary>
public class DeviceClaimsToken
{
    public DeviceClaimsToken(IDictionary<string, object> claims)
    {
        Claims = claims ?? new Dictionary<string, object>();
    }

    public IDictionary<string, object> Claims { get; }
}
