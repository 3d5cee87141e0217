// Stand-in of the game's API, written from the plug-in's calls: localisation, passing text through.
namespace KSP.Localization
{
    public static class Localizer
    {
        /// <summary>The text as given: the stand-in has no localisation tables.</summary>
        public static string Format(string template) => template;
    }

    public static class LocalizationExtensions
    {
        /// <summary>The text without its "^..." grammar suffix.</summary>
        public static string LocalizeRemoveGender(this string text)
        {
            int at = text.IndexOf('^');
            return at < 0 ? text : text.Substring(0, at);
        }
    }
}
