using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using STLMaidThumbnailTool.App.Controls;
using STLMaidThumbnailTool.App.Services;
using STLMaidThumbnailTool.MeshPreview;
using WpfApplication = System.Windows.Application;
using WpfBrush = System.Windows.Media.Brush;
using WpfMessageBox = System.Windows.MessageBox;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace STLMaidThumbnailTool.App;

/// <summary>
/// One row per file extension. Only IsSelected can change after construction; every other value is
/// fixed.
/// </summary>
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
    public bool CanSelect => true;
    /// <summary>
    /// Installed state outranks selection, so an installed row reads "Active" whether or not it is
    /// selected.
    /// </summary>
    public string ActionLabel => IsInstalledByUs ? Localizer.Text("Active") : IsSelected ? Localizer.Text("Selected") : Localizer.Text("Register");
    public string ActionGlyph => IsInstalledByUs || IsSelected ? "✓" : "+";
    /// <summary>
    /// Each read builds a new brush; the colour depends only on values fixed at construction.
    /// </summary>
    public WpfBrush StatusBrush => IsInstalledByUs
        ? new WpfSolidColorBrush(WpfColor.FromRgb(52, 116, 72))
        : new WpfSolidColorBrush(WpfColor.FromRgb(150, 66, 58));
    public WpfBrush AvailabilityBrush => IsOccupiedByOther
        ? new WpfSolidColorBrush(WpfColor.FromRgb(210, 74, 64))
        : new WpfSolidColorBrush(WpfColor.FromRgb(70, 178, 105));
    /// <summary>
    /// Selection uses the same green as installed rows, so a selected row looks like an active one.
    /// </summary>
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
            // Assigning the current value raises nothing, so a binding writing the same value back
            // causes no extra refreshes.
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            // Every property computed from IsSelected must be announced here, or the bound view
            // keeps the old label, glyph or colours.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActionBrush)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActionForegroundBrush)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActionLabel)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActionGlyph)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActionGlyphBrush)));
        }
    }
}

/// <summary>
/// Immutable and raises no change events; an updated check needs a new instance.
/// </summary>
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
    public string Badge => IsOk ? Localizer.Text("Ok") : Localizer.Text("Missing");

    public WpfBrush BadgeBrush => IsOk
        ? new WpfSolidColorBrush(WpfColor.FromRgb(52, 116, 72))
        : new WpfSolidColorBrush(WpfColor.FromRgb(150, 66, 58));
}

internal sealed record SupportedFormat(string Extension, string Name);
internal sealed record DiagnosticResult(IReadOnlyList<DiagnosticItem> Items, IReadOnlyList<ThumbnailFormatItem> FormatItems);
internal sealed record HandlerRegistration(string Target, string Clsid, string Scope);
internal sealed record HandlerOwner(string Name, string Path);
internal sealed record InstallationInfo(string InstallDirectory, string Source);
