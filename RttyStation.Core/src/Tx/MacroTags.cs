/*
 * Holds a fixed, read-only catalogue of macro tag definitions, each pairing a tag name with a
 * group and a short description in five languages, plus a separate case-insensitive set of CW
 * prosign names. The three private helpers differ only in the group they stamp on each MacroTag,
 * so the table reads as one row per tag, with the group implied by the helper used. Both
 * collections are built once by static field initialisers. The helpers are static methods, so All
 * can call them while it is being initialised. Nothing here expands a tag: the class only holds
 * names and descriptions.
 */
namespace RttyStation.Core.Tx;

/// <summary>Tag delle macro: nominativo, QTH ecc. espansi prima dell'invio.</summary>
public static class MacroTags
{
    /// <summary>
    /// Builds a tag in the Mine group. The five description strings are passed straight through in
    /// the order Italian, English, German, French, Spanish, which matches the MacroTag
    /// constructor's parameters after name and group. Rows made with this helper describe the
    /// operator's own station: callsign, name, QTH, locator, contest exchange, rig, antenna, power
    /// and the three free-text slots.
    /// </summary>
    static MacroTag M(string n, string it, string en, string de, string fr, string es) => new(n, MacroTagGroup.Mine, it, en, de, fr, es);
    /// <summary>
    /// Same shape as the Mine helper, but it stamps MacroTagGroup.His. The table uses it for the
    /// other station's fields and also for values such as the sent report, the serial number sent,
    /// band, frequency and mode. A row's group comes only from the helper that builds it, not from
    /// its tag name, so moving a tag between groups means changing its helper.
    /// </summary>
    static MacroTag H(string n, string it, string en, string de, string fr, string es) => new(n, MacroTagGroup.His, it, en, de, fr, es);
    /// <summary>
    /// Same shape again, but with MacroTagGroup.Special. The table uses it for UTC and local date
    /// and time, the year, log counts, repeating the last macro, clearing the receive or transmit
    /// areas, stepping the serial number, returning to receive, opening the QSO summary and the CW
    /// prosigns.
    /// </summary>
    static MacroTag S(string n, string it, string en, string de, string fr, string es) => new(n, MacroTagGroup.Special, it, en, de, fr, es);

    /// <summary>
    /// Enumeration order is the row order, so entries come grouped as Mine, then His, then Special.
    /// Names are uppercase, and two of them, NR+ and NR-, contain + and -, so any name matching
    /// must accept those characters. Every name in CwProsigns also appears here as a Special row; a
    /// tag added to one collection is not added to the other automatically. Nothing checks that
    /// names are unique, so a duplicate row would be accepted silently.
    /// </summary>
    public static readonly IReadOnlyList<MacroTag> All = new[]
    {
        M("MYCALL", "il mio nominativo", "my callsign", "mein Rufzeichen", "mon indicatif", "mi indicativo"),
        M("MYNAME", "il mio nome", "my name", "mein Name", "mon prénom", "mi nombre"),
        M("MYQTH", "il mio QTH", "my QTH", "mein QTH", "mon QTH", "mi QTH"),
        M("MYLOC", "il mio locatore", "my locator", "mein Locator", "mon locator", "mi locator"),
        M("EXCH", "il mio scambio da contest", "my contest exchange", "mein Contest-Austausch", "mon échange de contest", "mi intercambio de concurso"),
        M("MYRIG", "la mia radio", "my radio", "mein Funkgerät", "ma radio", "mi equipo"),
        M("MYANT", "la mia antenna", "my antenna", "meine Antenne", "mon antenne", "mi antena"),
        M("MYPWR", "la mia potenza", "my power", "meine Leistung", "ma puissance", "mi potencia"),
        M("MYINFO1", "testo libero 1", "free text 1", "freier Text 1", "texte libre 1", "texto libre 1"),
        M("MYINFO2", "testo libero 2", "free text 2", "freier Text 2", "texte libre 2", "texto libre 2"),
        M("MYINFO3", "testo libero 3", "free text 3", "freier Text 3", "texte libre 3", "texto libre 3"),
        H("CALL", "il suo nominativo (campo Call)", "their callsign (Call field)", "sein Rufzeichen (Feld Call)", "son indicatif (champ Call)", "su indicativo (campo Call)"),
        H("NAME", "il suo nome (campo Nome)", "their name (Name field)", "sein Name (Feld Name)", "son prénom (champ Nom)", "su nombre (campo Nombre)"),
        H("QTH", "il suo QTH (campo QTH)", "their QTH (QTH field)", "sein QTH (Feld QTH)", "son QTH (champ QTH)", "su QTH (campo QTH)"),
        H("RST", "rapporto inviato (RST inv.)", "report sent (RST sent)", "gesendeter Rapport (RST ges.)", "report envoyé (RST env.)", "informe enviado (RST env.)"),
        H("RSTR", "rapporto ricevuto (RST ric.)", "report received (RST rcvd)", "empfangener Rapport (RST empf.)", "report reçu (RST reçu)", "informe recibido (RST rec.)"),
        H("EXCHR", "scambio ricevuto", "exchange received", "empfangener Austausch", "échange reçu", "intercambio recibido"),
        H("NR", "numero progressivo inviato (001)", "serial number sent (001)", "gesendete laufende Nummer (001)", "numéro de série envoyé (001)", "número de serie enviado (001)"),
        H("COUNTRY", "il suo paese (elenco cty.dat)", "their country (cty.dat list)", "sein Land (Liste cty.dat)", "son pays (liste cty.dat)", "su país (lista cty.dat)"),
        H("BAND", "banda in uso (20M)", "current band (20M)", "aktuelles Band (20M)", "bande utilisée (20M)", "banda en uso (20M)"),
        H("FREQ", "frequenza della radio in MHz", "radio frequency in MHz", "Frequenz des Funkgeräts in MHz", "fréquence de la radio en MHz", "frecuencia de la radio en MHz"),
        H("MODE", "modo in uso (RTTY, PSK31...)", "current mode (RTTY, PSK31...)", "aktuelle Betriebsart (RTTY, PSK31...)", "mode utilisé (RTTY, PSK31...)", "modo en uso (RTTY, PSK31...)"),
        S("DATE", "data UTC (2026-11-21)", "UTC date (2026-11-21)", "UTC-Datum (2026-11-21)", "date UTC (2026-11-21)", "fecha UTC (2026-11-21)"),
        S("TIME", "ora UTC (1432)", "UTC time (1432)", "UTC-Zeit (1432)", "heure UTC (1432)", "hora UTC (1432)"),
        S("LDATE", "data locale (21/11/2026)", "local date (21/11/2026)", "Ortsdatum (21/11/2026)", "date locale (21/11/2026)", "fecha local (21/11/2026)"),
        S("LTIME", "ora locale (15:32)", "local time (15:32)", "Ortszeit (15:32)", "heure locale (15:32)", "hora local (15:32)"),
        S("YEAR", "anno in corso", "current year", "aktuelles Jahr", "année en cours", "año en curso"),
        S("QSOS", "numero di QSO nel log", "number of QSOs in the log", "Anzahl QSOs im Log", "nombre de QSO dans le log", "número de QSO en el log"),
        S("QSOSMODE", "QSO nel log nel modo in uso", "QSOs in the log in the current mode", "QSOs im Log in der aktuellen Betriebsart", "QSO du log dans le mode utilisé", "QSO del log en el modo en uso"),
        S("LAST", "ripete il testo dell'ultima macro inviata", "repeats the text of the last macro sent", "wiederholt den Text des zuletzt gesendeten Makros", "répète le texte de la dernière macro envoyée", "repite el texto de la última macro enviada"),
        S("CLRRX", "cancella la finestra di ricezione", "clears the receive window", "löscht das Empfangsfenster", "efface la fenêtre de réception", "borra la ventana de recepción"),
        S("CLRTX", "cancella la casella di trasmissione", "clears the transmit box", "löscht das Sendefeld", "efface la case d'émission", "borra la casilla de transmisión"),
        S("NR+", "aumenta di 1 il numero progressivo", "increases the serial number by 1", "erhöht die laufende Nummer um 1", "augmente le numéro de série de 1", "aumenta en 1 el número de serie"),
        S("NR-", "diminuisce di 1 il numero progressivo", "decreases the serial number by 1", "verringert die laufende Nummer um 1", "diminue le numéro de série de 1", "disminuye en 1 el número de serie"),
        S("RX", "torna in ricezione a fine testo", "back to receive at the end of the text", "am Textende zurück auf Empfang", "retour en réception à la fin du texte", "vuelve a recepción al final del texto"),
        S("LOG", "a fine trasmissione apre il resoconto per registrare il QSO", "opens the QSO summary at the end of the transmission", "öffnet am Sendeende die QSO-Übersicht zum Loggen", "ouvre le récapitulatif du QSO en fin d'émission", "abre el resumen del QSO al final de la transmisión"),
        S("AR", "CW: segnale di fine messaggio", "CW: end-of-message prosign", "CW: Betriebszeichen Nachrichtenende", "CW : signal de fin de message", "CW: señal de fin de mensaje"),
        S("SK", "CW: segnale di fine collegamento", "CW: end-of-contact prosign", "CW: Betriebszeichen Verbindungsende", "CW : signal de fin de contact", "CW: señal de fin de comunicado"),
        S("KN", "CW: invito a trasmettere solo alla stazione chiamata", "CW: go ahead, named station only", "CW: nur die gerufene Station soll senden", "CW : à vous, station appelée seulement", "CW: adelante, solo la estación llamada"),
        S("BT", "CW: separazione (=)", "CW: separator (=)", "CW: Trennung (=)", "CW : séparation (=)", "CW: separación (=)"),
        S("AS", "CW: attendere", "CW: wait", "CW: warten", "CW : attendez", "CW: espere"),
        S("BK", "CW: break", "CW: break", "CW: Break", "CW : break", "CW: break"),
        S("SOS", "CW: SOS", "CW: SOS", "CW: SOS", "CW : SOS", "CW: SOS"),
    };

    /// <summary>Prosigns CW.</summary>
    public static readonly HashSet<string> CwProsigns = new(StringComparer.OrdinalIgnoreCase)
        { "AR", "SK", "KN", "BT", "AS", "BK", "SOS" };
}
