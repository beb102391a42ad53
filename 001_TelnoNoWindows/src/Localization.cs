/*
 * Loads English and Persian string tables from XML files packed into the application and looks
 * text up by key. Lookup falls back from Persian to English to the key itself, and Format fills in
 * a single placeholder value.
 */
using System.Globalization;
using System.Windows;
using System.Xml.Linq;

namespace TelnoNo.Windows;

/// <summary>Shared English and Persian string resources.</summary>
internal sealed class Localization
{
    private readonly Dictionary<string, string> english = Load("strings.en.xml");
    private readonly Dictionary<string, string> persian = Load("strings.fa.xml");
    public bool Persian { get; set; }
    public string Language => Persian ? "fa" : "en";

    /// <summary>
    /// "system" follows the current UI culture; any other choice means English.
    /// </summary>
    public void SetLanguage(string choice) => Persian =
        choice == "fa" || (choice == "system" && CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fa");

    /// <summary>
    /// A key missing in Persian falls back to English and then to the key, so the result is never
    /// null.
    /// </summary>
    public string this[string key] =>
        (Persian ? persian : english).GetValueOrDefault(key) ?? english.GetValueOrDefault(key) ?? key;

    /// <summary>
    /// Puts the same value into all three placeholder forms; for example "%d servers" with 3 gives
    /// "3 servers".
    /// </summary>
    public string Format(string key, object value) => this[key]
        .Replace("%1$s", value.ToString()).Replace("%1$d", value.ToString()).Replace("%d", value.ToString());

    /// <summary>
    /// Skips elements without a name attribute, and duplicate names make ToDictionary throw.
    /// Literal \n and \' sequences become a newline and an apostrophe.
    /// </summary>
    internal static Dictionary<string, string> Load(string file)
    {
        using var stream = Application.GetResourceStream(new Uri($"pack://application:,,,/RenlaZo;component/Assets/{file}"))!.Stream;
        return XDocument.Load(stream).Root!.Elements("string").Where(x => x.Attribute("name") is not null)
            .ToDictionary(x => x.Attribute("name")!.Value, x => x.Value.Replace("\\n", "\n").Replace("\\'", "'"));
    }
}
