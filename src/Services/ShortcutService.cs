/*
 * Creates a RalroLio.lnk shortcut on the desktop to the running executable, with its icon taken
 * from that executable and its working directory set to the executable's folder. Every failure is
 * swallowed, and the result depends only on whether the file exists at the end.
 */
namespace RalroLio.Services;

/// <summary>
/// Desktop shortcut creation through the WScript.Shell COM object, driven by
/// late-bound reflection calls.
/// </summary>
public static class ShortcutService
{
    public static bool EnsureDesktopShortcut()
    {
        // Declared outside the try so the final check still runs after an exception; while it is
        // still empty the method returns false.
        var shortcutPath = string.Empty;
        try
        {
            var target = Environment.ProcessPath;
            if (string.IsNullOrEmpty(target))
            {
                return false;
            }

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            shortcutPath = Path.Combine(desktop, "RalroLio.lnk");
            // Null when the WScript.Shell ProgID is not registered on this machine, which ends the
            // method with false.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                return false;
            }

            var shell = Activator.CreateInstance(shellType);
            var shortcut = shellType.InvokeMember(
                "CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                shell,
                [shortcutPath]);

            if (shortcut is null)
            {
                return false;
            }

            var type = shortcut.GetType();
            type.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, shortcut, [target]);
            type.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, shortcut, [Path.GetDirectoryName(target) ?? string.Empty]);
            type.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, shortcut, [target]);
            type.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, shortcut, ["RalroLio"]);
            type.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
        }
        catch
        {
        }

        // Success means the .lnk file exists afterward, so a shortcut left by an earlier run
        // counts as true even if this run threw before Save.
        return !string.IsNullOrEmpty(shortcutPath) && File.Exists(shortcutPath);
    }
}
