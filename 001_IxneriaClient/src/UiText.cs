/*
 * Holds the interface text in Czech (cs, the default) and English (en). Get gives labels, Help the
 * longer tooltip text; any language other than "en" reads Czech, and an unknown key comes back as
 * itself.
 */
namespace Ixneria.Client;

/// <summary>
/// Each key pairs a Czech text with an English one, and the language is chosen only at lookup, so
/// both tables and Pick share one tuple shape.
/// </summary>
public static class UiText
{
    /// <summary>
    /// These are the labels read through Get. Keys match exactly and case-sensitively, so a key
    /// that differs only in case is not found and comes back unchanged.
    /// </summary>
    private static readonly Dictionary<string, (string Cs, string En)> Labels = new()
    {
        ["FirstFolderTitle"] = ("Kam ukládat hry?", "Where should games be stored?"),
        ["DataLabel"] = ("Složka dat aplikace", "Application data folder"),
        ["Advanced"] = ("Pokročilé", "Advanced"),
        ["ConfirmFolder"] = ("Potvrdit", "Confirm"),
        ["FirstRunBrowse"] = ("Procházet…", "Browse…"),
        ["DestinationLabel"] = ("Hlavní složka her", "Main game folder"),
        ["AddRootButton"] = ("Přidat složku", "Add folder"),
        ["RemoveRootButton"] = ("Odebrat složku", "Remove folder"),
        ["ProfileLabel"] = ("Servery", "Servers"),
        ["FirstRunContinue"] = ("Pokračovat", "Continue"),
        ["CancelButton"] = ("Zrušit", "Cancel"),
        ["FirstRunError"] = ("Nastavení nelze uložit: ", "The settings could not be saved: "),
        ["InvalidFolder"] = ("Zvol platnou složku mimo instalaci aplikace.", "Choose a valid folder outside the application installation."),
        ["SuggestedServers"] = ("Doporučené servery", "Suggested servers"),
        ["ServerLabel"] = ("Server", "Server"),
        ["UserNameLabel"] = ("Uživatel", "User name"),
        ["PasswordLabel"] = ("Heslo", "Password"),
        ["SignIn"] = ("Přihlásit", "Sign in"),
        ["GoogleSignIn"] = ("Přihlásit přes Google", "Sign in with Google"),
        ["GoogleUnavailable"] = ("Přihlášení přes Google není na tomto serveru dostupné.", "Google sign-in is not available on this server."),
    };

    /// <summary>
    /// These are the hints read through Help. DestinationLabel is a key here and in Labels, so Get
    /// gives the short label and Help gives the sentence about free space.
    /// </summary>
    private static readonly Dictionary<string, (string Cs, string En)> Hints = new()
    {
        ["InitialServers"] = ("Jedna adresa serveru na řádek. Doporučený server přidáš tlačítkem níže.", "One server address per line. Add a suggested server with the buttons below."),
        ["Data"] = ("Sem se ukládá nastavení klienta. Složka musí ležet mimo instalaci aplikace.", "The client's settings are kept here. The folder must lie outside the application installation."),
        ["StorageHint"] = ("Do těchto složek se instalují hry. Můžeš jich zvolit více.", "Games are installed into these folders. You can choose more than one."),
        ["DestinationLabel"] = ("Nové hry se instalují sem, pokud je v ní dost místa.", "New games are installed here when it has enough free space."),
    };

    public static string Get(string key, string language) => Pick(Labels, key, language);
    public static string Help(string key, string language) => Pick(Hints, key, language);
    /// <summary>
    /// Only the exact string "en" selects English, so "EN", "en-US" or an empty string read Czech.
    /// A key absent from the chosen table comes back as is: Get("SignIn", "en") gives "Sign in",
    /// but Help("SignIn", "en") gives "SignIn".
    /// </summary>
    private static string Pick(Dictionary<string, (string Cs, string En)> table, string key, string language) =>
        table.TryGetValue(key, out var text) ? language == "en" ? text.En : text.Cs : key;
}
