using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using STLMaidThumbnailTool.ShellExtension;

namespace STLMaidThumbnailTool.App.Services;

/// <summary>
/// Reads and writes which thumbnail handler each supported extension has, in the Windows
/// registry (HKCU\Software\Classes, then HKLM), and checks that the shell extension is installed.
/// </summary>
internal sealed class ThumbnailHandlerService
{
    private const string ClassesKey = @"Software\Classes";
    private const string ComHostFileName = "STLMaidThumbnailTool.ShellExtension.comhost.dll";
    /// <summary>
    /// SHCNE_ASSOCCHANGED tells the shell that file associations changed, so Explorer reads the
    /// handler keys again.
    /// </summary>
    private const int ShcneAssocChanged = 0x08000000;
    /// <summary>
    /// Braces are added here, so ClassId is expected without them. For example, a ClassId of "abc"
    /// gives "{abc}".
    /// </summary>
    private static readonly string OurClsid = "{" + ThreeMfThumbnailProvider.ClassId + "}";
    private static readonly string OurServerKey = $@"{ClassesKey}\CLSID\{OurClsid}\InprocServer32";

    /// <summary>The extensions that ThumbnailProducer handles.</summary>
    public static readonly IReadOnlyList<SupportedFormat> Formats =
    [
        new(".stl", "STL"), new(".3mf", "3MF"), new(".obj", "Wavefront OBJ"), new(".ply", "PLY"),
        new(".amf", "AMF"), new(".gltf", "glTF"), new(".glb", "glTF Binary"), new(".gcode", "G-code"),
        new(".gco", "G-code"), new(".g", "G-code"), new(".bgcode", "Binary G-code"),
    ];

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    public DiagnosticResult Diagnose()
    {
        // Our own registration is read only from HKCU, the hive that Apply writes.
        string? registered = ReadDefault(Registry.CurrentUser, OurServerKey);
        var install = FindInstallation(registered);
        string comHost = Path.Combine(install.InstallDirectory, ComHostFileName);
        var items = new List<DiagnosticItem>
        {
            new(Localizer.Text("ExtensionInstalled"), File.Exists(comHost), $"{comHost} ({install.Source})"),
            new(Localizer.Text("ComRegistered"), registered is not null && File.Exists(registered), registered ?? Localizer.Text("NotRegistered")),
        };
        return new DiagnosticResult(items, Formats.Select(ToItem).ToList());
    }

    /// <summary>
    /// Registers the provider for the current user on every selected row and removes it from the
    /// unselected rows it owned; returns how many rows were registered and removed.
    /// </summary>
    public (int Registered, int Removed) Apply(IEnumerable<ThumbnailFormatItem> items)
    {
        // Apply always registers the comhost in the app's own folder, whatever folder Diagnose
        // reported.
        string comHost = Path.Combine(AppContext.BaseDirectory, ComHostFileName);
        if (!File.Exists(comHost)) throw new FileNotFoundException(comHost);
        // The COM server is written before any handler key, so no handler names our CLSID before
        // its InprocServer32 exists. A missing comhost throws before anything is written.
        using (var server = Registry.CurrentUser.CreateSubKey(OurServerKey))
        {
            server.SetValue("", comHost);
            // "Apartment" tells COM to load the in-process server in a single-threaded apartment.
            server.SetValue("ThreadingModel", "Apartment");
        }
        int registered = 0, removed = 0;
        foreach (var item in items)
        {
            string handlerKey = HandlerKey(item.Extension);
            // A selected row is written again even if it is already ours, so registered counts
            // every selected row, not only new ones. In HKCU this replaces any other handler for
            // that extension.
            if (item.IsSelected)
            {
                using var key = Registry.CurrentUser.CreateSubKey(handlerKey);
                key.SetValue("", OurClsid);
                registered++;
            }
            else if (item.IsInstalledByUs)
            {
                // Only the HKCU key is removed. An HKLM handler for the same extension stays, and
                // the next Refresh shows it.
                Registry.CurrentUser.DeleteSubKeyTree(handlerKey, throwOnMissingSubKey: false);
                removed++;
            }
        }
        // Sent once after all writes, even if nothing changed. An exception earlier skips it.
        SHChangeNotify(ShcneAssocChanged, 0, IntPtr.Zero, IntPtr.Zero);
        return (registered, removed);
    }

    private static ThumbnailFormatItem ToItem(SupportedFormat format)
    {
        var handler = ReadHandler(format.Extension);
        // CLSID strings may be written in either letter case.
        bool ours = handler is not null && string.Equals(handler.Clsid, OurClsid, StringComparison.OrdinalIgnoreCase);
        if (handler is null)
            return new ThumbnailFormatItem(format.Extension, format.Name, Localizer.Text("NoHandler"), Localizer.Text("NoHandlerDetail"), false, false, false);
        string where = $@"{handler.Scope}\{handler.Target}";
        if (ours)
            return new ThumbnailFormatItem(format.Extension, format.Name, Localizer.Text("OwnedByUs"), where, true, false, true);
        var owner = ReadOwner(handler.Clsid);
        return new ThumbnailFormatItem(format.Extension, format.Name, string.Format(Localizer.Text("OwnedByOther"), owner.Name),
            $"{where} = {handler.Clsid} {owner.Path}", false, true, false);
    }

    /// <summary>The thumbnail handler of an extension, the current user's before the machine's.</summary>
    private static HandlerRegistration? ReadHandler(string extension)
    {
        string target = HandlerKey(extension);
        foreach (var (hive, scope) in new[] { (Registry.CurrentUser, "HKCU"), (Registry.LocalMachine, "HKLM") })
            if (ReadDefault(hive, target) is { Length: > 0 } clsid) return new HandlerRegistration(target, clsid, scope);
        return null;
    }

    private static HandlerOwner ReadOwner(string clsid)
    {
        string key = $@"{ClassesKey}\CLSID\{clsid}";
        string? name = ReadDefault(Registry.CurrentUser, key) ?? ReadDefault(Registry.LocalMachine, key);
        string? path = ReadDefault(Registry.CurrentUser, key + @"\InprocServer32") ?? ReadDefault(Registry.LocalMachine, key + @"\InprocServer32");
        // The path is empty when neither hive has an InprocServer32 for that CLSID.
        return new HandlerOwner(string.IsNullOrEmpty(name) ? Localizer.Text("UnknownHandler") : name, path ?? "");
    }

    /// <summary>Where the comhost is: the folder our COM registration names, else the app's own folder.</summary>
    private static InstallationInfo FindInstallation(string? registered)
    {
        // Path.GetDirectoryName(null) returns null, so with no registration the app folder is
        // used.
        string? folder = Path.GetDirectoryName(registered);
        return !string.IsNullOrEmpty(folder) && Directory.Exists(folder)
            ? new InstallationInfo(folder, Localizer.Text("SourceRegistration"))
            : new InstallationInfo(AppContext.BaseDirectory, Localizer.Text("SourceAppFolder"));
    }

    /// <summary>
    /// For example, ".stl" gives Software\Classes\.stl\ShellEx\ followed by the handler id.
    /// </summary>
    private static string HandlerKey(string extension) =>
        $@"{ClassesKey}\{extension}\ShellEx\{ThreeMfThumbnailProvider.ThumbnailProviderHandlerId}";

    private static string? ReadDefault(RegistryKey hive, string path)
    {
        using var key = hive.OpenSubKey(path);
        // A missing key or a non-string default value gives null.
        return key?.GetValue("") as string;
    }
}
