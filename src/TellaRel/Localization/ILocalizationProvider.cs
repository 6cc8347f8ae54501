namespace TellaRel.Localization
{
    public interface ILocalizationProvider
    {
        /// <summary>
        /// The text for key in the selected language, with {0}, {1}... replaced by args.
        /// </summary>
        string LocalizeText(string key, params object[] args);
    }
}
