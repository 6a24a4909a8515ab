// Small working replacement of R2API's LanguageAPI (R2API not available here): a token added here resolves to its text through RoR2.Language.
namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => RoR2.Language.strings[key] = value;
    }
}
