/*
 * Supplies every user-facing text in German or English. DetectDefaultLanguage picks a language
 * code from the current UI culture, and the T overloads turn a lookup key plus a language code
 * into a display string. Only the code "de" selects German; every other code falls back to
 * English. A key with no case is handed back unchanged, so a mistyped key shows up on screen as
 * the raw key rather than throwing. All texts are literals in one switch, with no resource files
 * or caching.
 */
using System;
using System.Globalization;

namespace Festplattenwarner {
    /// <summary>
    /// Holds no fields, so each result depends only on the arguments and, for
    /// DetectDefaultLanguage, the calling thread's UI culture.
    /// </summary>
    internal static class I18n {
        /// <summary>
        /// Compares only the two-letter language part, so de-DE, de-AT and de-CH all yield "de",
        /// while fr-FR or the invariant culture yield "en".
        /// </summary>
        public static string DetectDefaultLanguage() {
            // The result is always exactly "de" or "en", the two codes T tells apart.
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("de", StringComparison.OrdinalIgnoreCase) ? "de" : "en";
        }

        /// <summary>
        /// Reads the code from the settings and applies the same rules as the string overload;
        /// settings must not be null, because its Language is read directly.
        /// </summary>
        public static string T(AppSettings settings, string key) {
            return T(settings.Language, key);
        }

        /// <summary>
        /// Resolves one key: language decides the branch and key selects the case. Example: ("DE",
        /// "Save") gives "Speichern", ("en", "Save") and ("fr", "Save") both give "Save", and
        /// ("de", "Unknown") gives "Unknown".
        /// </summary>
        public static string T(string language, string key) {
            // Case-insensitive, so "DE" or "De" still selects German; language must not be null,
            // because Equals is called on it as an instance method.
            bool de = language.Equals("de", StringComparison.OrdinalIgnoreCase);
            // Key matching is ordinal and case-sensitive, so "save" does not hit the "Save" case
            // and comes back as "save". A null key matches no case, reaches default and returns
            // null.
            switch (key) {
                case "File": return de ? "Datei" : "File";
                // The German texts write umlauts as two letters, as in oeffnen and pruefen.
                case "OpenDataFolder": return de ? "Datenordner oeffnen" : "Open data folder";
                case "ShowLog": return de ? "Protokoll anzeigen" : "Show log";
                case "ExportSettings": return de ? "Einstellungen exportieren" : "Export settings";
                case "ImportSettings": return de ? "Einstellungen importieren" : "Import settings";
                // Phrased as a yes/no question, like ConfirmAutoEmpty further down; the text
                // itself tells the user that the current settings are backed up before the import.
                case "ConfirmImportSettings": return de ? "Einstellungen aus dieser Datei importieren und die aktuellen Einstellungen vorher sichern?" : "Import settings from this file and back up the current settings first?";
                case "SettingsImported": return de ? "Einstellungen wurden importiert." : "Settings have been imported.";
                case "Exit": return de ? "Beenden" : "Exit";
                // Here the key and both texts are identical, so this case gives the same output as
                // default would; the same holds for Status.
                case "Export": return de ? "Export" : "Export";
                case "ExportTable": return de ? "Tabelle exportieren" : "Export table";
                case "ExportForecastTable": return de ? "Prognose exportieren" : "Export forecast";
                case "CopyTable": return de ? "Tabelle kopieren" : "Copy table";
                case "ExportChart": return de ? "Grafik exportieren" : "Export chart";
                case "CopyChart": return de ? "Grafik kopieren" : "Copy chart";
                case "Help": return de ? "Hilfe" : "Help";
                case "UpdateCheck": return de ? "Update pruefen" : "Check for updates";
                case "ReportIssue": return de ? "Fehler melden" : "Report issue";
                case "SmartReport": return de ? "SMART/Temperatur-Bericht" : "SMART/temperature report";
                case "MonthlyReport": return de ? "Monatsbericht aktualisieren" : "Update monthly report";
                // The 22-7 range is part of the literal in both languages, so a different window
                // needs new text here.
                case "QuietHours": return de ? "Ruhezeiten 22-7 Uhr" : "Quiet hours 22-7";
                case "About": return de ? "Info" : "About";
                case "NoCheckYet": return de ? "Noch keine Pruefung" : "No check yet";
                case "Ready": return de ? "Bereit" : "Ready";
                case "Settings": return de ? "Einstellungen" : "Settings";
                case "Interval": return de ? "Intervall" : "Interval";
                case "WarnGb": return de ? "Warnung unter freiem Speicher (GB)" : "Warn below free space (GB)";
                case "WarnPct": return de ? "Warnung unter freiem Anteil (%)" : "Warn below free space (%)";
                case "Active": return de ? "Aktiv" : "Active";
                case "StartWithWindows": return de ? "Mit Windows starten" : "Start with Windows";
                case "AutoEmpty": return de ? "Papierkorb bei Platzmangel leeren" : "Empty recycle bin on low space";
                case "ShowWarningsOnly": return de ? "Nur kritische Laufwerke anzeigen" : "Show critical drives only";
                case "DataFolder": return de ? "Datenordner" : "Data folder";
                case "MiniChart": return de ? "Mini-Grafik" : "Mini chart";
                case "CheckNow": return de ? "Jetzt pruefen" : "Check now";
                case "Save": return de ? "Speichern" : "Save";
                // Returns "Tray" whatever the language.
                case "TrayArea": return "Tray";
                case "ShowWindow": return de ? "Fenster anzeigen" : "Show window";
                case "ShowMiniChart": return de ? "Mini-Grafik anzeigen" : "Show mini chart";
                case "Language": return de ? "Sprache" : "Language";
                // German and English return their own names in either language, so a language
                // choice reads the same whichever language is active.
                case "German": return "Deutsch";
                case "English": return "English";
                case "RunningCheck": return de ? "Pruefung laeuft ..." : "Checking ...";
                case "UsedChartTitle": return de ? "Belegter Speicher pro Laufwerk" : "Used space per drive";
                case "DriveHistoryTitle": return de ? "Plattenentwicklung" : "Drive history";
                // Refers to one drive; NoHistoryDataAny further down is the wording for having no
                // history at all.
                case "NoHistoryData": return de ? "Noch keine Verlaufsdaten fuer dieses Laufwerk." : "No history data for this drive yet.";
                case "UsedSpaceLine": return de ? "Belegter Speicher" : "Used space";
                case "OpenDriveInExplorer": return de ? "Doppelklick oeffnet das Laufwerk im Explorer" : "Double-click opens the drive in Explorer";
                case "RunningInTray": return de ? "Festplattenwarner laeuft im Tray weiter." : "Festplattenwarner keeps running in the tray.";
                case "PercentMode": return de ? "Prozentual" : "Percent";
                case "StorageMode": return de ? "Speicher" : "Storage";
                case "TotalTbShort": return de ? "Gesamt TB" : "Total TB";
                case "FreeTbShort": return de ? "Frei TB" : "Free TB";
                case "Sum": return de ? "Summe" : "Total";
                case "LegendExcluded": return de ? "Grau ausgeschlossen" : "Gray excluded";
                // The mapped, special and ignored notes differ in wording: the ignored-drive note
                // leaves out maximums, while the other two list them.
                case "MappedDriveNote": return de ? "Grau: gemappte Laufwerke werden angezeigt, aber nicht in Summen, Warnungen, Maximalwerten oder Prognosen beruecksichtigt." : "Gray: mapped drives are shown but excluded from totals, warnings, maximums and forecasts.";
                case "SpecialDriveNote": return de ? "Grau: CD/DVD, Disc, RAM, Diskette und Tape-Laufwerke werden angezeigt, aber nicht in Summen, Warnungen, Maximalwerten oder Prognosen beruecksichtigt." : "Gray: CD/DVD, disc, RAM, floppy and tape drives are shown but excluded from totals, warnings, maximums and forecasts.";
                case "IgnoredDriveNote": return de ? "Ignorierte Laufwerke werden grau angezeigt und nicht in Summen, Warnungen oder Prognosen beruecksichtigt." : "Ignored drives are shown in gray and excluded from totals, warnings and forecasts.";
                case "Forecast": return de ? "Prognose voll" : "Full forecast";
                case "ForecastNotFull": return de ? "wird nicht voll" : "will not fill";
                case "ForecastFullIn": return de ? "voll in" : "full in";
                case "ForecastNoData": return de ? "zu wenig Verlauf" : "not enough history";
                case "ForecastExcluded": return de ? "nicht berechnet" : "not calculated";
                case "ForecastToday": return de ? "heute" : "today";
                case "ForecastDays": return de ? "Tage" : "days";
                case "ForecastYears": return de ? "Jahre" : "years";
                case "IgnoreDrive": return de ? "Laufwerk ignorieren" : "Ignore drive";
                case "IncludeDrive": return de ? "Laufwerk wieder beruecksichtigen" : "Include drive again";
                case "ClearIgnoredDrives": return de ? "Ignorierte Laufwerke zuruecksetzen" : "Reset ignored drives";
                case "SetDriveThreshold": return de ? "Aktuelle Schwellen fuer dieses Laufwerk setzen" : "Set current thresholds for this drive";
                case "ClearDriveThreshold": return de ? "Laufwerksschwelle loeschen" : "Clear drive threshold";
                case "ClearDriveThresholds": return de ? "Alle Laufwerksschwellen loeschen" : "Clear all drive thresholds";
                case "DriveThresholdSet": return de ? "Eigene Laufwerksschwelle aktiv" : "Custom drive threshold active";
                case "DriveTypeOverride": return de ? "Laufwerkstyp festlegen" : "Set drive type";
                case "DriveTypeAuto": return de ? "Automatisch erkennen" : "Auto detect";
                case "DriveTypeLocal": return de ? "Als lokal zaehlen" : "Treat as local";
                case "DriveTypeMapped": return de ? "Als gemappt markieren" : "Mark as mapped";
                case "DriveTypeCdDvd": return de ? "Als CD/DVD markieren" : "Mark as CD/DVD";
                case "DriveTypeRam": return de ? "Als RAM markieren" : "Mark as RAM";
                case "DriveTypeDiskette": return de ? "Als Diskette markieren" : "Mark as floppy";
                case "DriveTypeTape": return de ? "Als Tape markieren" : "Mark as tape";
                case "SmartWarnings": return de ? "SMART/Temperatur-Warnungen" : "SMART/temperature warnings";
                case "SmartWarningTitle": return de ? "SMART/Temperatur" : "SMART/temperature";
                case "ForecastSortDays": return de ? "Sortwert Tage" : "Sort days";
                case "ForecastStable": return de ? "stabil" : "stable";
                case "ForecastNoisy": return de ? "rauschig" : "noisy";
                case "ForecastWeak": return de ? "schwach" : "weak";
                case "ExportHistory": return de ? "Verlauf exportieren" : "Export history";
                case "NoHistoryDataAny": return de ? "Noch keine Verlaufsdaten vorhanden." : "No history data yet.";
                case "MappedStatus": return de ? "Gemappt" : "Mapped";
                case "IgnoredStatus": return de ? "Ignoriert" : "Ignored";
                case "SpecialStatus": return de ? "Ausgeschlossen" : "Excluded";
                case "HistoryScaleFull": return de ? "Gesamtskala" : "full scale";
                case "HistoryScaleWarning": return de ? "Warnskala" : "warning scale";
                case "WarningLine": return de ? "Warngrenze" : "warning limit";
                case "NoReadyDrives": return de ? "Keine bereitstehenden Laufwerke gefunden." : "No ready drives found.";
                case "AsOf": return de ? "Stand" : "As of";
                case "WarningUnder": return de ? "Warnung unter" : "Warning below";
                case "EverythingOk": return de ? "Alles OK" : "All OK";
                // Unlike WarningPlural and WarningStatus, this text is lowercase with a bracketed
                // plural and contains no number itself.
                case "Warnings": return de ? "Warnung(en)" : "warning(s)";
                case "RecycleBin": return de ? "Papierkorb" : "Recycle bin";
                case "TotalRecycleBin": return de ? "Papierkorb gesamt" : "Total recycle bin";
                case "LastCheck": return de ? "letzte Pruefung" : "last check";
                case "NextCheck": return de ? "Naechste Pruefung" : "Next check";
                case "Paused": return de ? "Automatische Pruefung pausiert" : "Automatic check paused";
                case "ConfirmAutoEmpty": return de ? "Diese Option leert den Papierkorb automatisch, wenn Platzmangel erkannt wird. Aktivieren?" : "This option automatically empties the recycle bin when low space is detected. Enable it?";
                case "NoTableData": return de ? "Noch keine Pruefdaten vorhanden." : "No check data yet.";
                case "NoChartData": return de ? "Noch keine Grafikdaten vorhanden." : "No chart data yet.";
                // Directs the user to the log file that Logger writes.
                case "CheckFailed": return de ? "Pruefung fehlgeschlagen. Details stehen im Protokoll." : "Check failed. Details are in the log.";
                case "AlreadyRunning": return de ? "Festplattenwarner laeuft bereits im Tray." : "Festplattenwarner is already running in the tray.";
                case "NoWarning": return de ? "Keine Warnung." : "No warning.";
                case "WarningPlural": return de ? "Warnungen:" : "Warnings:";
                case "WarningStatus": return de ? "Warnung" : "Warning";
                // The key and the German text say Partition, but the English text says Drive.
                case "Partition": return de ? "Partition" : "Drive";
                case "Type": return de ? "Typ" : "Type";
                case "TotalGb": return de ? "Gesamt GB" : "Total GB";
                case "FreeGb": return de ? "Frei GB" : "Free GB";
                case "FreePct": return de ? "Frei %" : "Free %";
                case "UsedGb": return de ? "Belegt GB" : "Used GB";
                case "UsedPct": return de ? "Belegt %" : "Used %";
                case "RecycleGb": return de ? "Papierkorb GB" : "Recycle bin GB";
                case "Objects": return de ? "Papierkorb-Objekte" : "Recycle items";
                case "Status": return de ? "Status" : "Status";
                // TipDrive and TipName share the same click, hover and double-click sentence and
                // differ only in their first sentence.
                case "TipDrive": return de ? "Laufwerksbuchstabe. Klick zeigt die Plattenentwicklung, Hover zeigt eine Vorschau, Doppelklick oeffnet das Laufwerk im Explorer." : "Drive letter. Click shows drive history, hover previews it, double-click opens the drive in Explorer.";
                case "TipName": return de ? "Name des Laufwerks. Klick zeigt die Plattenentwicklung, Hover zeigt eine Vorschau, Doppelklick oeffnet das Laufwerk im Explorer." : "Drive name. Click shows drive history, hover previews it, double-click opens the drive in Explorer.";
                case "TipType": return de ? "Dateisystem oder Laufwerkstyp." : "File system or drive type.";
                case "TipTotal": return de ? "Gesamtkapazitaet des Laufwerks in GB." : "Total drive capacity in GB.";
                case "TipFree": return de ? "Aktuell freier Speicher in GB." : "Currently free space in GB.";
                case "TipFreePct": return de ? "Aktuell freier Anteil am Laufwerk." : "Current free percentage of the drive.";
                case "TipRecycle": return de ? "Speicherplatz im Papierkorb dieses Laufwerks in GB." : "Recycle bin space on this drive in GB.";
                case "TipRecycleItems": return de ? "Anzahl der Dateien und Ordner im Papierkorb dieses Laufwerks." : "Number of files and folders in this drive's recycle bin.";
                case "TipStatus": return de ? "OK, Warnung, ignoriert oder grauer ausgeschlossener Laufwerkstyp. Graue Laufwerke zaehlen nicht fuer Summen, Warnungen und Prognosen." : "OK, warning, ignored or gray excluded drive type. Gray drives are excluded from totals, warnings and forecasts.";
                // Holds only the tooltip wording for the forecast; no calculation happens in this
                // class.
                case "TipForecast": return de ? "Lineare Regression ueber den Verlauf des freien Speichers. Zeigt, wann das Laufwerk bei aktuellem Trend voll wird, oder dass es nicht voll wird." : "Linear regression over free-space history. Shows when the drive will fill at the current trend, or that it will not fill.";
                case "TipShowWarningsOnly": return de ? "Reduziert nur die Tabelle auf Laufwerke mit aktiver Warnung; die Grafik bleibt der Gesamtueberblick." : "Filters only the table to drives with active warnings; the chart remains the full overview.";
                case "PinPreview": return de ? "Anheften" : "Pin";
                case "UnpinPreview": return de ? "Loesen" : "Unpin";
                // Unknown keys come back as given, for example "PinPreviewX" returns "PinPreviewX"
                // in both languages, so a missing text shows its key on screen instead of
                // throwing.
                default: return key;
            }
        }
    }
}
