using System.Reflection;

namespace Dormetor.Pos
{
    /// <summary>
    /// Runtime-derived version label for the loyalty extension's splash subtitle.
    ///
    /// <para>Populated from the assembly's <c>AssemblyInformationalVersion</c> attribute, falling
    /// back to the three-part assembly version. Any <c>+{metadata}</c> build suffix is stripped so
    /// the splash reads <c>Dormetor Loyalty v1.0.116</c>.</para>
    /// </summary>
    public static class ExtensionVersion
    {
        /// <summary>
        /// Computed once on first access to the class and then reused for the process lifetime.
        /// </summary>
        public static string Label { get; } = Build();

        private static string Build()
        {
            var asm = typeof(ExtensionVersion).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // An empty or missing informational version falls back to Major.Minor.Build; a missing
            // assembly version gives "?".
            if (string.IsNullOrEmpty(info))
            {
                var v = asm.GetName().Version;
                info = v == null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
            // Cuts at the first '+', e.g. "1.0.116+abc123" becomes "1.0.116".
            var plus = info.IndexOf('+');
            if (plus >= 0) info = info.Substring(0, plus);
            return $"Dormetor Loyalty v{info}";
        }
    }
}
