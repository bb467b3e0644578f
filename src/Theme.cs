using System.Windows;
using Microsoft.Win32;

namespace GalviTo;

/// <summary>
/// Accent colours from Themes/AccentLight.xaml or Themes/AccentDark.xaml,
/// copied into the application's resources, so the panel follows the user's
/// light or dark mode while open.
/// </summary>
internal static class Theme
{
    private const string Personalize = @"HKEY_CURRENT_USER\Software\Microsoft\Windows" +
                                       @"\CurrentVersion\Themes\Personalize";
    /// <summary>
    /// Holds only the entries this class put into the application's resources, so the next switch
    /// removes exactly those.
    /// </summary>
    private static readonly List<object> Keys = new();
    private static string? _applied;

    public static void Start(Application application)
    {
        Apply(application);
        // The event is raised outside the UI thread, and resources must change on the dispatcher.
        // The handler stays for the life of the application.
        SystemEvents.UserPreferenceChanged += (_, _) =>
            application.Dispatcher.BeginInvoke(new Action(() => Apply(application)));
    }

    private static void Apply(Application application)
    {
        try
        {
            // In high contrast the accent entries are removed, so system colours apply.
            string? mode = SystemParameters.HighContrast ? null :
                WindowsIsLight() ? "Light" : "Dark";
            // Many preference changes do not concern colours. Because _applied starts as null,
            // starting in high contrast changes nothing.
            if (mode == _applied) return;
            var resources = application.Resources;
            ResourceDictionary? accent = mode == null ? null : new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/Themes/Accent{mode}.xaml")
            };
            // Replace theme entries one by one, in place, instead of rebuilding
            // the merged-dictionary collection.
            resources.BeginInit();
            try
            {
                foreach (object key in Keys) resources.Remove(key);
                Keys.Clear();
                if (accent != null) foreach (System.Collections.DictionaryEntry entry in accent)
                {
                    resources[entry.Key] = entry.Value;
                    Keys.Add(entry.Key);
                }
            }
            finally
            {
                resources.EndInit();
            }
            // Recorded only after a full success, so a failed switch is retried on the next event.
            _applied = mode;
        }
        catch (Exception)
        {
            // Keeping the previous colours beats a window with a stack trace.
        }
    }

    private static bool WindowsIsLight()
    {
        // The apps setting wins; the system setting is the fallback; with neither present, the
        // panel is dark.
        int? apps = Registry.GetValue(Personalize, "AppsUseLightTheme", null) as int?;
        int? value = apps ?? Registry.GetValue(Personalize, "SystemUsesLightTheme", null) as int?;
        return value is int light && light != 0;
    }
}
