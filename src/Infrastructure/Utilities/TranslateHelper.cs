namespace Alsaren.Infrastructure.Utilities
{
    /// <summary>
    /// Turns a text key into the text of the Language section of the resource file, or gives the
    /// key back when there is no text for it.
    /// </summary>
    public static class TranslateHelper
    {
        public static string Translate(this string key)
        {
            return string.IsNullOrEmpty(key) ? string.Empty : ResourceManager.AppSettings("Language", key, key);
        }

        public static string Translate(this string key, bool returnKeyWhenMissing, bool reserved)
        {
            return Translate(key);
        }
    }
}
