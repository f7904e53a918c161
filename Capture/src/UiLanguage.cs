using System;
using Microsoft.Win32;

/// <summary>
/// The interface language chosen in the tray's Language menu. Texts are looked up by their English
/// wording, and the choice is kept per user beside the program's other settings.
/// </summary>
static class UiLanguage
{
    const string Path = @"Software\Capture";
    public static readonly string[] Names = { "English", "Deutsch" };
    /// <summary>
    /// English and German in pairs. Every English text the program passes to Text has an entry.
    /// </summary>
    static readonly string[] German =
    {
        "Select a region", "Bereich auswählen",
        "Pin clipboard or last capture", "Zwischenablage oder letzte Aufnahme anheften",
        "Pin last capture", "Letzte Aufnahme anheften",
        "Keyboard shortcuts", "Tastenkürzel",
        "Output resolution", "Ausgabeauflösung",
        "License / Activate", "Lizenz / Aktivieren",
        "Start with Windows", "Mit Windows starten",
        "Language", "Sprache",
        "Exit Capture", "Capture beenden",
        "Select object", "Objekt auswählen",
        "Pen", "Stift",
        "Arrow", "Pfeil",
        "Line", "Linie",
        "Box", "Rechteck",
        "Ellipse", "Ellipse",
        "Triangle", "Dreieck",
        "Diamond", "Raute",
        "Text", "Text",
        "Adjust capture bounds", "Aufnahmebereich anpassen",
        "Color", "Farbe",
        "Undo", "Rückgängig",
        "Redo", "Wiederholen",
        "Copy", "Kopieren",
        "Save PNG", "PNG speichern",
        "Pin", "Anheften",
        "Close", "Schließen",
        "Copy image", "Bild kopieren",
        "Quick copy", "Schnell kopieren",
        "Delete selected object", "Ausgewähltes Objekt löschen",
        "Global", "Global",
        "Alternate", "Alternativ",
        "Cancel", "Abbrechen",
        "Save", "Speichern",
        "Reset defaults", "Standard wiederherstellen",
        "Edit screenshot", "Bildschirmfoto bearbeiten",
        "Keep your edits?", "Änderungen behalten?",
        "Keep editing", "Weiter bearbeiten",
        "Discard edits", "Änderungen verwerfen",
        "Press Ctrl+Z to return to the editor with all your changes.", "Drücken Sie Strg+Z, um mit allen Änderungen zum Editor zurückzukehren.",
        "Drag and release to edit", "Ziehen und loslassen zum Bearbeiten",
        "Right-click for controls", "Rechtsklick für Steuerung",
        "Screen", "Bildschirm",
        "Selection", "Auswahl",
        "Cursor", "Zeiger",
        "Include pointer", "Mauszeiger einbeziehen",
        "On", "Ein",
        "Off", "Aus",
        "Use original resolution", "Originalauflösung verwenden",
        "Width (px)", "Breite (px)",
        "Height (px)", "Höhe (px)",
        "Applies to Copy and Save PNG.", "Gilt für Kopieren und PNG speichern.",
        "The image keeps its proportions. Extra space is filled.", "Das Bild behält seine Proportionen. Freier Platz wird gefüllt.",
        "Copy ID", "ID kopieren",
        "Activate", "Aktivieren",
        "Buy online", "Online kaufen",
        "Check payment", "Zahlung prüfen",
        "Device ID", "Geräte-ID",
        "Activation code", "Aktivierungscode"
    };
    static int selected = -1;

    /// <summary>
    /// The index into Names, read from the registry on first use; a missing or out-of-range value
    /// means English.
    /// </summary>
    public static int Selected
    {
        get
        {
            if (selected < 0)
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Path))
                {
                    int? value = key == null ? null : key.GetValue("Language") as int?;
                    selected = value.HasValue && value.Value >= 0 && value.Value < Names.Length ? value.Value : 0;
                }
            return selected;
        }
    }

    public static void Select(int index)
    {
        selected = index;
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Path)) key.SetValue("Language", index);
    }

    public static string Text(string english) { return Lookup(english, Selected); }

    /// <summary>
    /// English, or a text the table lacks, comes back unchanged.
    /// </summary>
    static string Lookup(string english, int language)
    {
        if (language == 1)
            for (int index = 0; index < German.Length; index += 2)
                if (German[index] == english) return German[index + 1];
        return english;
    }

    /// <summary>
    /// Checks the table without touching the stored choice: every entry has a German text, and a
    /// text outside the table falls back to itself.
    /// </summary>
    public static bool Test()
    {
        for (int index = 0; index < German.Length; index += 2)
            if (string.IsNullOrEmpty(German[index + 1]) || Lookup(German[index], 1) != German[index + 1]) return false;
        return Lookup("Not a listed text", 1) == "Not a listed text";
    }
}
