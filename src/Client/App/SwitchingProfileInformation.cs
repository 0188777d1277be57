/*
 * Records a profile-switch status together with the time it happened.
 */
using System;

namespace Shared.Client.App;

public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; set; }
    public DateTimeOffset Timestamp { get; set; }
}
