/*
 * Backs a preferences window. The constructor builds an anonymous binding source around the passed
 * settings and state-sync objects, loads the controls, and sets the radio buttons and cursor combo
 * box from current state. Most click and selection handlers pass a change or reset straight to
 * those two objects, and most log an analytics event with the new value. Handlers for the max
 * resolution combo box, the max refresh combo box and the retina update event are attached after
 * first render and detached on close. The two converters map stored enum values to combo box
 * indexes and back.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using UI.Interfaces;
using System.Windows.Input;
using Microsoft.AppCenter.Analytics;
using System.Collections.Generic;


namespace UI;

public partial class PrefsWindow : Window
{
    public PrefsWindow(ISettings settings, IStateSync stateSync, ProjectIdentity project)
    {
        SettingsRef = settings;
        StateSyncRef = stateSync;
        // IsLuna is fixed here for the window's lifetime. It decides which settings rows show and
        // what the suggested-settings reset receives.
        IsLuna = project == ProjectIdentity.Luna;

        // XAML binds to this anonymous object by property name, so renaming a property here breaks
        // its binding without an exception. F7 is read only once, so debug options appear only if
        // F7 is held while the window is created. The high-res input row shows only when
        // HIDEnabled has a value.
        DataContext = new
        {
            Settings = settings,
            StateSync = stateSync,
            LunaSettingVisibility = IsLuna ? Visibility.Collapsed : Visibility.Visible,
            LunaSuggestedSettingVisibility = IsLuna ? Visibility.Visible : Visibility.Collapsed,
            DebugVisibility = Keyboard.IsKeyDown(Key.F7) ? Visibility.Visible : Visibility.Collapsed,
            HIDVisibility = settings.HIDEnabled.HasValue ? Visibility.Visible : Visibility.Collapsed
        };
        // DataContext is assigned first so the bindings find their source when the controls are
        // created.
        InitializeComponent();

        InitOfficeModeUI();

        // Maps the stored mode to the combo box order Default, Force GPU, Force CPU. Any other
        // value leaves the selection as loaded.
        switch (stateSync.CursorRendering)
        {
            case CursorRenderingType.Default:
                LunaCursorRendering.SelectedIndex = 0;
                break;
            case CursorRenderingType.ForceGPU:
                LunaCursorRendering.SelectedIndex = 1;
                break;
            case CursorRenderingType.ForceCPU:
                LunaCursorRendering.SelectedIndex = 2;
                break;
            default:
                break;
        }

        // Deferred to first render, because selections applied while the window loads would
        // otherwise show the restart warning at once.
        ContentRendered += PrefsWindow_ContentRendered;
    }

    private void PrefsWindow_ContentRendered(object? sender, EventArgs e)
    {
        LunaMaxResComboBox.SelectionChanged += LunaMaxSetting_SelectionChanged;
        LunaMaxRefreshComboBox.SelectionChanged += LunaMaxSetting_SelectionChanged;
        StateSyncRef.UseRetinaResolutionUpdated += StateSyncRef_UseRetinaResolutionUpdated;
    }

    /// <summary>
    /// StateSyncRef comes from outside and can outlive the window. Detaching here stops it from
    /// keeping the closed window alive or calling into it.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        LunaMaxResComboBox.SelectionChanged -= LunaMaxSetting_SelectionChanged;
        LunaMaxRefreshComboBox.SelectionChanged -= LunaMaxSetting_SelectionChanged;
        StateSyncRef.UseRetinaResolutionUpdated -= StateSyncRef_UseRetinaResolutionUpdated;

        base.OnClosing(e);
    }

    private void InitOfficeModeUI()
    {
        // Exactly one of the two radio buttons ends up checked, chosen by the current office mode.
        if (StateSyncRef.OfficeMode)
        {
            OfficeWiFiMode.IsChecked = true;
            return;
        }

        HomeWiFiMode.IsChecked = true;
    }

    private void CloseToSysTray_Click(object sender, RoutedEventArgs e)
    {
        SettingsRef.CloseToSysTray = CloseToSysTray.IsChecked.Value;
        // The interpolated bool is logged as True or False.
        Analytics.TrackEvent("Prefs.ToggleSysTray", new Dictionary<string, string>
        {
            { "Enabled", $"{SettingsRef.CloseToSysTray}" }
        });
    }

    private void StateSyncRef_UseRetinaResolutionUpdated(object? sender, bool retinaEnabled)
    {
        // Dispatcher.Invoke runs the checkbox update on the window's thread and blocks the caller
        // until it is done, so the event can be raised from any thread.
        Dispatcher.Invoke(new Action(() => RetinaMode.IsChecked = retinaEnabled));
    }

    private void RetinaMode_Click(object sender, RoutedEventArgs e)
    {
        SettingsRef.RetinaModeEnabled = RetinaMode.IsChecked.Value;
        Analytics.TrackEvent("Prefs.ToggleRetinaMode", new Dictionary<string, string>
        {
            { "Enabled", $"{SettingsRef.RetinaModeEnabled}" }
        });
    }

    private void ResetLunaRetina_Click(object sender, RoutedEventArgs e) => SettingsRef.ResetLunaRetinaSettings();

    private void LunaTeleprompterMode_Click(object sender, RoutedEventArgs e)
    {
        StateSyncRef.TeleprompterMode = LunaTeleprompterMode.IsChecked.Value;
        Analytics.TrackEvent("Prefs.ToggleTeleprompterMode", new Dictionary<string, string>
        {
            { "Enabled", $"{StateSyncRef.TeleprompterMode}" }
        });
    }

    private void RevokeAccess_Click(object sender, RoutedEventArgs e) => SettingsRef.RevokeAccessToKnownDevices();

    private void GPUDiff_Click(object sender, RoutedEventArgs e) => SettingsRef.GPUDiffEnabled = GPUDiff.IsChecked.Value;

    private void HighResInput_Click(object sender, RoutedEventArgs e)
    {
        // HIDEnabled is nullable and has a value once set here. HIDVisibility was decided at
        // construction and does not change.
        SettingsRef.HIDEnabled = HighResInput.IsChecked.Value;
        Analytics.TrackEvent("Prefs.ToggleHighResInput", new Dictionary<string, string>
        {
            { "Enabled", $"{SettingsRef.HIDEnabled}" }
        });
    }

    private void CursorRendering_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null sender, selection or content returns without changing state or logging.
        var container = (sender as ComboBox)?.SelectedItem as ComboBoxItem;
        if (container is null)
            return;

        var content = container.Content;
        if (content is null)
            return;

        var contentStr = content.ToString();

        // The mode is matched against the item's displayed text, so these strings must equal the
        // XAML item content. Unmatched text leaves CursorRendering unchanged but is still logged.
        if (contentStr == "Default")
            StateSyncRef.CursorRendering = CursorRenderingType.Default;
        else if (contentStr == "Force GPU")
            StateSyncRef.CursorRendering = CursorRenderingType.ForceGPU;
        else if (contentStr == "Force CPU")
            StateSyncRef.CursorRendering = CursorRenderingType.ForceCPU;

        Analytics.TrackEvent("Prefs.ChangeCursorRendering", new Dictionary<string, string>
        {
            { "Mode", contentStr }
        });
    }

    private async void SuggestedBtn_Click(object sender, RoutedEventArgs e)
    {
        // The button shows an indeterminate bar of its own width until the awaited settings reset
        // finishes.
        var progressBar = new ProgressBar
        {
            Width = (sender as Button).Width,
            Height = 18,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent),
            Foreground = Application.Current.Resources["UI.AccentBrush"] as System.Windows.Media.Brush,
            IsIndeterminate = true
        };
        SuggestedBtn.Content = progressBar;
        // The state-sync reset runs first and synchronously. The controls below are then set from
        // the reset state or to their first item.
        StateSyncRef.ResetToSuggested();
        // Read again through its binding, so AllowedDataLinkConverter skips the separator.
        AllowedDataLinkComboBox.GetBindingExpression(ComboBox.SelectedIndexProperty).UpdateTarget();
        InitOfficeModeUI();
        DebugDumpLunaEdid.IsChecked = false;
        LunaTeleprompterMode.IsChecked = StateSyncRef.TeleprompterMode;
        // The restart-warning handler is attached by now, so if either index changes here the
        // warning is shown.
        LunaMaxResComboBox.SelectedIndex = 0;
        LunaMaxRefreshComboBox.SelectedIndex = 0;
        // Passes true for Luna and null otherwise. The button label is restored only after this
        // completes.
        await SettingsRef.ResetToSuggested(IsLuna ? true : null);
        SuggestedBtn.Content = "Suggested settings";
    }

    private void OfficeMode_Checked(object sender, RoutedEventArgs e)
    {
        StateSyncRef.OfficeMode = true;
        // Logged as lowercase true, unlike the interpolated bools of the other toggles.
        Analytics.TrackEvent("Prefs.ToggleOfficeMode", new Dictionary<string, string>
        {
            { "Enabled", "true" }
        });
    }

    private void OfficeMode_Unchecked(object sender, RoutedEventArgs e)
    {
        StateSyncRef.OfficeMode = false;
        Analytics.TrackEvent("Prefs.ToggleOfficeMode", new Dictionary<string, string>
        {
            { "Enabled", "false" }
        });
    }

    private ISettings SettingsRef { get; }
    private IStateSync StateSyncRef { get; }

    /// <summary>
    /// Nothing in this window hides the warning again once it is shown.
    /// </summary>
    private void LunaMaxSetting_SelectionChanged(object sender, SelectionChangedEventArgs e) => LunaUntilRestartWarn.Visibility = Visibility.Visible;

    private bool IsLuna { get; }
}

/// <summary>
/// Converts between AllowedDataLinkType values and combo box indexes where index 1 is a separator.
/// Value 0 is index 0, and any value n above 0 is index n + 1.
/// </summary>
public class AllowedDataLinkConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only int targets are handled, matching SelectedIndex.
        if (targetType != typeof(int))
            throw new NotSupportedException();

        var val = (int)value;
        // Example: value 2 becomes index 3, stepping over the separator.
        return val == 0 ? 0 : val + 1;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value.GetType() != typeof(int))
            throw new NotSupportedException();

        var val = (int)value;
        // Index 0 gives value 0 and index 1, the separator, throws. Indexes 2 to 4 give index - 1,
        // so index 3 gives value 2. Anything else throws, including -1 for no selection.
        switch (val)
        {
            case 0: return (AllowedDataLinkType)val;
            case 1: throw new InvalidOperationException("can't select combobox separator");
            default:
                return (AllowedDataLinkType)(val > 0 && val <= 4 ? val - 1 : throw new IndexOutOfRangeException($"combobox selected index is out of the accepted range ({value})"));
        }
    }
}

/// <summary>
/// Passes LunaMaxResolution or LunaMaxRefreshRate through as its numeric value, so each combo box
/// item's index must equal the enum value it stands for.
/// </summary>
public class LunaMaxSettingConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (targetType != typeof(int))
            throw new NotSupportedException();

        int val = value switch
        {
            LunaMaxResolution res => (int)res,
            LunaMaxRefreshRate refreshRate => (int)refreshRate,
            _ => throw new NotImplementedException()
        };

        return val;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if(value.GetType() != typeof(int))
            throw new NotSupportedException();

        // The enum is chosen by the target type's simple name, and any other target throws.
        return targetType.Name switch
        {
            nameof(LunaMaxResolution) => (LunaMaxResolution)value,
            nameof(LunaMaxRefreshRate) => (LunaMaxRefreshRate)value,
            _ => throw new NotImplementedException()
        };
    }
}
