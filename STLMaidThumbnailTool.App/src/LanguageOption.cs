/*
 * Pairs a language code with the display name shown wherever the option appears.
 */
namespace STLMaidThumbnailTool.App;

public sealed record LanguageOption(string Code, string Name)
{
    public override string ToString()
    {
        return Name;
    }
}
