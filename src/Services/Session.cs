/*
 * Wraps the signed-in user and privileges. Each name property walks User.Store, returning empty
 * text if any link is null; OrganizationName prefers NameAr.
 */
using PosDesk.Models;

namespace PosDesk.Services;

public sealed class Session
{
    public required UserDto User { get; init; }
    public required PrivilegesDto Privileges { get; init; }

    public string CurrencyCode => User.Store?.Currency?.Code ?? "";
    public string OrganizationName => User.Store?.Organization?.NameAr ?? User.Store?.Organization?.Name ?? "";
    public string BranchName => User.Store?.Title ?? "";
}
