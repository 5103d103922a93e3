/*
 * Writes and removes per-user registry entries under HKCU that make this executable the handler
 * for .md, .markdown and .mdown files, and reads one of them back. RegisterAssociations builds a
 * ProgId class, points each extension at it, adds Applications, App Paths, Capabilities and
 * RegisteredApplications entries, then notifies the shell. UnregisterAssociations deletes the same
 * keys. Both derive the executable name from GetExecutablePath, so the key names they touch match
 * only while the exe keeps its name. IsAssociated inspects the .md default value alone, and
 * OpenWindowsDefaultAppsSettings hands the user over to the system settings page.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MarkdownReaderWin10.Services;

/// <summary>
/// Регистрация приложения в качестве обработчика .md/.markdown/.mdown файлов
/// для текущего пользователя (HKCU), в Windows 10 это работает без прав администратора.
/// </summary>
public static class AssociationService
{
    /// <summary>
    /// Written as each extension's default value and compared case-insensitively by IsAssociated
    /// and UnregisterAssociations; renaming it leaves entries made under the old name behind.
    /// </summary>
    private const string ProgId = "MarkdownReaderWin10.md";
    /// <summary>
    /// Value name under RegisteredApplications, used by both registration and removal.
    /// </summary>
    private const string AppName = "MarkdownReaderWin10";
    private const string Description = "Markdown Document";

    /// <summary>
    /// Called after every batch of registry changes so Explorer refreshes its cached associations.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    private const uint SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0x0000;

    /// <summary>
    /// One list drives the extension keys, SupportedTypes, Capabilities\FileAssociations and
    /// removal, so an extension added here gets all of them.
    /// </summary>
    private static readonly string[] Extensions = [".md", ".markdown", ".mdown"];

    /// <summary>
    /// Полный путь к exe текущего приложения
    /// </summary>
    public static string GetExecutablePath()
    {
        // Environment.ProcessPath обычно указывает на exe, иначе
        // подстраховываемся через AppContext.BaseDirectory (там лежит MarkdownReaderWin10.exe).
        string? processPath = Environment.ProcessPath;
        // A ProcessPath that is empty or names no existing file falls through to the fixed exe
        // name in the base directory.
        if (!string.IsNullOrEmpty(processPath) && File.Exists(processPath))
        {
            return processPath;
        }

        return Path.Combine(AppContext.BaseDirectory, "MarkdownReaderWin10.exe");
    }

    /// <summary>
    /// Проверяет, является ли приложение обработчиком по умолчанию для .md
    /// </summary>
    public static bool IsAssociated()
    {
        try
        {
            // Only .md is checked, so this returns true even when .markdown or .mdown point
            // elsewhere.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.md");
            string? value = key?.GetValue("") as string;
            return string.Equals(value, ProgId, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any registry failure is reported as not associated.
            return false;
        }
    }

    /// <summary>
    /// Регистрация в HKCU (текущий пользователь). Отображается в "Выбор приложения по умолчанию" (Default Apps) как
    /// обработчик и в списке доступных приложений.
    /// </summary>
    public static bool RegisterAssociations()
    {
        try
        {
            // Feeds the open command, the fallback icon, the App Paths value and the Applications
            // key name.
            string exePath = GetExecutablePath();

            // Если рядом нет своего иконки на диск, Windows возьмёт иконку из exe (index 0)
            string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            // Icon lookup order: Assets\AppIcon.ico, then markdown.ico in the base directory, then
            // resource index 0 of the exe.
            if (!File.Exists(iconPath))
            {
                iconPath = Path.Combine(AppContext.BaseDirectory, "markdown.ico");
            }
            // Only the path is quoted; with no .ico on disk the value becomes the quoted exe path
            // followed by ,0 outside the quotes.
            string iconValue = File.Exists(iconPath) ? $"\"{iconPath}\"" : $"\"{exePath}\",0";

            // %1 is quoted so a document path with spaces reaches the app as a single argument.
            string openCommand = $"\"{exePath}\" \"%1\"";

            // 1) Класс типа файла
            using (RegistryKey? progId = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
            {
                progId!.SetValue("", Description);
                progId.SetValue("FriendlyTypeName", "Документ Markdown");
                using (RegistryKey? icon = progId.CreateSubKey("DefaultIcon"))
                {
                    icon!.SetValue("", iconValue);
                }
                using (RegistryKey? shell = progId.CreateSubKey(@"shell\open\command"))
                {
                    shell!.SetValue("", openCommand);
                }
            }

            // 2) Расширения
            foreach (string ext in Extensions)
            {
                using RegistryKey? extKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ext);
                // The default value makes the ProgId the per-user handler; the OpenWithProgids
                // entry below also lists it in Open With if another default is picked later.
                extKey!.SetValue("", ProgId);
                extKey.SetValue("Content Type", "text/markdown");
                extKey.SetValue("PerceivedType", "text");
                using (RegistryKey? icon = extKey.CreateSubKey("DefaultIcon"))
                {
                    icon!.SetValue("", iconValue);
                }
                using (RegistryKey? open = extKey.CreateSubKey("OpenWithProgids"))
                {
                    // Only the value name matters here; its data is left empty.
                    open!.SetValue(ProgId, string.Empty);
                }
            }

            // 3) Applications и App Paths
            string exeName = Path.GetFileName(exePath);
            // Keyed by the exe file name, which UnregisterAssociations recomputes to find this key
            // again.
            using (RegistryKey? application = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\" + exeName))
            {
                application.SetValue("FriendlyAppName", "Markdown Reader (Windows 10)");
                using (RegistryKey? icon = application.CreateSubKey("DefaultIcon"))
                {
                    icon!.SetValue("", iconValue);
                }
                using (RegistryKey? supportedTypes = application.CreateSubKey(@"SupportedTypes"))
                {
                    foreach (string ext in Extensions)
                    {
                        supportedTypes.SetValue(ext, string.Empty);
                    }
                }
                using (RegistryKey? shell = application.CreateSubKey(@"shell\open\command"))
                {
                    shell.SetValue("", openCommand);
                }
            }
            // App Paths lets the shell resolve the exe by bare name; Path adds the base directory
            // for that launch.
            using (RegistryKey? appPaths = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exeName))
            {
                appPaths.SetValue("", exePath);
                appPaths.SetValue("Path", AppContext.BaseDirectory);
            }

            // 4) Capabilities — например, что приложение может обслуживать расширения
            using (RegistryKey? caps = Registry.CurrentUser.CreateSubKey(@"Software\MarkdownReaderWin10\Capabilities"))
            {
                caps!.SetValue("ApplicationDescription", "Быстрое и удобное приложение для чтения файлов Markdown");
                caps.SetValue("ApplicationName", "Markdown Reader");
                using (RegistryKey? fa = caps.CreateSubKey("FileAssociations"))
                {
                    foreach (string ext in Extensions)
                    {
                        fa!.SetValue(ext, ProgId);
                    }
                }
            }

            // Регистрация в RegisteredApplications
            using (RegistryKey? regApps = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
            {
                // This string must equal the Capabilities key path created above, or the entry
                // points at nothing.
                regApps!.SetValue(AppName, @"Software\MarkdownReaderWin10\Capabilities");
            }

            // SHChangeNotify, чтобы Проводник подцепил изменения
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, 0, 0);

            return true;
        }
        catch (Exception)
        {
            // Any exception stops registration midway; keys already written stay in place, so
            // false can mean a partial registration.
            return false;
        }
    }

    /// <summary>
    /// Each removal step has its own try, so one failure does not stop the others or the final
    /// shell notification.
    /// </summary>
    public static bool UnregisterAssociations()
    {
        try
        {
            foreach (string ext in Extensions)
            {
                try
                {
                    using RegistryKey? extKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ext, true);
                    if (extKey is null)
                    {
                        continue;
                    }
                    string? assoc = extKey.GetValue("") as string;
                    // The default value is cleared only if it still names this ProgId, leaving
                    // another handler's claim untouched.
                    if (string.Equals(assoc, ProgId, StringComparison.OrdinalIgnoreCase))
                    {
                        extKey.DeleteValue("", false);
                    }
                }
                catch
                {
                }
            }

            try
            {
                // Passing false makes a missing tree a no-op instead of an exception.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false);
            }
            catch
            {
            }

            try
            {
                // If the exe was renamed after registering, these keys are looked up under the new
                // name and the old ones are not found.
                string exeName = Path.GetFileName(GetExecutablePath());
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\" + exeName, false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exeName, false);
                // Removes the whole app key, including Capabilities, which RegisteredApplications
                // points at.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\MarkdownReaderWin10", false);
                using (RegistryKey? apps = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true))
                {
                    apps?.DeleteValue(AppName, false);
                }
            }
            catch
            {
            }

            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, 0, 0);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Открывает системные настройки «Приложения → Приложения по умолчанию».
    /// </summary>
    public static void OpenWindowsDefaultAppsSettings()
    {
        try
        {
            // The ms-settings URI is not an executable, so it must go through the shell with
            // UseShellExecute set to true.
            Process.Start(new ProcessStartInfo(@"ms-settings:defaultapps")
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // нет обработчика ms-settings:defaultapps — игнорируем
        }
    }
}
