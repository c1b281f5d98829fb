namespace SocialSystem.UI;

/// <summary>Neutralises the TMP and Unity rich-text tags the game applies anywhere a string can be displayed.</summary>
internal static class RichText
{
    /// <summary>Inserts a zero-width space after every tag opener so markup in the text renders literally.</summary>
    public static string Escape(string? text) => string.IsNullOrEmpty(text) ? string.Empty : text.Replace("<", "<\u200B");
}
