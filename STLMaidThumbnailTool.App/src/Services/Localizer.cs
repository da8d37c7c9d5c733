namespace STLMaidThumbnailTool.App.Services;

/// <summary>The interface's texts in English ("en") and Japanese ("ja"); an unknown key is returned as is.</summary>
public static class Localizer
{
    /// <summary>
    /// Each key holds (English, Japanese). A key missing here shows its own name in the window.
    /// "{0}" and "{1}" are filled by string.Format at the call sites.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ja)> Texts = new()
    {
        ["WindowTitle"] = ("STLMaid Thumbnail Tool", "STLMaid サムネイルツール"),
        ["Language"] = ("Language", "言語"),
        ["FileTypes"] = ("File types", "ファイルの種類"),
        ["Diagnostics"] = ("Diagnostics", "診断"),
        ["Refresh"] = ("Refresh", "再読み込み"),
        ["Apply"] = ("Apply", "適用"),
        ["Active"] = ("Active", "有効"),
        ["Selected"] = ("Selected", "選択中"),
        ["Register"] = ("Register", "登録"),
        ["Ok"] = ("OK", "OK"),
        ["Missing"] = ("Missing", "不足"),
        ["NoHandler"] = ("No thumbnail handler", "サムネイルハンドラーなし"),
        ["NoHandlerDetail"] = ("Explorer shows its default icon.", "エクスプローラーは既定のアイコンを表示します。"),
        ["OwnedByUs"] = ("Handled by this tool", "このツールが処理"),
        ["OwnedByOther"] = ("Handled by {0}", "{0} が処理"),
        ["UnknownHandler"] = ("another program", "別のプログラム"),
        ["ExtensionInstalled"] = ("Shell extension installed", "シェル拡張のインストール"),
        ["ComRegistered"] = ("COM class registered", "COM クラスの登録"),
        ["NotRegistered"] = ("Not registered for the current user.", "現在のユーザーには登録されていません。"),
        ["SourceRegistration"] = ("from the COM registration", "COM 登録から"),
        ["SourceAppFolder"] = ("the application folder", "アプリケーションフォルダー"),
        ["ApplyDone"] = ("Registered for {0} file types, removed from {1}.", "{0} 種類のファイルに登録し、{1} 種類から削除しました。"),
        ["ApplyFailed"] = ("Could not apply the changes: {0}", "変更を適用できませんでした: {0}"),
    };

    /// <summary>The current language code; anything but "ja" reads as English.</summary>
    public static string Language { get; set; } = "en";

    /// <summary>
    /// The key and the language code are compared case-sensitively, so "JA" reads as English.
    /// </summary>
    public static string Text(string key) =>
        Texts.TryGetValue(key, out var text) ? (Language == "ja" ? text.Ja : text.En) : key;
}
