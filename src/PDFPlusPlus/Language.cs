/*
 * Three interface languages, each tagged with its culture name.
 */
namespace PDFPlusPlus
{
    public enum Language
    {
        [LanguageInfo("da-DK")]
        DANISH,
        [LanguageInfo("en-US")]
        ENGLISH,
        [LanguageInfo("de-DE")]
        GERMAN
    }
}
