using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IDeviceClaimsHandler
    {
        /// <summary>
        /// In DeviceClaimsHandler this is null before the first update and after CleanUp.
        /// </summary>
        DeviceClaimsToken DeviceClaimsToken { get; }

        void CleanUp();

        Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);
    }
}
