using System.Reflection;

namespace Dormetor.AgeVerification.Pos;

/// <summary>Build-derived extension version label.</summary>
/// <remarks>
/// The version comes from the assembly's <c>InformationalVersion</c>, falling back to the plain assembly
/// version when that attribute is missing.
/// </remarks>
public static class ExtensionVersion
{
    /// <summary>
    /// Built once when the class is first touched, so the label is fixed for the life of the
    /// process and reflection runs only once.
    /// </summary>
    public static string Label { get; } = Build();

    private static string Build()
    {
        var assembly = typeof(ExtensionVersion).Assembly;

        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrEmpty(informational))
        {
            // Fallback: plain assembly version, if the stamp ever goes missing.
            var version = assembly.GetName().Version;
            informational = version is null ? "?" : $"{version.Major}.{version.Minor}.{version.Build}";
        }

        // Drop any "+hash" metadata suffix.
        var plus = informational.IndexOf('+');
        // A stamp such as "1.4.2+abc123" shows as "1.4.2"; a stamp without '+' is kept whole.
        if (plus >= 0)
        {
            informational = informational.Substring(0, plus);
        }

        return $"Dormetor Age Verification v{informational}";
    }
}
