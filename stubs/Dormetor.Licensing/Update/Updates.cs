// Stand-in for the vendor's licensing client's updater (Dormetor.Licensing.Client.Update). The
// update server can't be reached from here: there is no latest version, nothing is staged and
// nothing is launched. It invents no version and makes no network call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Dormetor.Licensing.Client.Update;

/// <summary>Where update packages are kept.</summary>
public sealed class UpdatePaths
{
    private UpdatePaths(string root)
    {
        Root = root;
    }

    public static UpdatePaths Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dormetor", "updates"));

    public string Root { get; }
}

/// <summary>A part that the updater knows by name.</summary>
public sealed class UpdateComponent
{
    internal UpdateComponent(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

public static class UpdateComponents
{
    /// <summary>The parts the callers name: the three POS extensions, ScanData and Admin.</summary>
    public static IReadOnlyList<UpdateComponent> All { get; } = new[]
    {
        new UpdateComponent("Pos"),
        new UpdateComponent("UnderCost"),
        new UpdateComponent("AgeVerification"),
        new UpdateComponent("ScanData"),
        new UpdateComponent("Admin"),
    };

    /// <summary>The Admin's folder: the running app's.</summary>
    public static string AdminDir => AppContext.BaseDirectory;

    /// <summary>The stand-in doesn't know where the parts are installed: false.</summary>
    public static bool IsInstalled(UpdateComponent component)
    {
        return false;
    }

    /// <summary>The stand-in knows no installed version: null.</summary>
    public static Version? InstalledVersion(UpdateComponent component)
    {
        return null;
    }

    /// <summary>One line per part: its name and installed version.</summary>
    public static string Describe(IEnumerable<UpdateComponent> components, Func<UpdateComponent, Version?> installedVersion)
    {
        var lines = components
            .Select(c => c.Name + ": " + (installedVersion(c)?.ToString() ?? "version unknown"))
            .ToList();
        return lines.Count == 0 ? "(none found)" : string.Join("\n", lines);
    }
}

/// <summary>Records which version of a part is running, for the vendor's updater.</summary>
public static class LoadedMarkers
{
    /// <summary>The vendor's updater, which reads the markers, isn't here: nothing is written.</summary>
    public static void Write(UpdatePaths paths, string component, Version? version)
    {
    }
}

public sealed class UpdateClient
{
    public UpdateClient(HttpClient http, string baseUrl, UpdatePaths paths, Func<UpdateComponent, Version?> installedVersion)
    {
    }

    /// <summary>The latest published version; null, since the update server can't be reached.</summary>
    public string? LatestVersion => null;

    /// <summary>Checks the update server and stages newer packages. It can't be reached:
    /// nothing is staged and null is returned.</summary>
    public Task<string?> CheckAndStageAsync(List<UpdateComponent> components, bool force, Action<string> log)
    {
        log("The update server can't be reached (licensing client stand-in): nothing staged.");
        return Task.FromResult<string?>(null);
    }

    /// <summary>The version staged for these parts; null, since nothing is ever staged.</summary>
    public static string? PendingVersion(UpdatePaths paths, List<UpdateComponent> components, Func<UpdateComponent, Version?> installedVersion)
    {
        return null;
    }
}

public static class UpdatePermissions
{
    /// <summary>Whether every folder an update writes to is writable. Nothing is ever staged
    /// here, so nothing can be applied: false.</summary>
    public static bool CanWriteAllTargets()
    {
        return false;
    }
}

public static class UpdateLauncher
{
    /// <summary>Starts the vendor's updater, which isn't here: nothing is launched.</summary>
    public static void Launch(bool elevated, bool onlyAdmin)
    {
        throw new InvalidOperationException("The updater is not part of the licensing client stand-in; nothing was launched.");
    }
}

/// <summary>The POS extensions' background update check.</summary>
public static class UpdateAgent
{
    public static void Start(string component, Version? currentVersion, string baseUrl, Func<bool> isBusy, Action<string> log, Func<bool> isExtensionActivated)
    {
        log("Update check for " + component + ": the update server can't be reached (licensing client stand-in); nothing staged.");
    }
}
