/*
 * Declares one async operation that turns a provisioning request into a result, with optional
 * cancellation.
 */
namespace BrinoRex.Identity.Admin.Services;

using BrinoRex.Identity.Admin.Models;

public interface IBrinoRexClientProvisioner
{
    Task<BrinoRexClientProvisioningResult> ProvisionAsync(
        BrinoRexClientProvisioningRequest request,
        CancellationToken cancellationToken = default);
}
