/*
 * Window state for a WPF tool that lists thumbnail handlers per file extension and applies the
 * user's choices. MainViewModel asks ThumbnailHandlerService for a DiagnosticResult at
 * construction, on a language change and after every Apply, and replaces both lists each time.
 * ThumbnailFormatItem keeps one row's fixed facts plus a selection flag that the view toggles and
 * Apply hands back to the service. Labels and badges call the static Localizer when they are read,
 * so they follow whatever Localizer.Language holds at that moment.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using STLMaidThumbnailTool.App.Services;
using WpfBrush = System.Windows.Media.Brush;
using WpfMessageBox = System.Windows.MessageBox;
using WpfColor = System.Windows.Media.Color;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace STLMaidThumbnailTool.App;

/// <summary>
/// The window's state: the language, one row per supported extension and the diagnostics, all
/// read from one DiagnosticResult. Labels are read through the indexer, so a language switch
/// refreshes every one.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly ThumbnailHandlerService _handlers = new();
    private LanguageOption _selectedLanguage;
    private IReadOnlyList<ThumbnailFormatItem> _formatItems = [];
    private IReadOnlyList<DiagnosticItem> _diagnosticItems = [];

    public MainViewModel()
    {
        // The first entry becomes the starting language.
        Languages = [new LanguageOption("en", "English"), new LanguageOption("ja", "日本語")];
        _selectedLanguage = Languages[0];
        // Set before the first Refresh so that any localized text produced during that diagnosis
        // uses this language.
        Localizer.Language = _selectedLanguage.Code;
        RefreshCommand = new RelayCommand(Refresh);
        ApplyCommand = new RelayCommand(Apply);
        Refresh();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<LanguageOption> Languages { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand ApplyCommand { get; }
    /// <summary>
    /// Views bind labels as this[key]. Raising a change for "Item[]" makes WPF read every indexer
    /// binding again.
    /// </summary>
    public string this[string key] => Localizer.Text(key);

    public LanguageOption SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // Records compare by value, so a different LanguageOption instance with the same Code
            // and Name also counts as unchanged and triggers no refresh.
            if (value is null || value == _selectedLanguage)
            {
                return;
            }

            _selectedLanguage = value;
            // Localizer is updated before the notifications so that re-read bindings see the new
            // language.
            Localizer.Language = value.Code;
            OnPropertyChanged(nameof(SelectedLanguage));
            OnPropertyChanged("Item[]");
            // ActionLabel and Badge are computed on read, but their rows raise no notice when the
            // language changes. New lists make the view read them again.
            Refresh();
        }
    }

    public IReadOnlyList<ThumbnailFormatItem> FormatItems
    {
        get => _formatItems;
        // Only Refresh replaces the list. Announcing the new reference rebinds the whole list.
        private set { _formatItems = value; OnPropertyChanged(nameof(FormatItems)); }
    }

    public IReadOnlyList<DiagnosticItem> DiagnosticItems
    {
        get => _diagnosticItems;
        private set { _diagnosticItems = value; OnPropertyChanged(nameof(DiagnosticItems)); }
    }

    private void Refresh()
    {
        // Both lists come from one diagnosis, so the rows and the checks describe the same
        // snapshot.
        var result = _handlers.Diagnose();
        FormatItems = result.FormatItems;
        DiagnosticItems = result.Items;
    }

    private void Apply()
    {
        try
        {
            // The service receives the rows with their current IsSelected values and returns two
            // counts, which fill {0} and {1} of the ApplyDone text.
            var (registered, removed) = _handlers.Apply(FormatItems);
            WpfMessageBox.Show(string.Format(Localizer.Text("ApplyDone"), registered, removed), Localizer.Text("WindowTitle"));
        }
        catch (Exception ex)
        {
            // Any exception becomes an error box and is not rethrown.
            WpfMessageBox.Show(string.Format(Localizer.Text("ApplyFailed"), ex.Message), Localizer.Text("WindowTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Runs after success and failure alike, so the rows show the state the service left and
        // replace any selection toggles that were made in the view.
        Refresh();
    }

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class ThumbnailFormatItem : INotifyPropertyChanged
{
    private bool _isSelected;

    public ThumbnailFormatItem(
        string extension,
        string name,
        string ownerSummary,
        string detail,
        bool isInstalledByUs,
        bool isOccupiedByOther,
        bool isSelected)
    {
        Extension = extension;
        Name = name;
        OwnerSummary = ownerSummary;
        Detail = detail;
        IsInstalledByUs = isInstalledByUs;
        IsOccupiedByOther = isOccupiedByOther;
        _isSelected = isSelected;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Extension { get; }
    public string Name { get; }
    public string OwnerSummary { get; }
    public string Detail { get; }
    public bool IsInstalledByUs { get; }
    public bool IsOccupiedByOther { get; }
    /// <summary>
    /// A constant, so every row can be toggled, including one whose extension is held by another
    /// handler.
    /// </summary>
    public bool CanSelect => true;
    /// <summary>
    /// Installed takes precedence: an installed row shows Active even when it is not selected.
    /// </summary>
    public string ActionLabel => IsInstalledByUs ? Localizer.Text("Active") : IsSelected ? Localizer.Text("Selected") : Localizer.Text("Register");
    public string ActionGlyph => IsInstalledByUs || IsSelected ? "✓" : "+";
    /// <summary>
    /// Each brush getter creates a new brush on every read.
    /// </summary>
    public WpfBrush StatusBrush => IsInstalledByUs
        ? new WpfSolidColorBrush(WpfColor.FromRgb(52, 116, 72))
        : new WpfSolidColorBrush(WpfColor.FromRgb(150, 66, 58));
    public WpfBrush AvailabilityBrush => IsOccupiedByOther
        ? new WpfSolidColorBrush(WpfColor.FromRgb(210, 74, 64))
        : new WpfSolidColorBrush(WpfColor.FromRgb(70, 178, 105));
    public WpfBrush ActionBrush => IsInstalledByUs || IsSelected
        ? new WpfSolidColorBrush(WpfColor.FromRgb(52, 116, 72))
        : new WpfSolidColorBrush(WpfColor.FromRgb(59, 61, 66));
    public WpfBrush ActionForegroundBrush => new WpfSolidColorBrush(WpfColor.FromRgb(244, 241, 232));
    public WpfBrush ActionGlyphBrush => IsInstalledByUs || IsSelected
        ? new WpfSolidColorBrush(WpfColor.FromRgb(70, 178, 105))
        : new WpfSolidColorBrush(WpfColor.FromRgb(174, 180, 191));
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            // Only the properties that read IsSelected are announced. StatusBrush and
            // AvailabilityBrush depend only on fixed flags.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActionBrush)));
            // Does not depend on state, but is announced along with the rest.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActionForegroundBrush)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActionLabel)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActionGlyph)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActionGlyphBrush)));
        }
    }
}

public sealed class DiagnosticItem
{
    public DiagnosticItem(string label, bool isOk, string detail)
    {
        Label = label;
        IsOk = isOk;
        Detail = detail;
    }

    public string Label { get; }
    public bool IsOk { get; }
    public string Detail { get; }
    /// <summary>
    /// Text is looked up on each read, so it follows Localizer.Language at read time.
    /// </summary>
    public string Badge => IsOk ? Localizer.Text("Ok") : Localizer.Text("Missing");

    public WpfBrush BadgeBrush => IsOk
        ? new WpfSolidColorBrush(WpfColor.FromRgb(52, 116, 72))
        : new WpfSolidColorBrush(WpfColor.FromRgb(150, 66, 58));
}

internal sealed record SupportedFormat(string Extension, string Name);
/// <summary>
/// Bundles both lists so that one Diagnose call fills the whole window.
/// </summary>
internal sealed record DiagnosticResult(IReadOnlyList<DiagnosticItem> Items, IReadOnlyList<ThumbnailFormatItem> FormatItems);
internal sealed record HandlerRegistration(string Target, string Clsid, string Scope);
internal sealed record HandlerOwner(string Name, string Path);
internal sealed record InstallationInfo(string InstallDirectory, string Source);
