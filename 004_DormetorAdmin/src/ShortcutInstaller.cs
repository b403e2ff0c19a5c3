/*
 * Creates a Windows shortcut file to the running executable in a chosen special folder, using the
 * shell scripting COM object through late-bound dynamic calls. Create works out the target path,
 * its directory and the destination, creates the shell object and passes it to CreateShortcut,
 * which sets the target, working directory, icon and description before saving. Each COM object is
 * released in a finally block, so it is freed even when a property set or Save throws.
 */
using System.IO;

namespace Dormetor.Admin;

/// <summary>
/// Creates a shortcut to the admin app in the given special folder (e.g. Start Menu or Desktop).
/// </summary>
public static class ShortcutInstaller
{
    private const string ShortcutName = "DORMETOR Admin.lnk";

    public static void Create(Environment.SpecialFolder folder)
    {
        string? exePath = Environment.ProcessPath;
        // Without a process path there is nothing for the shortcut to point at, so this fails
        // before any COM object is created.
        if (string.IsNullOrEmpty(exePath))
        {
            throw new InvalidOperationException("Could not determine this app's own executable path.");
        }
        // GetDirectoryName returns null for a root path, and the empty string then leaves the
        // working directory blank.
        string workingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty;
        // For example, the Desktop folder gives "<desktop path>\DORMETOR Admin.lnk".
        string shortcutPath = Path.Combine(Environment.GetFolderPath(folder), ShortcutName);

        // Built entirely from late-bound calls to the OS's own Shell COM component.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
                         ?? throw new InvalidOperationException("WScript.Shell COM component is not available on this machine.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            CreateShortcut(shell, shortcutPath, exePath, workingDirectory);
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }

    private static void CreateShortcut(dynamic shell, string shortcutPath, string exePath, string workingDirectory)
    {
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        try
        {
            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = workingDirectory;
            // The icon is read from the executable itself, so no separate icon file is needed.
            shortcut.IconLocation = exePath;
            shortcut.Description = "DORMETOR - Admin";
            shortcut.Save();
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
        }
    }
}
