/*
 * Declares a single parameterless async repair of native-client redirects that returns a result
 * and accepts cancellation.
 */
namespace BrinoRex.Identity.Admin.Services;

using BrinoRex.Identity.Admin.Models;

public interface IBrinoRexNativeClientRedirectRepairService
{
    Task<BrinoRexNativeClientRedirectRepairResult> RepairNativeClientRedirectsAsync(
        CancellationToken cancellationToken = default);
}
