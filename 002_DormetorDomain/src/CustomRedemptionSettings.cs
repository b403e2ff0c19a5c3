namespace Dormetor.Domain;

using System;
using System.Collections.Generic;

/// <summary>
/// Per-tenant Custom Redemption config: the roles authorized to trigger a
/// Custom Redemption and whether the affordance is enabled at all.
/// </summary>
public sealed class CustomRedemptionSettings
{
    /// <summary>
    /// The POS/Web user roles authorized to trigger a Custom Redemption.
    /// Empty for a tenant not yet configured.
    /// </summary>
    public IReadOnlyList<string> AuthorizedPosUserRoles { get; }

    /// <summary>
    /// Whether the Custom Redemption affordance is enabled — a plain on/off gate.
    /// </summary>
    public bool Enabled { get; }

    /// <summary>
    /// The roles list is stored as given, not copied; a tenant is disabled unless enabled is passed
    /// explicitly.
    /// </summary>
    public CustomRedemptionSettings(IReadOnlyList<string> authorizedPosUserRoles, bool enabled = false)
    {
        AuthorizedPosUserRoles = authorizedPosUserRoles;
        Enabled = enabled;
    }

    /// <summary>
    /// The unconfigured-tenant value: no authorized roles, disabled.
    /// </summary>
    public static CustomRedemptionSettings Empty { get; } = new(Array.Empty<string>(), false);
}
