// Stand-in for the vendor's licensing client (Dormetor.Licensing.Client). The licence check stays
// in force: nothing here holds a licence that the vendor's key signed, so Evaluate never answers
// Active, and the licence server's stand-in refuses every activation. No key, setting or date
// passes it. No network call is made.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Dormetor.Licensing.Client;

/// <summary>One member per licence state.</summary>
public enum LicenseStatus
{
    NotActivated,
    Active,
    Expired,
    Suspended,
    DeviceMismatch,
    GraceExpired,
    OfflineFailOpen,
    NetworkError,
    InvalidKey,
}

/// <summary>Stands for the licence server. It refuses every activation.</summary>
public sealed class LicenseVerificationClient
{
    public LicenseVerificationClient(string baseUrl)
    {
    }

    internal Task<LicenseStatus> ActivateAsync(string licenseKey, string component, string extensionVersion)
    {
        return Task.FromResult(LicenseStatus.InvalidKey);
    }
}

/// <summary>Stands for a component's cached licence. It holds none.</summary>
public sealed class LicenseCache
{
    private LicenseCache()
    {
    }

    public static LicenseCache ForComponent(string component)
    {
        return new LicenseCache();
    }
}

public sealed class LicenseGate
{
    private static readonly Dictionary<string, DateTime> DailyNoticeClaims = new();

    private readonly LicenseVerificationClient _client;

    public LicenseGate(RSA publicKey, LicenseVerificationClient client, LicenseCache cache)
    {
        _client = client;
    }

    /// <summary>Why the last activation failed, or null.</summary>
    public string? LastActivationError { get; private set; }

    /// <summary>The cached licence's state. No licence is cached here, so: NotActivated.</summary>
    public LicenseStatus Evaluate()
    {
        return LicenseStatus.NotActivated;
    }

    /// <summary>Asks the licence server to activate the key. Its stand-in refuses.</summary>
    public Task<LicenseStatus> ActivateExtensionAsync(string licenseKey, string component, string extensionVersion)
    {
        LastActivationError = "The licence server's stand-in refuses every activation.";
        return _client.ActivateAsync(licenseKey, component, extensionVersion);
    }

    /// <summary>Re-verifies the cached licence. None is cached, so there is nothing to do.</summary>
    public Task RefreshAsync(string extensionVersion)
    {
        return Task.CompletedTask;
    }

    /// <summary>The notice for the cashier, or null when there is nothing to show.</summary>
    public string? CashierNotice()
    {
        return null;
    }

    /// <summary>True once a day per component (in this process), false after that.</summary>
    public static bool TryClaimDailyNotice(string? component = null, DateTime? now = null)
    {
        var today = (now ?? DateTime.Now).Date;
        lock (DailyNoticeClaims)
        {
            if (DailyNoticeClaims.TryGetValue(component ?? string.Empty, out var claimed) && claimed == today)
            {
                return false;
            }
            DailyNoticeClaims[component ?? string.Empty] = today;
            return true;
        }
    }
}
