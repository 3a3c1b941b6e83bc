// Stand-in for the game's API (Mafi.Localization): LocStr, LocStrFormatted, LocalizationManager
// and AsLoc. Texts are already in the player's language; there is no translation table.
// Written from the mod's callers; not the real API.
namespace Mafi.Localization
{
    /// <summary>A localizable string: its key and the translated text.</summary>
    public readonly struct LocStr
    {
        public readonly string Id;
        public readonly string TranslatedString;

        public LocStr(string id, string translatedString)
        {
            Id = id;
            TranslatedString = translatedString;
        }

        public LocStrFormatted AsFormatted => new LocStrFormatted(TranslatedString);

        public override string ToString() => TranslatedString;
    }

    /// <summary>A finished text ready to show.</summary>
    public readonly struct LocStrFormatted
    {
        public static readonly LocStrFormatted Empty = new LocStrFormatted("");

        public readonly string Value;

        public LocStrFormatted(string value)
        {
            Value = value;
        }

        public override string ToString() => Value;
    }

    public static class LocalizationManager
    {
        public static LocStr CreateAlreadyLocalizedStr(string key, string text) => new LocStr(key, text);
    }

    public static class LocStrExtensions
    {
        public static LocStrFormatted AsLoc(this string text) => new LocStrFormatted(text);
    }
}
