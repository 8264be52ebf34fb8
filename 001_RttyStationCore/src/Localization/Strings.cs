using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RttyStation.Core.Localization;

/// <summary>
/// Localized UI strings. COLUMNS ORDER: it, en, de, fr, es. Placeholders are {0},{1},...
/// </summary>
public static partial class Strings
{
    /// <summary>
    /// Position in Languages, and therefore the column read from every Table row. It starts at 0,
    /// so Italian is shown until Current is set.
    /// </summary>
    private static int _index;
    /// <summary>
    /// The order here must match the column order in every Table row. A new language needs a new
    /// column in each row, or T throws IndexOutOfRangeException for any row that is too short.
    /// </summary>
    public static readonly string[] Languages = ["it", "en", "de", "fr", "es"];

    /// <summary>Names shown by the language menu, in the order of Languages.</summary>
    public static readonly string[] LanguageNames = ["Italiano", "English", "Deutsch", "Français", "Español"];

    public static string Current
    {
        get => Languages[_index];
        // Any value not in Languages, including null or a different case such as "EN", falls back
        // to index 0 ("it") instead of throwing.
        set { var i = Array.IndexOf(Languages, value); _index = i < 0 ? 0 : i; }
    }

    /// <summary>
    /// Dictionary enumeration order is unspecified, so callers should not rely on the keys matching
    /// the declaration order below.
    /// </summary>
    public static IEnumerable<string> Keys => Table.Keys;

    /// <summary>
    /// The lookup is case-sensitive and uses the current language's column only. It never falls
    /// back to English when a cell is merely untranslated.
    /// </summary>
    public static string T(string key) =>
        Table.TryGetValue(key, out var cols) ? cols[_index] : key;   // missing key -> show the key itself

    /// <summary>
    /// The invariant culture keeps numbers formatted the same in every language, so 1.5 renders as
    /// "1.5", never "1,5". A string with more placeholders than args throws FormatException. A
    /// missing key is formatted too, so a key containing braces would be parsed as a format string.
    /// </summary>
    public static string T(string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, T(key), args);

    /// <summary>
    /// Ignores Current. An unsupported language returns the key itself, not the first language,
    /// which differs from the Current setter.
    /// </summary>
    public static string Get(string key, string language) =>
        Table.TryGetValue(key, out var cols) && Array.IndexOf(Languages, language) is var i && i >= 0
            ? cols[i]
            : key;

    // settings "auto" -> device language if supported else English
    public static string Resolve(string? configured)
    {
        // An explicit supported code wins. "auto", null or any other value falls through to the
        // device language. The match is case-sensitive.
        if (configured is not null && Languages.Contains(configured)) return configured;
        // This is the neutral code, so "de-AT" gives "de". Under the invariant culture the value
        // is "iv", which is unsupported and ends up as English.
        var cc = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Only returns a code and never changes _index. The caller has to assign the result to
        // Current for it to take effect.
        return Languages.Contains(cc) ? cc : "en";
    }

    /// <summary>
    /// Each value needs exactly one entry per Languages item, in that order. A repeated key in this
    /// initializer overwrites the earlier one silently, because indexer assignment is used, not
    /// Add. All columns of a row should use the same placeholder numbers, for example {0} and {1}
    /// in RecordingSaved, or formatting one language can throw while the others work.
    /// </summary>
    private static readonly Dictionary<string, string[]> Table = new()
    {
        // --- General ---
        ["AboutTitle"] = ["Informazioni su RttyStation", "About RttyStation", "Über RttyStation", "À propos de RttyStation", "Acerca de RttyStation"],
        ["AboutDescription"] = [
            "Stazione per i modi digitali radioamatoriali: RTTY, CW, PSK, FT8 e molti altri, con log, mappa e controllo della radio.",
            "Amateur radio digital modes station: RTTY, CW, PSK, FT8 and many more, with log, map and rig control.",
            "Station für digitale Amateurfunk-Betriebsarten: RTTY, CW, PSK, FT8 und viele mehr, mit Log, Karte und Funkgerätesteuerung.",
            "Station pour les modes numériques radioamateur : RTTY, CW, PSK, FT8 et bien d'autres, avec journal, carte et pilotage du poste.",
            "Estación para los modos digitales de radioaficionado: RTTY, CW, PSK, FT8 y muchos más, con registro, mapa y control del equipo."],
        ["AuthorLabel"] = ["Autore", "Author", "Autor", "Auteur", "Autor"],
        ["CreditsLabel"] = ["Ringraziamenti", "Credits", "Danksagung", "Remerciements", "Créditos"],
        ["WebsiteLabel"] = ["Sito web", "Website", "Webseite", "Site web", "Sitio web"],
        ["VersionLabel"] = ["Versione", "Version", "Version", "Version", "Versión"],
        ["ManualTitle"] = ["Manuale d'uso", "User manual", "Handbuch", "Manuel d'utilisation", "Manual de usuario"],
        ["Close"] = ["Chiudi", "Close", "Schließen", "Fermer", "Cerrar"],
        ["Cancel"] = ["Annulla", "Cancel", "Abbrechen", "Annuler", "Cancelar"],
        ["TxTimeout"] = ["Trasmissione interrotta dopo {0} s (limite di tempo)", "Transmission stopped after {0} s (time limit)", "Sendung nach {0} s beendet (Zeitlimit)", "Émission arrêtée après {0} s (limite de temps)", "Transmisión detenida tras {0} s (límite de tiempo)"],
        ["NoOutputDevice"] = ["Nessuna uscita audio disponibile", "No audio output device available", "Kein Audioausgabegerät verfügbar", "Aucune sortie audio disponible", "No hay salida de audio disponible"],
        ["PortNotSet"] = ["Porta seriale non impostata", "Serial port not set", "Serielle Schnittstelle nicht eingestellt", "Port série non défini", "Puerto serie no configurado"],
        ["PortInUse"] = ["La porta {0} è già usata dal controllo della radio", "Port {0} is already used by the radio control", "Port {0} wird bereits von der Funkgerätesteuerung benutzt", "Le port {0} est déjà utilisé par le contrôle de la radio", "El puerto {0} ya lo usa el control de la radio"],
        ["ErrorCaption"] = ["Errore", "Error", "Fehler", "Erreur", "Error"],
        ["OpenFailed"] = ["Impossibile aprire: ", "Cannot open: ", "Öffnen nicht möglich: ", "Ouverture impossible : ", "No se puede abrir: "],
        ["NotAvailable"] = ["n.d.", "n/a", "n. v.", "n/d", "n/d"],
        ["SettingsTitle"] = ["Impostazioni", "Settings", "Einstellungen", "Paramètres", "Ajustes"],
        ["Start"] = ["Avvia", "Start", "Start", "Démarrer", "Iniciar"],
        ["Stop"] = ["Ferma", "Stop", "Stopp", "Arrêter", "Detener"],
        ["Finished"] = ["  ·  finito", "  ·  finished", "  ·  beendet", "  ·  terminé", "  ·  terminado"],
        ["Transmit"] = ["Trasmissione", "Transmit", "Senden", "Émission", "Transmisión"],
        ["CannotStartTx"] = ["Impossibile avviare la trasmissione.", "Cannot start transmitting.", "Senden kann nicht gestartet werden.", "Impossible de lancer l'émission.", "No se puede iniciar la transmisión."],
        ["StopTxFirstSettings"] = ["Ferma la trasmissione prima di cambiare le impostazioni.", "Stop transmitting before changing settings.", "Vor dem Ändern der Einstellungen das Senden beenden.", "Arrêtez l'émission avant de modifier les paramètres.", "Detén la transmisión antes de cambiar los ajustes."],
        ["StopTxFirstLog"] = ["Ferma prima la trasmissione.", "Stop transmitting first.", "Zuerst das Senden beenden.", "Arrêtez d'abord l'émission.", "Detén primero la transmisión."],
        ["Name"] = ["Nome", "Name", "Name", "Nom", "Nombre"],
        ["Contest"] = ["Contest", "Contest", "Contest", "Concours", "Concurso"],

        // --- Status line and receive ---
        ["Cursor"] = ["Cursore", "Cursor", "Cursor", "Curseur", "Cursor"],
        ["Signal"] = ["Segnale", "Signal", "Signal", "Signal", "Señal"],
        ["Quality"] = ["Qualità", "Quality", "Qualität", "Qualité", "Calidad"],
        ["Chars"] = ["Caratteri", "Chars", "Zeichen", "Caractères", "Caracteres"],
        ["Sampling"] = ["Campionamento", "Sampling", "Abtastung", "Échantillonnage", "Muestreo"],
        ["SquelchOff"] = ["spento", "off", "aus", "arrêt", "apagado"],
        ["CwRxSpeed"] = ["Velocità", "Speed", "Tempo", "Vitesse", "Velocidad"],
        ["CwKeyerCiv"] = ["keyer CI-V", "CI-V keyer", "CI-V-Keyer", "manipulateur CI-V", "manipulador CI-V"],
        ["OliviaOffset"] = ["Scarto", "Offset", "Ablage", "Décalage", "Desvío"],
        ["OliviaBlocks"] = ["Blocchi", "Blocks", "Blöcke", "Blocs", "Bloques"],
        ["AudioError"] = ["Errore audio", "Audio error", "Audiofehler", "Erreur audio", "Error de audio"],
        ["CannotOpenInput"] = ["Impossibile aprire l'ingresso audio.", "Cannot open the audio input.", "Audioeingang kann nicht geöffnet werden.", "Impossible d'ouvrir l'entrée audio.", "No se puede abrir la entrada de audio."],
        ["CannotReadFile"] = ["Impossibile leggere il file.", "Cannot read the file.", "Datei kann nicht gelesen werden.", "Impossible de lire le fichier.", "No se puede leer el archivo."],
        ["NoInputDevice"] = ["Nessun ingresso audio disponibile.", "No audio input device.", "Kein Audioeingang vorhanden.", "Aucune entrée audio disponible.", "No hay entrada de audio."],
        ["ListeningOn"] = ["In ascolto su {0}", "Listening on {0}", "Empfang über {0}", "Écoute sur {0}", "Escuchando en {0}"],
        ["FileSource"] = ["File {0} ({1} Hz)", "File {0} ({1} Hz)", "Datei {0} ({1} Hz)", "Fichier {0} ({1} Hz)", "Archivo {0} ({1} Hz)"],
        ["WavFilter"] = ["File WAV (*.wav)|*.wav", "WAV files (*.wav)|*.wav", "WAV-Dateien (*.wav)|*.wav", "Fichiers WAV (*.wav)|*.wav", "Archivos WAV (*.wav)|*.wav"],
        ["StateRx"] = ["Ricezione", "Receiving", "Empfang", "Réception", "Recepción"],
        ["StateTxAfsk"] = ["TX AFSK", "TX AFSK", "TX AFSK", "TX AFSK", "TX AFSK"],
        ["StateTxFsk"] = ["TX FSK", "TX FSK", "TX FSK", "TX FSK", "TX FSK"],
        ["StateTxPsk"] = ["TX PSK", "TX PSK", "TX PSK", "TX PSK", "TX PSK"],
        ["StateTxCw"] = ["TX CW", "TX CW", "TX CW", "TX CW", "TX CW"],
        ["StateTxHell"] = ["TX Hell", "TX Hell", "TX Hell", "TX Hell", "TX Hell"],
        ["StateTxOlivia"] = ["TX Olivia", "TX Olivia", "TX Olivia", "TX Olivia", "TX Olivia"],
        ["StateTxMfsk"] = ["TX MFSK", "TX MFSK", "TX MFSK", "TX MFSK", "TX MFSK"],
        ["StateTxDomino"] = ["TX DominoEX", "TX DominoEX", "TX DominoEX", "TX DominoEX", "TX DominoEX"],
        ["StateTxThor"] = ["TX THOR", "TX THOR", "TX THOR", "TX THOR", "TX THOR"],
        ["CallTooltip"] = ["Nominativo del corrispondente", "Callsign of the other station", "Rufzeichen der Gegenstation", "Indicatif du correspondant", "Indicativo del corresponsal"],
        ["DupeTooltip"] = [
            "Doppio: {0} già collegato su {1} {2} (n. {3}, {4} UTC)",
            "Dupe: {0} already worked on {1} {2} (no. {3}, {4} UTC)",
            "Dupe: {0} schon gearbeitet auf {1} {2} (Nr. {3}, {4} UTC)",
            "Doublon : {0} déjà contacté sur {1} {2} (n° {3}, {4} UTC)",
            "Duplicado: {0} ya trabajado en {1} {2} (n.º {3}, {4} UTC)"],

        // --- Modes ---
        ["ModeGroupText"] = ["Modi testo", "Text modes", "Textbetriebsarten", "Modes texte", "Modos de texto"],
        ["ModeGroupWsjt"] = ["Modi WSJT", "WSJT modes", "WSJT-Betriebsarten", "Modes WSJT", "Modos WSJT"],
        ["ModeGroupImage"] = ["Immagini", "Images", "Bilder", "Images", "Imágenes"],
        ["ModeNameHell"] = ["Hellschreiber", "Hellschreiber", "Hellschreiber", "Hellschreiber", "Hellschreiber"],
        ["ModeNameOlivia"] = ["Olivia", "Olivia", "Olivia", "Olivia", "Olivia"],
        ["ModeNameFax"] = ["Fax meteo", "Weather fax", "Wetterfax", "Fax météo", "Fax meteorológico"],
        ["OliviaModeTooltip"] = ["MFSK robusto con forte correzione d'errore, per segnali deboli", "Robust MFSK with strong error correction, for weak signals", "Robustes MFSK mit starker Fehlerkorrektur, für schwache Signale", "MFSK robuste à forte correction d'erreurs, pour signaux faibles", "MFSK robusto con fuerte corrección de errores, para señales débiles"],
        ["MfskModeTooltip"] = ["MFSK16 e simili: testo veloce con FEC", "MFSK16 and similar: fast text with FEC", "MFSK16 und ähnliche: schneller Text mit FEC", "MFSK16 et similaires : texte rapide avec FEC", "MFSK16 y similares: texto rápido con FEC"],
        ["DominoModeTooltip"] = ["DominoEX: MFSK incrementale, tollera la deriva", "DominoEX: incremental MFSK, tolerant of drift", "DominoEX: inkrementelles MFSK, driftfest", "DominoEX : MFSK incrémental, tolère la dérive", "DominoEX: MFSK incremental, tolera la deriva"],
        ["ThorModeTooltip"] = ["THOR: DominoEX con correzione d'errore", "THOR: DominoEX with error correction", "THOR: DominoEX mit Fehlerkorrektur", "THOR : DominoEX avec correction d'erreurs", "THOR: DominoEX con corrección de errores"],
        ["Q65ModeTooltip"] = ["Q65: segnali molto deboli, EME e scatter", "Q65: very weak signals, EME and scatter", "Q65: sehr schwache Signale, EME und Scatter", "Q65 : signaux très faibles, EME et diffusion", "Q65: señales muy débiles, EME y dispersión"],
        ["Jt65ModeTooltip"] = ["JT65: periodi di un minuto, segnali deboli in HF e EME", "JT65: one-minute periods, weak signals on HF and EME", "JT65: Minutenperioden, schwache Signale auf KW und EME", "JT65 : périodes d'une minute, signaux faibles en HF et EME", "JT65: periodos de un minuto, señales débiles en HF y EME"],
        ["Msk144ModeTooltip"] = ["MSK144: meteor scatter in VHF", "MSK144: meteor scatter on VHF", "MSK144: Meteorscatter auf UKW", "MSK144 : meteor scatter en VHF", "MSK144: dispersión meteórica en VHF"],
        ["WsprModeTooltip"] = ["WSPR: radiofari a bassa potenza per studiare la propagazione", "WSPR: low-power beacons for propagation reports", "WSPR: Baken kleiner Leistung für Ausbreitungsberichte", "WSPR : balises faible puissance pour la propagation", "WSPR: balizas de baja potencia para estudiar la propagación"],

        // --- Recording ---
        ["Record"] = ["Registra", "Record", "Aufnehmen", "Enregistrer", "Grabar"],
        ["RecordTooltip"] = ["Registra l'audio ricevuto in un file WAV", "Record the received audio to a WAV file", "Empfangenes Audio als WAV-Datei aufnehmen", "Enregistrer l'audio reçu dans un fichier WAV", "Grabar el audio recibido en un archivo WAV"],
        ["RecordingTooltip"] = ["Registrazione in {0}\nClic per fermare", "Recording to {0}\nClick to stop", "Aufnahme in {0}\nKlicken zum Beenden", "Enregistrement dans {0}\nCliquer pour arrêter", "Grabando en {0}\nHaz clic para detener"],
        ["RecordingSaved"] = ["Registrazione salvata: {0} ({1})", "Recording saved: {0} ({1})", "Aufnahme gespeichert: {0} ({1})", "Enregistrement sauvegardé : {0} ({1})", "Grabación guardada: {0} ({1})"],
        ["RecordingLimit"] = ["Registrazione fermata alla durata massima: {0}", "Recording stopped at the length limit: {0}", "Aufnahme bei Höchstdauer beendet: {0}", "Enregistrement arrêté à la durée maximale : {0}", "Grabación detenida en la duración máxima: {0}"],
        ["RecordingWriteError"] = ["Registrazione interrotta, errore di scrittura: {0}", "Recording stopped, write error: {0}", "Aufnahme abgebrochen, Schreibfehler: {0}", "Enregistrement interrompu, erreur d'écriture : {0}", "Grabación interrumpida, error de escritura: {0}"],
        ["RecordingCannotStart"] = ["Impossibile avviare la registrazione.", "Cannot start recording.", "Aufnahme kann nicht gestartet werden.", "Impossible de démarrer l'enregistrement.", "No se puede iniciar la grabación."],
        ["RecordingNeedsSoundCard"] = ["La registrazione funziona solo in ascolto da una scheda audio.", "Recording works only while listening to a sound card.", "Aufnahme geht nur beim Empfang über eine Soundkarte.", "L'enregistrement ne fonctionne qu'en écoutant une carte son.", "La grabación solo funciona escuchando una tarjeta de sonido."],

        // --- Settings backup ---
        ["BackupTitle"] = ["Salva impostazioni", "Save settings", "Einstellungen sichern", "Sauvegarder les paramètres", "Guardar ajustes"],
        ["BackupIncludeLog"] = ["Includere anche il log dei QSO?", "Include the QSO log as well?", "Auch das QSO-Log sichern?", "Inclure aussi le journal des QSO ?", "¿Incluir también el registro de QSO?"],
        ["BackupFilter"] = ["Backup RttyStation (*.zip)|*.zip", "RttyStation backup (*.zip)|*.zip", "RttyStation-Sicherung (*.zip)|*.zip", "Sauvegarde RttyStation (*.zip)|*.zip", "Copia de RttyStation (*.zip)|*.zip"],
        ["BackupSaved"] = ["Backup salvato in:\n{0}", "Backup saved to:\n{0}", "Sicherung gespeichert in:\n{0}", "Sauvegarde enregistrée dans :\n{0}", "Copia guardada en:\n{0}"],
        ["BackupFailed"] = ["Operazione non riuscita: {0}", "The operation failed: {0}", "Vorgang fehlgeschlagen: {0}", "L'opération a échoué : {0}", "La operación ha fallado: {0}"],
        ["BackupDenied"] = ["Scegli una cartella in cui hai il permesso di scrivere.", "Choose a folder you are allowed to write to.", "Einen Ordner mit Schreibrecht wählen.", "Choisissez un dossier où vous pouvez écrire.", "Elige una carpeta en la que puedas escribir."],
        ["RestoreTitle"] = ["Ripristina impostazioni", "Restore settings", "Einstellungen wiederherstellen", "Restaurer les paramètres", "Restaurar ajustes"],
        ["RestoreInvalid"] = ["Il file non è un backup valido: {0}", "The file is not a valid backup: {0}", "Die Datei ist keine gültige Sicherung: {0}", "Le fichier n'est pas une sauvegarde valide : {0}", "El archivo no es una copia válida: {0}"],
        ["RestoreConfirm"] = [
            "Ripristinare il backup del {0} (versione {1}, nominativo {2})? Le impostazioni attuali saranno sostituite.",
            "Restore the backup of {0} (version {1}, callsign {2})? The current settings will be replaced.",
            "Sicherung vom {0} wiederherstellen (Version {1}, Rufzeichen {2})? Die aktuellen Einstellungen werden ersetzt.",
            "Restaurer la sauvegarde du {0} (version {1}, indicatif {2}) ? Les paramètres actuels seront remplacés.",
            "¿Restaurar la copia del {0} (versión {1}, indicativo {2})? Los ajustes actuales se sustituirán."],
        ["RestoreLogConfirm"] = [
            "Il backup contiene un log di {0} QSO. Sostituire il log attuale ({1} QSO)?",
            "The backup holds a log of {0} QSOs. Replace the current log ({1} QSOs)?",
            "Die Sicherung enthält ein Log mit {0} QSOs. Aktuelles Log ({1} QSOs) ersetzen?",
            "La sauvegarde contient un journal de {0} QSO. Remplacer le journal actuel ({1} QSO) ?",
            "La copia contiene un registro de {0} QSO. ¿Sustituir el registro actual ({1} QSO)?"],
        ["RestoreDone"] = ["Impostazioni ripristinate. Il programma ora si riavvia.", "Settings restored. The program will now restart.", "Einstellungen wiederhergestellt. Das Programm startet jetzt neu.", "Paramètres restaurés. Le programme va redémarrer.", "Ajustes restaurados. El programa se reiniciará ahora."],

        // --- Settings, station setup, QSO summary ---
        ["InvalidField"] = ["Valore non valido: {0}", "Invalid value: {0}", "Ungültiger Wert: {0}", "Valeur invalide : {0}", "Valor no válido: {0}"],
        ["SetupTitle"] = ["Dati della stazione", "Station setup", "Stationsdaten", "Données de la station", "Datos de la estación"],
        ["SetupHint"] = [
            "Inserisci nominativo e locator: servono alle macro, a FT8/FT4 e al log. Nome e QTH sono facoltativi.",
            "Enter your callsign and locator: macros, FT8/FT4 and the log need them. Name and QTH are optional.",
            "Rufzeichen und Locator eingeben: Makros, FT8/FT4 und das Log brauchen sie. Name und QTH sind freiwillig.",
            "Saisissez votre indicatif et votre locator : les macros, FT8/FT4 et le journal en ont besoin. Nom et QTH sont facultatifs.",
            "Introduce tu indicativo y tu locator: los necesitan las macros, FT8/FT4 y el registro. Nombre y QTH son opcionales."],
        ["SetCall"] = ["Nominativo", "Callsign", "Rufzeichen", "Indicatif", "Indicativo"],
        ["SetLocator"] = ["Locator", "Locator", "Locator", "Locator", "Locator"],
        ["QsoTimeOn"] = ["Inizio (UTC)", "Time on (UTC)", "Beginn (UTC)", "Début (UTC)", "Inicio (UTC)"],
        ["QsoTimeOff"] = ["Fine (UTC)", "Time off (UTC)", "Ende (UTC)", "Fin (UTC)", "Fin (UTC)"],
        ["QsoFreqRx"] = ["Frequenza RX (MHz)", "RX frequency (MHz)", "RX-Frequenz (MHz)", "Fréquence RX (MHz)", "Frecuencia RX (MHz)"],
        ["QsoExchRcvd"] = ["Scambio ricevuto", "Received exchange", "Empfangener Austausch", "Échange reçu", "Intercambio recibido"],
        ["SetTabReceive"] = ["Ricezione", "Receive", "Empfang", "Réception", "Recepción"],
        ["SetTabStation"] = ["Stazione", "Station", "Station", "Station", "Estación"],
        ["SetTabLog"] = ["Log", "Log", "Log", "Journal", "Registro"],
        ["SetTabRadio"] = ["Radio e rotore", "Radio and rotator", "Funkgerät und Rotor", "Poste et rotor", "Equipo y rotor"],
        ["SetAudioIn"] = ["Ingresso audio", "Audio input", "Audioeingang", "Entrée audio", "Entrada de audio"],
        ["SetAudioOut"] = ["Uscita audio", "Audio output", "Audioausgang", "Sortie audio", "Salida de audio"],
        ["SetSampleRate"] = ["Campionamento (Hz)", "Sample rate (Hz)", "Abtastrate (Hz)", "Échantillonnage (Hz)", "Muestreo (Hz)"],
        ["SetRecordingFolder"] = ["Cartella registrazioni", "Recording folder", "Aufnahmeordner", "Dossier des enregistrements", "Carpeta de grabaciones"],
        ["SetWaterfallFrom"] = ["Waterfall da (Hz)", "Waterfall from (Hz)", "Wasserfall ab (Hz)", "Waterfall de (Hz)", "Cascada desde (Hz)"],
        ["SetWaterfallTo"] = ["Waterfall fino a (Hz)", "Waterfall to (Hz)", "Wasserfall bis (Hz)", "Waterfall jusqu'à (Hz)", "Cascada hasta (Hz)"],
        ["SetSquelch"] = ["Squelch {0}", "Squelch {0}", "Squelch {0}", "Squelch {0}", "Squelch {0}"],
        ["SetUnshift"] = ["Unshift on space", "Unshift on space", "Unshift on space", "Unshift on space", "Unshift on space"],
        ["SetTxTimeout"] = ["Limite di trasmissione (s, 0 = no)", "TX time limit (s, 0 = off)", "Sendezeitlimit (s, 0 = aus)", "Limite d'émission (s, 0 = non)", "Límite de transmisión (s, 0 = no)"],
        ["SetFtxWatchdog"] = ["Watchdog FT8/FT4 (min, 0 = no)", "FT8/FT4 watchdog (min, 0 = off)", "FT8/FT4-Watchdog (min, 0 = aus)", "Watchdog FT8/FT4 (min, 0 = non)", "Watchdog FT8/FT4 (min, 0 = no)"],
        ["SetAfskLevel"] = ["Livello AFSK (0,01-1)", "AFSK level (0.01-1)", "AFSK-Pegel (0,01-1)", "Niveau AFSK (0,01-1)", "Nivel AFSK (0,01-1)"],
        ["SetTxMode"] = ["Trasmissione RTTY", "RTTY transmission", "RTTY-Aussendung", "Émission RTTY", "Transmisión RTTY"],
        ["SetFskPort"] = ["Porta FSK", "FSK port", "FSK-Port", "Port FSK", "Puerto FSK"],
        ["SetFskLine"] = ["Linea FSK", "FSK line", "FSK-Leitung", "Ligne FSK", "Línea FSK"],
        ["SetFskInvert"] = ["FSK invertito", "Invert FSK", "FSK invertieren", "Inverser FSK", "Invertir FSK"],
        ["SetPttPort"] = ["Porta PTT", "PTT port", "PTT-Port", "Port PTT", "Puerto PTT"],
        ["SetCwKeying"] = ["Manipolazione CW", "CW keying", "CW-Tastung", "Manipulation CW", "Manipulación CW"],
        ["SetCwPort"] = ["Porta CW", "CW port", "CW-Port", "Port CW", "Puerto CW"],
        ["SetExchange"] = ["Scambio", "Exchange", "Austausch", "Échange", "Intercambio"],
        ["SetRig"] = ["Apparato", "Rig", "Funkgerät", "Poste", "Equipo"],
        ["SetAntenna"] = ["Antenna", "Antenna", "Antenne", "Antenne", "Antena"],
        ["SetPower"] = ["Potenza", "Power", "Leistung", "Puissance", "Potencia"],
        ["SetInfo"] = ["Info {0}", "Info {0}", "Info {0}", "Info {0}", "Info {0}"],
        ["SetCutNumbers"] = ["Numeri abbreviati in CW (gara)", "Cut numbers in CW (contest)", "Gekürzte Zahlen in CW (Contest)", "Chiffres abrégés en CW (concours)", "Números abreviados en CW (concurso)"],
        ["SetNextSerial"] = ["Prossimo numero progressivo", "Next serial number", "Nächste laufende Nummer", "Prochain numéro de série", "Próximo número de serie"],
        ["SetLogDest"] = ["Destinazione {0}", "Destination {0}", "Ziel {0}", "Destination {0}", "Destino {0}"],
        ["SetLogAddress"] = ["Indirizzo:porta o file", "Host:port or file", "Adresse:Port oder Datei", "Adresse:port ou fichier", "Dirección:puerto o archivo"],
        ["SetLogCustom"] = ["Personalizzato", "Custom", "Benutzerdefiniert", "Personnalisé", "Personalizado"],
        ["SetWorkedAdif"] = ["File ADIF dei già collegati", "Worked-before ADIF file", "ADIF-Datei der gearbeiteten Stationen", "Fichier ADIF des stations contactées", "Archivo ADIF de estaciones trabajadas"],
        ["SetDbEnabled"] = ["Leggi il database di Log4OM", "Read the Log4OM database", "Log4OM-Datenbank lesen", "Lire la base de données Log4OM", "Leer la base de datos de Log4OM"],
        ["SetDbType"] = ["Tipo di database", "Database type", "Datenbanktyp", "Type de base", "Tipo de base de datos"],
        ["SetDbHost"] = ["Server", "Server", "Server", "Serveur", "Servidor"],
        ["SetDbPort"] = ["Porta", "Port", "Port", "Port", "Puerto"],
        ["SetDbName"] = ["Nome del database", "Database name", "Datenbankname", "Nom de la base", "Nombre de la base de datos"],
        ["SetDbUser"] = ["Utente", "User", "Benutzer", "Utilisateur", "Usuario"],
        ["SetDbPassword"] = ["Password", "Password", "Passwort", "Mot de passe", "Contraseña"],
        ["SetDbFile"] = ["File SQLite", "SQLite file", "SQLite-Datei", "Fichier SQLite", "Archivo SQLite"],
        ["SetDbRefresh"] = ["Rileggi ogni (min)", "Reread every (min)", "Neu lesen alle (min)", "Relire toutes les (min)", "Releer cada (min)"],
        ["SetDetect"] = ["Trova {0}", "Find {0}", "{0} suchen", "Trouver {0}", "Buscar {0}"],
        ["SetDbNotFound"] = ["Nessun log trovato su questo computer.", "No log found on this computer.", "Kein Log auf diesem Computer gefunden.", "Aucun journal trouvé sur cet ordinateur.", "No se encontró ningún registro en este ordenador."],
        ["SetContestFolder"] = ["Cartella delle gare", "Contest folder", "Contest-Ordner", "Dossier des concours", "Carpeta de concursos"],
        ["SetContestAdif"] = ["Scrivi il file ADIF della gara", "Write the contest ADIF file", "ADIF-Datei des Contests schreiben", "Écrire le fichier ADIF du concours", "Escribir el archivo ADIF del concurso"],
        ["SetContestCabrillo"] = ["Scrivi il file Cabrillo della gara", "Write the contest Cabrillo file", "Cabrillo-Datei des Contests schreiben", "Écrire le fichier Cabrillo du concours", "Escribir el archivo Cabrillo del concurso"],
        ["SetCtyUpdate"] = ["Aggiorna la lista dei paesi in automatico", "Update the country list automatically", "Länderliste automatisch aktualisieren", "Mettre à jour la liste des pays automatiquement", "Actualizar la lista de países automáticamente"],
        ["SetRigType"] = ["Controllo della radio", "Radio control", "Funkgerätesteuerung", "Pilotage du poste", "Control del equipo"],
        ["SetCatPort"] = ["Porta CAT", "CAT port", "CAT-Port", "Port CAT", "Puerto CAT"],
        ["SetCatBaud"] = ["Velocità CAT (baud)", "CAT speed (baud)", "CAT-Geschwindigkeit (Baud)", "Vitesse CAT (bauds)", "Velocidad CAT (baudios)"],
        ["SetCivAddress"] = ["Indirizzo CI-V (hex)", "CI-V address (hex)", "CI-V-Adresse (hex)", "Adresse CI-V (hex)", "Dirección CI-V (hex)"],
        ["SetHamlibModel"] = ["Modello Hamlib", "Hamlib model", "Hamlib-Modell", "Modèle Hamlib", "Modelo Hamlib"],
        ["SetHamlibPath"] = ["Percorso di rigctld", "rigctld path", "rigctld-Pfad", "Chemin de rigctld", "Ruta de rigctld"],
        ["SetHamlibServer"] = ["Server Hamlib (host:porta)", "Hamlib server (host:port)", "Hamlib-Server (Host:Port)", "Serveur Hamlib (hôte:port)", "Servidor Hamlib (host:puerto)"],
        ["SetCatDataBits"] = ["Bit di dati", "Data bits", "Datenbits", "Bits de données", "Bits de datos"],
        ["SetCatStopBits"] = ["Bit di stop", "Stop bits", "Stoppbits", "Bits d'arrêt", "Bits de parada"],
        ["SetCatHandshake"] = ["Controllo di flusso", "Handshake", "Handshake", "Contrôle de flux", "Control de flujo"],
        ["SetRigPoll"] = ["Lettura della radio ogni (s)", "Read the radio every (s)", "Funkgerät lesen alle (s)", "Lire le poste toutes les (s)", "Leer el equipo cada (s)"],
        ["SetAutoBandPlan"] = ["Segui il band plan", "Follow the band plan", "Bandplan folgen", "Suivre le plan de bande", "Seguir el plan de banda"],
        ["SetRotorPort"] = ["Porta UDP del rotore", "Rotator UDP port", "UDP-Port des Rotors", "Port UDP du rotor", "Puerto UDP del rotor"],
        ["SetRotorAuto"] = ["Gira l'antenna in automatico", "Turn the antenna automatically", "Antenne automatisch drehen", "Tourner l'antenne automatiquement", "Girar la antena automáticamente"],

        // --- Log ---
        ["LogWindowTitle"] = ["Log dei QSO", "QSO log", "QSO-Log", "Journal des QSO", "Registro de QSO"],
        ["MenuRecentQsos"] = ["QSO recenti", "Recent QSOs", "Letzte QSOs", "QSO récents", "QSO recientes"],
        ["LastQsoTitle"] = ["Ultimo QSO: {0} alle {1} UTC", "Last QSO: {0} at {1} UTC", "Letztes QSO: {0} um {1} UTC", "Dernier QSO : {0} à {1} UTC", "Último QSO: {0} a las {1} UTC"],
        ["ColDate"] = ["Data", "Date", "Datum", "Date", "Fecha"],
        ["ColTime"] = ["Ora", "Time", "Zeit", "Heure", "Hora"],
        ["ColCall"] = ["Nominativo", "Call", "Rufzeichen", "Indicatif", "Indicativo"],
        ["ColBand"] = ["Banda", "Band", "Band", "Bande", "Banda"],
        ["ColFreq"] = ["Frequenza", "Frequency", "Frequenz", "Fréquence", "Frecuencia"],
        ["ColMode"] = ["Modo", "Mode", "Modus", "Mode", "Modo"],
        ["RstSent"] = ["RST inv.", "RST sent", "RST ges.", "RST env.", "RST env."],
        ["RstRcvd"] = ["RST ric.", "RST rcvd", "RST empf.", "RST reçu", "RST rec."],
        ["ColGrid"] = ["Locatore", "Grid", "Locator", "Locator", "Locator"],
        ["ColExch"] = ["Scambio", "Exch", "Austausch", "Échange", "Intercambio"],
        ["ColComment"] = ["Commento", "Comment", "Kommentar", "Commentaire", "Comentario"],
        ["LogSearch"] = ["Cerca", "Search", "Suchen", "Rechercher", "Buscar"],
        ["LogBand"] = ["Banda", "Band", "Band", "Bande", "Banda"],
        ["LogMode"] = ["Modo", "Mode", "Modus", "Mode", "Modo"],
        ["LogAllBands"] = ["Tutte le bande", "All bands", "Alle Bänder", "Toutes les bandes", "Todas las bandas"],
        ["LogAllModes"] = ["Tutti i modi", "All modes", "Alle Modi", "Tous les modes", "Todos los modos"],
        ["LogAllContests"] = ["Tutti i contest", "All contests", "Alle Contests", "Tous les concours", "Todos los concursos"],
        ["LogCount"] = ["{0} di {1} QSO", "{0} of {1} QSOs", "{0} von {1} QSOs", "{0} sur {1} QSO", "{0} de {1} QSO"],
        ["LogEdit"] = ["Modifica", "Edit", "Bearbeiten", "Modifier", "Editar"],
        ["LogDelete"] = ["Elimina", "Delete", "Löschen", "Supprimer", "Eliminar"],
        ["LogDeleteConfirm"] = ["Eliminare {0} dal log?", "Delete {0} from the log?", "{0} aus dem Log löschen?", "Supprimer {0} du journal ?", "¿Eliminar {0} del registro?"],
        ["LogSave"] = ["Salva", "Save", "Speichern", "Enregistrer", "Guardar"],
        ["LogExportAdif"] = ["Esporta ADIF", "Export ADIF", "ADIF exportieren", "Exporter ADIF", "Exportar ADIF"],
        ["LogExportCabrillo"] = ["Esporta Cabrillo", "Export Cabrillo", "Cabrillo exportieren", "Exporter Cabrillo", "Exportar Cabrillo"],
        ["LogOpenFolder"] = ["Apri cartella", "Open folder", "Ordner öffnen", "Ouvrir le dossier", "Abrir carpeta"],
        ["LogNothingToExport"] = ["Nessun QSO da esportare.", "No QSOs to export.", "Keine QSOs zum Exportieren.", "Aucun QSO à exporter.", "No hay QSO que exportar."],
        ["LogExported"] = ["{0} QSO esportati in {1}", "{0} QSOs exported to {1}", "{0} QSOs exportiert nach {1}", "{0} QSO exportés dans {1}", "{0} QSO exportados a {1}"],
        ["LogHint"] = ["Ogni QSO viene aggiunto anche al file ADIF {0}.", "Every QSO is also appended to the ADIF file {0}.", "Jedes QSO wird auch an die ADIF-Datei {0} angehängt.", "Chaque QSO est aussi ajouté au fichier ADIF {0}.", "Cada QSO se añade también al archivo ADIF {0}."],
        ["LogSendFailed"] = ["Invio del QSO a {0} non riuscito: ", "Sending the QSO to {0} failed: ", "Senden des QSO an {0} fehlgeschlagen: ", "Échec de l'envoi du QSO à {0} : ", "Error al enviar el QSO a {0}: "],
        ["AdifFilter"] = ["File ADIF (*.adi)|*.adi", "ADIF files (*.adi)|*.adi", "ADIF-Dateien (*.adi)|*.adi", "Fichiers ADIF (*.adi)|*.adi", "Archivos ADIF (*.adi)|*.adi"],
        ["AdifCopyFailed"] = ["Scrittura del file ADIF non riuscita: ", "Writing the ADIF file failed: ", "Schreiben der ADIF-Datei fehlgeschlagen: ", "Échec de l'écriture du fichier ADIF : ", "Error al escribir el archivo ADIF: "],
        ["FreqFromRadio"] = ["Frequenza letta dalla radio", "Frequency read from the radio", "Frequenz vom Funkgerät gelesen", "Fréquence lue sur le poste", "Frecuencia leída del equipo"],
        ["FreqFromRadioSplit"] = ["Frequenze TX e RX lette dalla radio (split)", "TX and RX frequencies read from the radio (split)", "TX- und RX-Frequenz vom Funkgerät gelesen (Split)", "Fréquences TX et RX lues sur le poste (split)", "Frecuencias TX y RX leídas del equipo (split)"],
        ["FreqLastUsed"] = ["Ultima frequenza usata: controllala", "Last frequency used: please check it", "Zuletzt benutzte Frequenz: bitte prüfen", "Dernière fréquence utilisée : vérifiez-la", "Última frecuencia usada: compruébala"],
        ["FreqEnter"] = ["Inserisci la frequenza", "Enter the frequency", "Frequenz eingeben", "Saisissez la fréquence", "Introduce la frecuencia"],
        ["FreqFromLog"] = ["Frequenza dal log", "Frequency from the log", "Frequenz aus dem Log", "Fréquence du journal", "Frecuencia del registro"],
        ["Log4OmDbRead"] = ["Database di Log4OM: {0} QSO letti alle {1}", "Log4OM database: {0} QSOs read at {1}", "Log4OM-Datenbank: {0} QSOs gelesen um {1}", "Base Log4OM : {0} QSO lus à {1}", "Base de Log4OM: {0} QSO leídos a las {1}"],
        ["Log4OmDbFailed"] = ["Database di Log4OM non leggibile: {0}", "Cannot read the Log4OM database: {0}", "Log4OM-Datenbank nicht lesbar: {0}", "Base Log4OM illisible : {0}", "No se puede leer la base de Log4OM: {0}"],

        // --- Recent QSOs ---
        ["RecentTitle"] = ["QSO recenti", "Recent QSOs", "Letzte QSOs", "QSO récents", "QSO recientes"],
        ["RecentContestTitle"] = ["QSO del contest {0}", "QSOs of contest {0}", "QSOs im Contest {0}", "QSO du concours {0}", "QSO del concurso {0}"],
        ["RecentCount"] = ["{0} QSO", "{0} QSOs", "{0} QSOs", "{0} QSO", "{0} QSO"],
        ["RecentContestCount"] = ["{0} QSO nel contest", "{0} QSOs in the contest", "{0} QSOs im Contest", "{0} QSO dans le concours", "{0} QSO en el concurso"],
        ["RecentDock"] = ["Aggancia", "Dock", "Andocken", "Ancrer", "Acoplar"],
        ["RecentUndock"] = ["Sgancia", "Undock", "Abdocken", "Détacher", "Desacoplar"],
        ["RecentDockTooltip"] = ["Riporta l'elenco nella finestra principale", "Put the list back into the main window", "Liste zurück ins Hauptfenster", "Remettre la liste dans la fenêtre principale", "Devolver la lista a la ventana principal"],
        ["RecentUndockTooltip"] = ["Apri l'elenco in una finestra separata", "Open the list in a separate window", "Liste in eigenem Fenster öffnen", "Ouvrir la liste dans une fenêtre séparée", "Abrir la lista en una ventana aparte"],

        // --- Contest and Cabrillo ---
        ["ContestNewConfirm"] = ["Iniziare un nuovo contest? Il numero progressivo riparte da 001.", "Start a new contest? The serial number restarts at 001.", "Neuen Contest beginnen? Die laufende Nummer beginnt wieder bei 001.", "Commencer un nouveau concours ? Le numéro de série repart à 001.", "¿Empezar un concurso nuevo? El número de serie vuelve a 001."],
        ["ContestSerialText"] = ["N. {0} · {1} QSO", "No. {0} · {1} QSOs", "Nr. {0} · {1} QSOs", "N° {0} · {1} QSO", "N.º {0} · {1} QSO"],
        ["ContestFilesTooltip"] = ["File del contest:", "Contest files:", "Contest-Dateien:", "Fichiers du concours :", "Archivos del concurso:"],
        ["ContestFilesFailed"] = ["File del contest non scritti: ", "Contest files not written: ", "Contest-Dateien nicht geschrieben: ", "Fichiers du concours non écrits : ", "Archivos del concurso no escritos: "],
        ["ContestCabrilloData"] = ["Dati Cabrillo del contest...", "Contest Cabrillo data...", "Cabrillo-Daten des Contests...", "Données Cabrillo du concours...", "Datos Cabrillo del concurso..."],
        ["CabTitle"] = ["Esporta Cabrillo ({0} QSO)", "Export Cabrillo ({0} QSOs)", "Cabrillo exportieren ({0} QSOs)", "Exporter Cabrillo ({0} QSO)", "Exportar Cabrillo ({0} QSO)"],
        ["CabName"] = ["Nome", "Name", "Name", "Nom", "Nombre"],
        ["CabAddress"] = ["Indirizzo", "Address", "Adresse", "Adresse", "Dirección"],
        ["CabClub"] = ["Club", "Club", "Club", "Club", "Club"],
        ["CabSentExch"] = ["Scambio inviato", "Sent exchange", "Gesendeter Austausch", "Échange envoyé", "Intercambio enviado"],
        ["CabExchAuto"] = ["Automatico", "Automatic", "Automatisch", "Automatique", "Automático"],
        ["CabExchSerial"] = ["Numero progressivo", "Serial number", "Laufende Nummer", "Numéro de série", "Número de serie"],
        ["CabExchFixed"] = ["Scambio fisso", "Fixed exchange", "Fester Austausch", "Échange fixe", "Intercambio fijo"],
        ["CabExchBoth"] = ["Numero + scambio", "Serial + exchange", "Nummer + Austausch", "Numéro + échange", "Número + intercambio"],
        ["CabHint"] = ["Le righe CATEGORY seguono le regole del contest; i campi vuoti non vengono scritti.", "The CATEGORY lines follow the contest rules; empty fields are left out.", "Die CATEGORY-Zeilen folgen den Contest-Regeln; leere Felder entfallen.", "Les lignes CATEGORY suivent le règlement du concours ; les champs vides sont omis.", "Las líneas CATEGORY siguen las reglas del concurso; los campos vacíos se omiten."],
        ["CabCallsignMissing"] = ["Inserisci il nominativo.", "Enter the callsign.", "Rufzeichen eingeben.", "Saisissez l'indicatif.", "Introduce el indicativo."],
        ["CabExport"] = ["Esporta", "Export", "Exportieren", "Exporter", "Exportar"],
        ["CabFilter"] = ["File Cabrillo (*.log)|*.log", "Cabrillo files (*.log)|*.log", "Cabrillo-Dateien (*.log)|*.log", "Fichiers Cabrillo (*.log)|*.log", "Archivos Cabrillo (*.log)|*.log"],

        // --- Worked before and map ---
        ["WorkedNewDxcc"] = ["Nuovo paese", "New country", "Neues Land", "Nouveau pays", "País nuevo"],
        ["WorkedNewDxccBand"] = ["Nuovo paese in banda", "New country on band", "Neues Land auf dem Band", "Nouveau pays sur la bande", "País nuevo en la banda"],
        ["WorkedNewGrid"] = ["Nuovo locatore", "New grid", "Neues Locatorfeld", "Nouveau carré", "Cuadrícula nueva"],
        ["WorkedNewGridBand"] = ["Nuovo locatore in banda", "New grid on band", "Neues Feld auf dem Band", "Nouveau carré sur la bande", "Cuadrícula nueva en la banda"],
        ["WorkedNewCall"] = ["Nuovo nominativo", "New call", "Neues Rufzeichen", "Nouvel indicatif", "Indicativo nuevo"],
        ["WorkedNewCallBand"] = ["Nuovo nominativo in banda", "New call on band", "Neues Rufzeichen auf dem Band", "Nouvel indicatif sur la bande", "Indicativo nuevo en la banda"],
        ["WorkedBefore"] = ["Già collegato", "Worked before", "Schon gearbeitet", "Déjà contacté", "Ya trabajado"],
        ["WorkedLogInfo"] = ["Log: {0} QSO, {1} paesi", "Log: {0} QSOs, {1} countries", "Log: {0} QSOs, {1} Länder", "Journal : {0} QSO, {1} pays", "Registro: {0} QSO, {1} países"],
        ["WorkedNoLog"] = ["Nessun log letto: i colori dei nuovi non sono disponibili.", "No log read: the new-station colours are off.", "Kein Log gelesen: keine Farben für Neue.", "Aucun journal lu : pas de couleurs pour les nouveaux.", "Ningún registro leído: sin colores para los nuevos."],
        ["MapTitle"] = ["Mappa", "Map", "Karte", "Carte", "Mapa"],
        ["MapApproximate"] = ["posizione approssimata (paese)", "approximate position (country)", "ungefähre Position (Land)", "position approximative (pays)", "posición aproximada (país)"],
        ["MapCount"] = [
            "{0} stazioni ({1} con locatore, {2} per paese) negli ultimi {3} min",
            "{0} stations ({1} by locator, {2} by country) in the last {3} min",
            "{0} Stationen ({1} per Locator, {2} per Land) in den letzten {3} min",
            "{0} stations ({1} par locator, {2} par pays) ces {3} dernières min",
            "{0} estaciones ({1} por locator, {2} por país) en los últimos {3} min"],
        ["CtyUpdatedStatus"] = ["Elenco dei paesi aggiornato: {0}", "Country list updated: {0}", "Länderliste aktualisiert: {0}", "Liste des pays mise à jour : {0}", "Lista de países actualizada: {0}"],

        // --- Macros ---
        ["MacroTitle"] = ["Macro {0}", "Macro {0}", "Makro {0}", "Macro {0}", "Macro {0}"],
        ["MacroNewTitle"] = ["Nuova macro", "New macro", "Neues Makro", "Nouvelle macro", "Macro nueva"],
        ["MacroManagerTitle"] = ["Gestione macro", "Macro manager", "Makroverwaltung", "Gestion des macros", "Gestor de macros"],
        ["MacroManagerHint"] = [
            "Le prime {0} macro del modo vanno sui tasti F1-F12 e Maiusc+F1-F12. Doppio clic per modificare.",
            "The first {0} macros of a mode go on F1-F12 and Shift+F1-F12. Double-click to edit.",
            "Die ersten {0} Makros einer Betriebsart liegen auf F1-F12 und Umschalt+F1-F12. Doppelklick zum Bearbeiten.",
            "Les {0} premières macros d'un mode vont sur F1-F12 et Maj+F1-F12. Double-clic pour modifier.",
            "Las primeras {0} macros de un modo van en F1-F12 y Mayús+F1-F12. Doble clic para editar."],
        ["MacroManagerCountAll"] = ["{0} macro in tutto", "{0} macros in all", "{0} Makros insgesamt", "{0} macros en tout", "{0} macros en total"],
        ["MacroManagerCount"] = ["{0} di {1} tasti macro usati", "{0} of {1} macro keys used", "{0} von {1} Makrotasten belegt", "{0} touches macro sur {1} utilisées", "{0} de {1} teclas de macro usadas"],
        ["MacroShow"] = ["Mostra:", "Show:", "Zeigen:", "Afficher :", "Mostrar:"],
        ["MacroShowAll"] = ["Tutte", "All", "Alle", "Toutes", "Todas"],
        ["MacroAdd"] = ["Aggiungi", "Add", "Hinzufügen", "Ajouter", "Añadir"],
        ["MacroEdit"] = ["Modifica", "Edit", "Bearbeiten", "Modifier", "Editar"],
        ["MacroDuplicate"] = ["Duplica", "Duplicate", "Duplizieren", "Dupliquer", "Duplicar"],
        ["MacroDelete"] = ["Elimina", "Delete", "Löschen", "Supprimer", "Eliminar"],
        ["MacroMoveUp"] = ["Su", "Up", "Nach oben", "Monter", "Subir"],
        ["MacroMoveDown"] = ["Giù", "Down", "Nach unten", "Descendre", "Bajar"],
        ["MacroResetAll"] = ["Ripristina tutte", "Reset all", "Alle zurücksetzen", "Tout réinitialiser", "Restablecer todas"],
        ["MacroResetAllConfirm2"] = ["Tutte le macro torneranno a quelle predefinite e le modifiche andranno perse. Continuare?", "All macros will return to the defaults and your changes will be lost. Continue?", "Alle Makros werden auf die Vorgaben zurückgesetzt, Änderungen gehen verloren. Fortfahren?", "Toutes les macros reviendront aux valeurs par défaut et vos modifications seront perdues. Continuer ?", "Todas las macros volverán a las predeterminadas y se perderán tus cambios. ¿Continuar?"],
        ["MacroDisabledMark"] = ["disattivata", "disabled", "deaktiviert", "désactivée", "desactivada"],
        ["MacroAllModes"] = ["tutti i modi", "all modes", "alle Betriebsarten", "tous les modes", "todos los modos"],
        ["MacroAllModesExcept"] = ["tutti i modi tranne {0}", "all modes except {0}", "alle Betriebsarten außer {0}", "tous les modes sauf {0}", "todos los modos salvo {0}"],
        ["MacroLabel"] = ["Etichetta", "Label", "Beschriftung", "Libellé", "Etiqueta"],
        ["MacroText"] = ["Testo", "Text", "Text", "Texte", "Texto"],
        ["MacroEnabled"] = ["Attiva", "Enabled", "Aktiv", "Active", "Activa"],
        ["MacroSendImmediately"] = ["Trasmetti subito", "Send immediately", "Sofort senden", "Émettre tout de suite", "Transmitir en seguida"],
        ["MacroSendImmediatelyTooltip"] = ["Avvia la trasmissione appena si preme il tasto", "Starts transmitting as soon as the key is pressed", "Beginnt zu senden, sobald die Taste gedrückt wird", "Lance l'émission dès l'appui sur la touche", "Empieza a transmitir en cuanto se pulsa la tecla"],
        ["MacroStartOnNewLine"] = ["Inizia su una nuova riga", "Start on a new line", "In neuer Zeile beginnen", "Commencer sur une nouvelle ligne", "Empezar en una línea nueva"],
        ["MacroEraseTx"] = ["Cancella il testo da trasmettere", "Clear the text to send", "Sendetext löschen", "Effacer le texte à émettre", "Borrar el texto a transmitir"],
        ["MacroEraseTxTooltip"] = ["Svuota la finestra di trasmissione prima di inserire la macro", "Empties the transmit window before inserting the macro", "Leert das Sendefenster, bevor das Makro eingefügt wird", "Vide la fenêtre d'émission avant d'insérer la macro", "Vacía la ventana de transmisión antes de insertar la macro"],
        ["MacroOptions"] = ["Opzioni", "Options", "Optionen", "Options", "Opciones"],
        ["MacroEnableByMode"] = ["Attiva nei modi", "Enabled in modes", "Aktiv in den Betriebsarten", "Active dans les modes", "Activa en los modos"],
        ["MacroNoMode"] = ["Scegli almeno un modo.", "Choose at least one mode.", "Mindestens eine Betriebsart wählen.", "Choisissez au moins un mode.", "Elige al menos un modo."],
        ["MacroTagsMine"] = ["I miei dati", "My station", "Meine Station", "Ma station", "Mi estación"],
        ["MacroTagsHis"] = ["Il corrispondente", "Other station", "Gegenstation", "Correspondant", "Corresponsal"],
        ["MacroTagsSpecial"] = ["Speciali", "Special", "Spezial", "Spéciales", "Especiales"],
        ["MacroTagsHint"] = ["Doppio clic su un tag per inserirlo nel testo.", "Double-click a tag to insert it into the text.", "Doppelklick auf einen Tag fügt ihn in den Text ein.", "Double-cliquez sur une balise pour l'insérer dans le texte.", "Doble clic en una etiqueta para insertarla en el texto."],
        ["MacroEditHint"] = ["Clic destro per modificare", "Right-click to edit", "Rechtsklick zum Bearbeiten", "Clic droit pour modifier", "Clic derecho para editar"],
        ["RestoreDefault"] = ["Ripristina predefinita", "Restore default", "Vorgabe wiederherstellen", "Rétablir par défaut", "Restaurar predeterminada"],

        // --- Radio ---
        ["RigNone"] = ["Nessuna radio", "No radio", "Kein Funkgerät", "Aucun poste", "Sin equipo"],
        ["RigNotControlled"] = ["Radio non controllata", "Radio not controlled", "Funkgerät nicht gesteuert", "Poste non piloté", "Equipo no controlado"],
        ["RigNoCatPtt"] = ["Nessuna radio: il PTT via CAT non è disponibile.", "No radio: PTT over CAT is not available.", "Kein Funkgerät: PTT über CAT nicht verfügbar.", "Aucun poste : le PTT par CAT n'est pas disponible.", "Sin equipo: el PTT por CAT no está disponible."],
        ["RigNoCwKeyer"] = ["Questa radio non ha un keyer CW comandabile.", "This radio has no CW keyer that can be driven.", "Dieses Funkgerät hat keinen steuerbaren CW-Keyer.", "Ce poste n'a pas de manipulateur CW pilotable.", "Este equipo no tiene manipulador CW controlable."],
        ["RadioCommandFailed"] = ["Comando alla radio non riuscito: {0}", "Radio command failed: {0}", "Befehl an das Funkgerät fehlgeschlagen: {0}", "Échec de la commande au poste : {0}", "Error en la orden al equipo: {0}"],
        ["RadioBandSet"] = ["Radio su {0}: {1} MHz", "Radio set to {0}: {1} MHz", "Funkgerät auf {0}: {1} MHz", "Poste réglé sur {0} : {1} MHz", "Equipo en {0}: {1} MHz"],
        ["BandSetFailed"] = ["Cambio di banda non riuscito: {0}", "Band change failed: {0}", "Bandwechsel fehlgeschlagen: {0}", "Échec du changement de bande : {0}", "Error al cambiar de banda: {0}"],
        ["BandPlanAlready"] = ["Già sulla frequenza del piano di banda per {0}", "Already on the band plan frequency for {0}", "Schon auf der Bandplanfrequenz für {0}", "Déjà sur la fréquence du plan de bande pour {0}", "Ya en la frecuencia del plan de banda para {0}"],
        ["BandPlanTuned"] = ["Piano di banda {0}: {1}, {2}", "Band plan {0}: {1}, {2}", "Bandplan {0}: {1}, {2}", "Plan de bande {0} : {1}, {2}", "Plan de banda {0}: {1}, {2}"],
        ["BandPlanSameFrequency"] = ["stessa frequenza", "same frequency", "gleiche Frequenz", "même fréquence", "misma frecuencia"],
        ["BandPlanSameRigMode"] = ["stesso modo della radio", "same radio mode", "gleiche Geräte-Betriebsart", "même mode du poste", "mismo modo del equipo"],
        ["SplitFailed"] = ["Split non impostato: {0}", "Split not set: {0}", "Split nicht gesetzt: {0}", "Split non réglé : {0}", "Split no ajustado: {0}"],
        ["SplitRigUnsupported"] = ["Questa radio non supporta lo split via CAT.", "This radio does not support split over CAT.", "Dieses Funkgerät kann kein Split über CAT.", "Ce poste ne gère pas le split par CAT.", "Este equipo no admite split por CAT."],
        ["CatPortMissing"] = ["Scegli la porta CAT nelle impostazioni della radio.", "Choose the CAT port in the radio settings.", "CAT-Port in den Funkgeräte-Einstellungen wählen.", "Choisissez le port CAT dans les paramètres du poste.", "Elige el puerto CAT en los ajustes del equipo."],
        ["CivNotConfigured"] = ["Porta o indirizzo CI-V non impostati.", "CI-V port or address not set.", "CI-V-Port oder -Adresse nicht eingestellt.", "Port ou adresse CI-V non réglé.", "Puerto o dirección CI-V sin ajustar."],
        ["CivCommandRefused"] = ["La radio ha rifiutato il comando CI-V.", "The radio refused the CI-V command.", "Das Funkgerät hat den CI-V-Befehl abgelehnt.", "Le poste a refusé la commande CI-V.", "El equipo ha rechazado la orden CI-V."],
        ["InvalidCiv"] = ["Indirizzo CI-V non valido: {0}", "Invalid CI-V address: {0}", "Ungültige CI-V-Adresse: {0}", "Adresse CI-V invalide : {0}", "Dirección CI-V no válida: {0}"],
        ["HamlibConnecting"] = ["Connessione a Hamlib...", "Connecting to Hamlib...", "Verbindung zu Hamlib...", "Connexion à Hamlib...", "Conectando con Hamlib..."],
        ["HamlibNoAnswer"] = ["Hamlib non risponde.", "Hamlib does not answer.", "Hamlib antwortet nicht.", "Hamlib ne répond pas.", "Hamlib no responde."],
        ["HamlibNoModel"] = ["Scegli il modello di radio per Hamlib.", "Choose the radio model for Hamlib.", "Funkgerätemodell für Hamlib wählen.", "Choisissez le modèle de poste pour Hamlib.", "Elige el modelo de equipo para Hamlib."],
        ["HamlibNotFound"] = ["rigctld non trovato: installa Hamlib.", "rigctld not found: install Hamlib.", "rigctld nicht gefunden: Hamlib installieren.", "rigctld introuvable : installez Hamlib.", "No se encuentra rigctld: instala Hamlib."],
        ["HamlibServerNoAnswer"] = ["Il server Hamlib {0} non risponde.", "The Hamlib server {0} does not answer.", "Der Hamlib-Server {0} antwortet nicht.", "Le serveur Hamlib {0} ne répond pas.", "El servidor Hamlib {0} no responde."],
        ["HamlibExited"] = ["rigctld è terminato: {0}", "rigctld exited: {0}", "rigctld wurde beendet: {0}", "rigctld s'est arrêté : {0}", "rigctld ha terminado: {0}"],
        ["HamlibRigNoAnswer"] = ["La radio non risponde a Hamlib", "The radio does not answer Hamlib", "Das Funkgerät antwortet Hamlib nicht", "Le poste ne répond pas à Hamlib", "El equipo no responde a Hamlib"],
        ["HamlibRefused"] = ["Hamlib ha rifiutato il comando (RPRT {0})", "Hamlib refused the command (RPRT {0})", "Hamlib hat den Befehl abgelehnt (RPRT {0})", "Hamlib a refusé la commande (RPRT {0})", "Hamlib ha rechazado la orden (RPRT {0})"],
        ["HamlibNoFilters"] = ["Con Hamlib la larghezza del filtro non si imposta.", "Filter width is not set through Hamlib.", "Die Filterbreite wird über Hamlib nicht gesetzt.", "La largeur de filtre ne se règle pas via Hamlib.", "El ancho de filtro no se ajusta con Hamlib."],

        // --- FT8 / FT4 / WSPR ---
        ["FtxParams"] = ["{0} · periodi di {1} s · RX {2} Hz", "{0} · {1} s periods · RX {2} Hz", "{0} · {1}-s-Perioden · RX {2} Hz", "{0} · périodes de {1} s · RX {2} Hz", "{0} · periodos de {1} s · RX {2} Hz"],
        ["FtxNotListening"] = ["Non in ascolto", "Not listening", "Kein Empfang", "Pas d'écoute", "Sin escuchar"],
        ["FtxStatus"] = [
            "{0}: {1} messaggi in {2} ms · {3} nominativi · prossimo tra {4} s",
            "{0}: {1} messages in {2} ms · {3} calls · next in {4} s",
            "{0}: {1} Meldungen in {2} ms · {3} Rufzeichen · nächste in {4} s",
            "{0} : {1} messages en {2} ms · {3} indicatifs · suivant dans {4} s",
            "{0}: {1} mensajes en {2} ms · {3} indicativos · siguiente en {4} s"],
        ["FtxWaiting"] = ["In attesa del primo periodo... {0} s", "Waiting for the first period... {0} s", "Warten auf die erste Periode... {0} s", "Attente de la première période... {0} s", "Esperando el primer periodo... {0} s"],
        ["FtxTxTitle"] = ["Trasmissione {0}", "{0} transmit", "{0} senden", "Émission {0}", "Transmisión {0}"],
        ["FtxStateTx"] = ["TX: {0}", "TX: {0}", "TX: {0}", "TX : {0}", "TX: {0}"],
        ["FtxStateWaiting"] = ["TX attivo nei periodi {0}, prossimo Tx{1}", "TX on in {0} periods, next Tx{1}", "TX an in {0} Perioden, nächste Tx{1}", "TX actif en périodes {0}, prochain Tx{1}", "TX activo en periodos {0}, siguiente Tx{1}"],
        ["FtxStateIdle"] = ["TX spento", "TX off", "TX aus", "TX arrêté", "TX apagado"],
        ["FtxEven"] = ["pari", "even", "geraden", "paires", "pares"],
        ["FtxOdd"] = ["dispari", "odd", "ungeraden", "impaires", "impares"],
        ["FtxNextTooltip"] = ["Messaggio da trasmettere nel prossimo periodo", "Message to send in the next period", "In der nächsten Periode zu sendende Meldung", "Message à émettre à la prochaine période", "Mensaje a transmitir en el próximo periodo"],
        ["FtxNowTooltip"] = ["Trasmetti subito questo messaggio", "Send this message now", "Diese Meldung jetzt senden", "Émettre ce message maintenant", "Transmitir este mensaje ahora"],
        ["FtxEncodeError"] = ["Il messaggio {0} non si può codificare", "Message {0} cannot be encoded", "Meldung {0} lässt sich nicht codieren", "Le message {0} ne peut pas être codé", "El mensaje {0} no se puede codificar"],
        ["FtxLogged"] = ["QSO con {0} registrato", "QSO with {0} logged", "QSO mit {0} geloggt", "QSO avec {0} enregistré", "QSO con {0} registrado"],
        ["FtxWatchdog"] = ["TX fermato dal watchdog dopo {0} minuti", "TX stopped by the watchdog after {0} minutes", "TX nach {0} Minuten vom Watchdog gestoppt", "TX arrêté par le watchdog après {0} minutes", "TX detenido por el watchdog tras {0} minutos"],
        ["HoundQsoComplete"] = ["QSO con {0} completato", "QSO with {0} complete", "QSO mit {0} komplett", "QSO avec {0} terminé", "QSO con {0} completado"],
        ["HoundSplitHint"] = ["Hound in split: tieni la frequenza TX sotto i 2000 Hz.", "Hound in split: keep the TX frequency below 2000 Hz.", "Hound im Split: TX-Frequenz unter 2000 Hz halten.", "Hound en split : gardez la fréquence TX sous 2000 Hz.", "Hound en split: mantén la frecuencia TX por debajo de 2000 Hz."],
        ["CqNone"] = ["Non rispondere ai CQ", "Do not answer CQs", "CQs nicht beantworten", "Ne pas répondre aux CQ", "No responder a los CQ"],
        ["CqFirst"] = ["Rispondi al primo CQ", "Answer the first CQ", "Ersten CQ beantworten", "Répondre au premier CQ", "Responder al primer CQ"],
        ["CqMaxDist"] = ["Rispondi al CQ più lontano", "Answer the farthest CQ", "Entferntesten CQ beantworten", "Répondre au CQ le plus lointain", "Responder al CQ más lejano"],
        ["NoCqStations"] = ["Nessuna stazione in CQ nell'ultimo periodo", "No station calling CQ in the last period", "Keine CQ-Station in der letzten Periode", "Aucune station en CQ à la dernière période", "Ninguna estación en CQ en el último periodo"],
        ["ReportLabel"] = ["Rapporto", "Report", "Rapport", "Report", "Informe"],
        ["RxFrequencyTitle"] = ["Frequenza RX {0} Hz", "RX frequency {0} Hz", "RX-Frequenz {0} Hz", "Fréquence RX {0} Hz", "Frecuencia RX {0} Hz"],
        ["RxQsoWith"] = ["QSO con {0}", "QSO with {0}", "QSO mit {0}", "QSO avec {0}", "QSO con {0}"],
        ["WsprStatus"] = ["{0}: {1} spot in {2} ms · prossimo tra {3}", "{0}: {1} spots in {2} ms · next in {3}", "{0}: {1} Spots in {2} ms · nächste in {3}", "{0} : {1} spots en {2} ms · suivant dans {3}", "{0}: {1} spots en {2} ms · siguiente en {3}"],
        ["WsprWaiting"] = ["In attesa del prossimo periodo... {0}", "Waiting for the next period... {0}", "Warten auf die nächste Periode... {0}", "Attente de la prochaine période... {0}", "Esperando el próximo periodo... {0}"],
        ["WsprStateTx"] = ["TX WSPR", "TX WSPR", "TX WSPR", "TX WSPR", "TX WSPR"],
        ["WsprStateNext"] = ["TX nel prossimo periodo", "TX in the next period", "TX in der nächsten Periode", "TX à la prochaine période", "TX en el próximo periodo"],
        ["WsprStateEnabled"] = ["TX attivo ({0}% dei periodi)", "TX on ({0}% of periods)", "TX an ({0}% der Perioden)", "TX actif ({0} % des périodes)", "TX activo ({0}% de los periodos)"],
        ["WsprBadMessage"] = ["Messaggio WSPR non valido: {0}", "Invalid WSPR message: {0}", "Ungültige WSPR-Meldung: {0}", "Message WSPR invalide : {0}", "Mensaje WSPR no válido: {0}"],

        // --- SSTV and fax ---
        ["SstvTitle"] = ["Immagine SSTV", "SSTV image", "SSTV-Bild", "Image SSTV", "Imagen SSTV"],
        ["FaxTitle"] = ["Fax meteo", "Weather fax", "Wetterfax", "Fax météo", "Fax meteorológico"],
        ["SstvHint"] = ["L'immagine compare riga per riga; il modo si riconosce dal codice VIS.", "The picture builds up line by line; the mode is taken from the VIS code.", "Das Bild entsteht Zeile für Zeile; die Betriebsart kommt aus dem VIS-Code.", "L'image se construit ligne par ligne ; le mode vient du code VIS.", "La imagen aparece línea a línea; el modo se toma del código VIS."],
        ["FaxHint"] = ["La carta compare riga per riga; con APT inizio e fine sono automatici.", "The chart builds up line by line; with APT start and stop are automatic.", "Die Karte entsteht Zeile für Zeile; mit APT starten und enden sie automatisch.", "La carte se construit ligne par ligne ; avec APT début et fin sont automatiques.", "La carta aparece línea a línea; con APT el inicio y el fin son automáticos."],
        ["SstvParams"] = ["SSTV · modo dal VIS o scelto a mano", "SSTV · mode from VIS or chosen by hand", "SSTV · Betriebsart aus VIS oder von Hand", "SSTV · mode par VIS ou choisi à la main", "SSTV · modo por VIS o elegido a mano"],
        ["FaxParams"] = ["Fax {0} righe/min · IOC {1} · {2}", "Fax {0} lpm · IOC {1} · {2}", "Fax {0} Z/min · IOC {1} · {2}", "Fax {0} lignes/min · IOC {1} · {2}", "Fax {0} líneas/min · IOC {1} · {2}"],
        ["FaxManualShort"] = ["manuale", "manual", "manuell", "manuel", "manual"],
        ["FaxDial"] = ["Sintonia {0} kHz (pubblicata {1} kHz) · {2}", "Dial {0} kHz (published {1} kHz) · {2}", "Anzeige {0} kHz (veröffentlicht {1} kHz) · {2}", "Cadran {0} kHz (publiée {1} kHz) · {2}", "Dial {0} kHz (publicada {1} kHz) · {2}"],
        ["SstvWaiting"] = ["In attesa di un'immagine SSTV...", "Waiting for an SSTV picture...", "Warten auf ein SSTV-Bild...", "Attente d'une image SSTV...", "Esperando una imagen SSTV..."],
        ["FaxWaiting"] = ["In attesa del tono di avvio...", "Waiting for the start tone...", "Warten auf den Startton...", "Attente du ton de départ...", "Esperando el tono de inicio..."],
        ["FaxWaitingManual"] = ["In attesa (avvio manuale)...", "Waiting (manual start)...", "Warten (manueller Start)...", "Attente (départ manuel)...", "Esperando (inicio manual)..."],
        ["FaxStartTone"] = ["Tono di avvio ricevuto", "Start tone received", "Startton empfangen", "Ton de départ reçu", "Tono de inicio recibido"],
        ["FaxPhasing"] = ["Fasatura...", "Phasing...", "Phasing...", "Phasage...", "Ajuste de fase..."],
        ["FaxProgress"] = ["Riga {0}", "Line {0}", "Zeile {0}", "Ligne {0}", "Línea {0}"],
        ["FaxReceiving"] = ["Ricezione fax", "Receiving fax", "Faxempfang", "Réception du fax", "Recibiendo fax"],
        ["FaxReceivingAuto"] = ["Ricezione fax (APT)", "Receiving fax (APT)", "Faxempfang (APT)", "Réception du fax (APT)", "Recibiendo fax (APT)"],
        ["FaxComplete"] = ["Fax completo: {0} righe", "Fax complete: {0} lines", "Fax komplett: {0} Zeilen", "Fax terminé : {0} lignes", "Fax completo: {0} líneas"],
        ["FaxInterrupted"] = ["Fax interrotto dopo {0} righe", "Fax interrupted after {0} lines", "Fax nach {0} Zeilen abgebrochen", "Fax interrompu après {0} lignes", "Fax interrumpido tras {0} líneas"],
        ["ImgStateWaiting"] = ["In attesa", "Waiting", "Warten", "En attente", "Esperando"],
        ["SstvSearchingSync"] = ["Ricerca del sincronismo...", "Searching for sync...", "Suche Synchronisation...", "Recherche de la synchro...", "Buscando sincronismo..."],
        ["SstvProgress"] = ["Riga {0}/{1} · {2} Hz · {3} ppm", "Line {0}/{1} · {2} Hz · {3} ppm", "Zeile {0}/{1} · {2} Hz · {3} ppm", "Ligne {0}/{1} · {2} Hz · {3} ppm", "Línea {0}/{1} · {2} Hz · {3} ppm"],
        ["SstvTxProgress"] = ["TX {0}/{1} s", "TX {0}/{1} s", "TX {0}/{1} s", "TX {0}/{1} s", "TX {0}/{1} s"],
        ["SstvReceiving"] = ["Ricezione {0}", "Receiving {0}", "Empfang {0}", "Réception {0}", "Recibiendo {0}"],
        ["SstvReceivingBySync"] = ["Ricezione {0} (dal sincronismo)", "Receiving {0} (by sync)", "Empfang {0} (per Synchronisation)", "Réception {0} (par synchro)", "Recibiendo {0} (por sincronismo)"],
        ["SstvBySync"] = ["dal sincronismo", "by sync", "per Synchronisation", "par synchro", "por sincronismo"],
        ["SstvUnknownVis"] = ["Codice VIS sconosciuto: {0}", "Unknown VIS code: {0}", "Unbekannter VIS-Code: {0}", "Code VIS inconnu : {0}", "Código VIS desconocido: {0}"],
        ["SstvComplete"] = ["Immagine {0} completa", "{0} picture complete", "{0}-Bild komplett", "Image {0} terminée", "Imagen {0} completa"],
        ["SstvInterrupted"] = ["Immagine {0} interrotta alla riga {1}", "{0} picture interrupted at line {1}", "{0}-Bild bei Zeile {1} abgebrochen", "Image {0} interrompue à la ligne {1}", "Imagen {0} interrumpida en la línea {1}"],
        ["SstvAutoVis"] = ["Automatico (VIS)", "Automatic (VIS)", "Automatisch (VIS)", "Automatique (VIS)", "Automático (VIS)"],
        ["SstvChooseModeFirst"] = ["Scegli prima un modo SSTV.", "Choose an SSTV mode first.", "Zuerst eine SSTV-Betriebsart wählen.", "Choisissez d'abord un mode SSTV.", "Elige primero un modo SSTV."],
        ["SstvImageFilter"] = ["Immagini|*.png;*.jpg;*.jpeg;*.bmp|Tutti i file|*.*", "Images|*.png;*.jpg;*.jpeg;*.bmp|All files|*.*", "Bilder|*.png;*.jpg;*.jpeg;*.bmp|Alle Dateien|*.*", "Images|*.png;*.jpg;*.jpeg;*.bmp|Tous les fichiers|*.*", "Imágenes|*.png;*.jpg;*.jpeg;*.bmp|Todos los archivos|*.*"],
        ["ImgNothingToSave"] = ["Nessuna immagine da salvare.", "No picture to save.", "Kein Bild zum Speichern.", "Aucune image à enregistrer.", "No hay imagen que guardar."],
        ["ImgSaved"] = ["Immagine salvata: {0}", "Picture saved: {0}", "Bild gespeichert: {0}", "Image enregistrée : {0}", "Imagen guardada: {0}"],
        ["ImgSaveFailed"] = ["Salvataggio non riuscito: {0}", "Saving failed: {0}", "Speichern fehlgeschlagen: {0}", "Échec de l'enregistrement : {0}", "Error al guardar: {0}"],
        ["ImgStartListeningFirst"] = ["Avvia prima l'ascolto.", "Start listening first.", "Zuerst den Empfang starten.", "Lancez d'abord l'écoute.", "Inicia primero la escucha."],

        // --- CW zero beat ---
        ["ZeroBeatNoSignal"] = ["Nessun segnale CW da centrare.", "No CW signal to zero beat.", "Kein CW-Signal zum Einpfeifen.", "Aucun signal CW à caler.", "No hay señal CW que centrar."],
        ["ZeroBeatNotCw"] = ["La radio non è in CW.", "The radio is not in CW.", "Das Funkgerät ist nicht in CW.", "Le poste n'est pas en CW.", "El equipo no está en CW."],
        ["ZeroBeatAlready"] = ["Già in battimento zero.", "Already zero beat.", "Schon eingepfiffen.", "Déjà calé.", "Ya en batido cero."],
        ["ZeroBeatCalibrateFirst"] = ["Centra prima una volta a mano per verificare la banda laterale.", "Zero beat once by hand first to check the sideband.", "Zuerst einmal von Hand einpfeifen, um das Seitenband zu prüfen.", "Calez d'abord une fois à la main pour vérifier la bande latérale.", "Centra primero una vez a mano para comprobar la banda lateral."],
        ["ZeroBeatDone"] = ["Battimento zero: VFO spostato di {0} Hz", "Zero beat: VFO moved by {0} Hz", "Eingepfiffen: VFO um {0} Hz verschoben", "Calé : VFO déplacé de {0} Hz", "Batido cero: VFO movido {0} Hz"],
        ["ZeroBeatSideFixed"] = ["Banda laterale corretta: VFO spostato di {0} Hz", "Sideband corrected: VFO moved by {0} Hz", "Seitenband korrigiert: VFO um {0} Hz verschoben", "Bande latérale corrigée : VFO déplacé de {0} Hz", "Banda lateral corregida: VFO movido {0} Hz"],
        ["ZeroBeatUnverified"] = ["VFO spostato di {0} Hz, risultato non verificato", "VFO moved by {0} Hz, result not verified", "VFO um {0} Hz verschoben, Ergebnis nicht geprüft", "VFO déplacé de {0} Hz, résultat non vérifié", "VFO movido {0} Hz, resultado sin verificar"],
        ["ZeroBeatFailed"] = ["Battimento zero non riuscito: {0}", "Zero beat failed: {0}", "Einpfeifen fehlgeschlagen: {0}", "Échec du calage : {0}", "Error en el batido cero: {0}"],

        // --- NAVTEX and weather ---
        ["NavtexCount"] = ["{0} messaggi", "{0} messages", "{0} Meldungen", "{0} messages", "{0} mensajes"],
        ["NavtexPick"] = ["Scegli un messaggio per leggerlo.", "Pick a message to read it.", "Eine Meldung zum Lesen wählen.", "Choisissez un message pour le lire.", "Elige un mensaje para leerlo."],
        ["NxId"] = ["ID", "ID", "ID", "ID", "ID"],
        ["NxType"] = ["Tipo", "Type", "Art", "Type", "Tipo"],
        ["NxState"] = ["Stato", "State", "Status", "État", "Estado"],
        ["NxText"] = ["Testo", "Text", "Text", "Texte", "Texto"],
        ["NxReceiving"] = ["in ricezione", "receiving", "im Empfang", "en réception", "recibiendo"],
        ["NxComplete"] = ["completo", "complete", "komplett", "complet", "completo"],
        ["NxIncomplete"] = ["incompleto", "incomplete", "unvollständig", "incomplet", "incompleto"],
        ["NxErrors"] = ["{0}% errori", "{0}% errors", "{0} % Fehler", "{0} % d'erreurs", "{0}% de errores"],
        ["NxRepeated"] = ["Ripetizione di {0}", "Repeat of {0}", "Wiederholung von {0}", "Répétition de {0}", "Repetición de {0}"],
        ["NavAreaOther"] = ["Altra area", "Other area", "Anderes Gebiet", "Autre zone", "Otra zona"],
        ["NavArea1"] = ["NAVAREA I (Nord Europa)", "NAVAREA I (Northern Europe)", "NAVAREA I (Nordeuropa)", "NAVAREA I (Europe du Nord)", "NAVAREA I (norte de Europa)"],
        ["NavArea2"] = ["NAVAREA II (Atlantico orientale)", "NAVAREA II (Eastern Atlantic)", "NAVAREA II (Ostatlantik)", "NAVAREA II (Atlantique Est)", "NAVAREA II (Atlántico oriental)"],
        ["NavArea3"] = ["NAVAREA III (Mediterraneo e Mar Nero)", "NAVAREA III (Mediterranean and Black Sea)", "NAVAREA III (Mittelmeer und Schwarzes Meer)", "NAVAREA III (Méditerranée et mer Noire)", "NAVAREA III (Mediterráneo y mar Negro)"],
        ["SvcNavtexIntl"] = ["NAVTEX internazionale", "NAVTEX international", "NAVTEX international", "NAVTEX international", "NAVTEX internacional"],
        ["SvcNavtexNational"] = ["NAVTEX nazionale", "NAVTEX national", "NAVTEX national", "NAVTEX national", "NAVTEX nacional"],
        ["SvcNavtexHf"] = ["NAVTEX HF", "NAVTEX HF", "NAVTEX KW", "NAVTEX HF", "NAVTEX HF"],
        ["SvcSitorMsi"] = ["SITOR-B avvisi ai naviganti", "SITOR-B maritime safety", "SITOR-B Seesicherheit", "SITOR-B sécurité maritime", "SITOR-B seguridad marítima"],
        ["SitorSynced"] = ["Agganciato", "In sync", "Synchron", "Synchronisé", "Sincronizado"],
        ["RttyReceiveOnly"] = ["{0} è solo ricezione: niente trasmissione.", "{0} is receive only: no transmitting.", "{0} ist nur Empfang: kein Senden.", "{0} est en réception seule : pas d'émission.", "{0} es solo recepción: sin transmisión."],
        ["WeatherWindowTitle"] = ["Meteo SYNOP", "SYNOP weather", "SYNOP-Wetter", "Météo SYNOP", "Meteo SYNOP"],
        ["WeatherHint"] = ["I bollettini SYNOP decodificati compaiono qui, tradotti in chiaro.", "Decoded SYNOP reports appear here in plain words.", "Decodierte SYNOP-Meldungen erscheinen hier im Klartext.", "Les messages SYNOP décodés apparaissent ici en clair.", "Los partes SYNOP decodificados aparecen aquí en claro."],
        ["WeatherCopy"] = ["Copia", "Copy", "Kopieren", "Copier", "Copiar"],
        ["WeatherClear"] = ["Svuota", "Clear", "Leeren", "Vider", "Vaciar"],
        ["WeatherOnMap"] = ["Mostra sulla mappa", "Show on the map", "Auf der Karte zeigen", "Afficher sur la carte", "Mostrar en el mapa"],
        ["WeatherCount"] = ["{0} bollettini", "{0} reports", "{0} Meldungen", "{0} messages", "{0} partes"],
        ["WxStation"] = ["Stazione", "Station", "Station", "Station", "Estación"],
        ["WxPlace"] = ["Località", "Place", "Ort", "Lieu", "Lugar"],
        ["WxWind"] = ["Vento", "Wind", "Wind", "Vent", "Viento"],
        ["WxTemp"] = ["Temperatura", "Temperature", "Temperatur", "Température", "Temperatura"],
        ["WxPressure"] = ["Pressione", "Pressure", "Luftdruck", "Pression", "Presión"],
        ["WxWeather"] = ["Tempo", "Weather", "Wetter", "Temps", "Tiempo"],
        ["WxDetails"] = ["Dettagli", "Details", "Details", "Détails", "Detalles"],

        // --- Time sync ---
        ["TimeTitle"] = ["Sincronizzazione dell'ora", "Time sync", "Zeitabgleich", "Synchronisation de l'heure", "Sincronización de la hora"],
        ["TimeServers"] = ["Server NTP", "NTP servers", "NTP-Server", "Serveurs NTP", "Servidores NTP"],
        ["TimeColEnabled"] = ["Attivo", "On", "Aktiv", "Actif", "Activo"],
        ["TimeColServer"] = ["Server", "Server", "Server", "Serveur", "Servidor"],
        ["TimeColNote"] = ["Nota", "Note", "Notiz", "Note", "Nota"],
        ["TimeAdd"] = ["Aggiungi", "Add", "Hinzufügen", "Ajouter", "Añadir"],
        ["TimeEdit"] = ["Modifica", "Edit", "Bearbeiten", "Modifier", "Editar"],
        ["TimeRemove"] = ["Rimuovi", "Remove", "Entfernen", "Retirer", "Quitar"],
        ["TimeUp"] = ["Su", "Up", "Hoch", "Monter", "Subir"],
        ["TimeDown"] = ["Giù", "Down", "Runter", "Descendre", "Bajar"],
        ["TimeTest"] = ["Prova", "Test", "Testen", "Tester", "Probar"],
        ["TimeDefaults"] = ["Predefiniti", "Defaults", "Vorgaben", "Par défaut", "Predeterminados"],
        ["TimeOptions"] = ["Opzioni", "Options", "Optionen", "Options", "Opciones"],
        ["TimeEnabled"] = ["Sincronizza automaticamente", "Sync automatically", "Automatisch abgleichen", "Synchroniser automatiquement", "Sincronizar automáticamente"],
        ["TimeInterval"] = ["Intervallo (min)", "Interval (min)", "Intervall (min)", "Intervalle (min)", "Intervalo (min)"],
        ["TimeRetry"] = ["Riprova dopo un errore (min)", "Retry after a failure (min)", "Neuer Versuch nach Fehler (min)", "Nouvel essai après échec (min)", "Reintentar tras un fallo (min)"],
        ["TimeServersPerSync"] = ["Server per sincronizzazione", "Servers per sync", "Server pro Abgleich", "Serveurs par synchro", "Servidores por sincronización"],
        ["TimeTimeout"] = ["Timeout (ms)", "Timeout (ms)", "Zeitlimit (ms)", "Délai (ms)", "Tiempo límite (ms)"],
        ["TimeMaxOffset"] = ["Scarto massimo (s)", "Maximum offset (s)", "Maximale Abweichung (s)", "Écart maximal (s)", "Desfase máximo (s)"],
        ["TimeMode"] = ["Correzione", "Correction", "Korrektur", "Correction", "Corrección"],
        ["TimeModeInternal"] = ["Solo l'ora interna del programma", "Program's own clock only", "Nur die programminterne Uhr", "Horloge interne du programme seulement", "Solo el reloj interno del programa"],
        ["TimeModeSystem"] = ["Regola anche l'orologio di Windows (servono i diritti di amministratore)", "Also set the Windows clock (needs administrator rights)", "Auch die Windows-Uhr stellen (Administratorrechte nötig)", "Régler aussi l'horloge de Windows (droits d'administrateur requis)", "Ajustar también el reloj de Windows (requiere permisos de administrador)"],
        ["TimeUseSignals"] = ["Senza NTP, stima l'ora dai segnali FT8/FT4 decodificati", "Without NTP, estimate the time from decoded FT8/FT4 signals", "Ohne NTP die Zeit aus decodierten FT8/FT4-Signalen schätzen", "Sans NTP, estimer l'heure à partir des signaux FT8/FT4 décodés", "Sin NTP, estimar la hora a partir de las señales FT8/FT4 decodificadas"],
        ["TimeStatus"] = ["Stato", "Status", "Status", "État", "Estado"],
        ["TimeSyncNow"] = ["Sincronizza ora", "Sync now", "Jetzt abgleichen", "Synchroniser maintenant", "Sincronizar ahora"],
        ["TimeLog"] = ["Registro", "Log", "Protokoll", "Historique", "Historial"],
        ["TimeClearLog"] = ["Svuota", "Clear", "Leeren", "Vider", "Vaciar"],
        ["LogColTime"] = ["Ora", "Time", "Zeit", "Heure", "Hora"],
        ["LogColResult"] = ["Esito", "Result", "Ergebnis", "Résultat", "Resultado"],
        ["LogColOffset"] = ["Scarto (s)", "Offset (s)", "Abweichung (s)", "Écart (s)", "Desfase (s)"],
        ["LogColDelay"] = ["Ritardo (ms)", "Delay (ms)", "Laufzeit (ms)", "Délai (ms)", "Retardo (ms)"],
        ["LogColDetails"] = ["Dettagli", "Details", "Details", "Détails", "Detalles"],
        ["LogApplied"] = ["applicato", "applied", "übernommen", "appliqué", "aplicado"],
        ["TimeOffsetLine"] = ["Correzione: {0} s ({1})", "Correction: {0} s ({1})", "Korrektur: {0} s ({1})", "Correction : {0} s ({1})", "Corrección: {0} s ({1})"],
        ["TimeLastLine"] = [
            "Ultima sincronizzazione: {0} da {1}, ritardo {2} ms, stratum {3}",
            "Last sync: {0} from {1}, delay {2} ms, stratum {3}",
            "Letzter Abgleich: {0} von {1}, Laufzeit {2} ms, Stratum {3}",
            "Dernière synchro : {0} depuis {1}, délai {2} ms, strate {3}",
            "Última sincronización: {0} desde {1}, retardo {2} ms, estrato {3}"],
        ["TimeNever"] = ["Mai sincronizzato", "Never synced", "Noch nie abgeglichen", "Jamais synchronisé", "Nunca sincronizado"],
        ["TimeBusy"] = ["Sincronizzazione in corso...", "Syncing...", "Abgleich läuft...", "Synchronisation en cours...", "Sincronizando..."],
        ["TimeNextLine"] = ["Prossima: {0}", "Next: {0}", "Nächster: {0}", "Prochaine : {0}", "Próxima: {0}"],
        ["TimeErrorLine"] = ["Errore: {0}", "Error: {0}", "Fehler: {0}", "Erreur : {0}", "Error: {0}"],
        ["TimeClocksLine"] = ["Orologio di sistema {0} UTC · ora corretta {1} UTC", "System clock {0} UTC · corrected time {1} UTC", "Systemuhr {0} UTC · korrigierte Zeit {1} UTC", "Horloge système {0} UTC · heure corrigée {1} UTC", "Reloj del sistema {0} UTC · hora corregida {1} UTC"],
        ["ClockSourceNtp"] = ["NTP", "NTP", "NTP", "NTP", "NTP"],
        ["ClockSourceSignals"] = ["segnali decodificati", "decoded signals", "decodierte Signale", "signaux décodés", "señales decodificadas"],
        ["ClockSourceManual"] = ["manuale", "manual", "manuell", "manuelle", "manual"],
        ["ClockSourceNone"] = ["nessuna", "none", "keine", "aucune", "ninguna"],
        ["InvalidTimeSettings"] = ["Valori non validi: controlla i campi numerici.", "Invalid values: check the number fields.", "Ungültige Werte: Zahlenfelder prüfen.", "Valeurs invalides : vérifiez les champs numériques.", "Valores no válidos: revisa los campos numéricos."],
        ["ConfirmLargeOffset"] = [
            "Lo scarto misurato è {0} s, oltre il massimo di {1} s. Applicarlo comunque?",
            "The measured offset is {0} s, beyond the maximum of {1} s. Apply it anyway?",
            "Die gemessene Abweichung ist {0} s, mehr als das Maximum von {1} s. Trotzdem übernehmen?",
            "L'écart mesuré est de {0} s, au-delà du maximum de {1} s. L'appliquer quand même ?",
            "El desfase medido es {0} s, más que el máximo de {1} s. ¿Aplicarlo de todos modos?"],
        ["ServerTestOk"] = ["{0}: scarto {1} s, ritardo {2} ms, stratum {3}", "{0}: offset {1} s, delay {2} ms, stratum {3}", "{0}: Abweichung {1} s, Laufzeit {2} ms, Stratum {3}", "{0} : écart {1} s, délai {2} ms, strate {3}", "{0}: desfase {1} s, retardo {2} ms, estrato {3}"],
        ["ServerTestFailed"] = ["{0}: {1}", "{0}: {1}", "{0}: {1}", "{0} : {1}", "{0}: {1}"],
        ["NtpNoServers"] = ["Nessun server NTP attivo.", "No NTP server enabled.", "Kein NTP-Server aktiv.", "Aucun serveur NTP actif.", "Ningún servidor NTP activo."],
        ["NtpNoReply"] = ["Nessun server NTP ha risposto.", "No NTP server answered.", "Kein NTP-Server hat geantwortet.", "Aucun serveur NTP n'a répondu.", "Ningún servidor NTP ha respondido."],
        ["NtpTooLarge"] = ["Scarto di {0} s oltre il massimo di {1} s: non applicato.", "Offset of {0} s beyond the maximum of {1} s: not applied.", "Abweichung {0} s über dem Maximum von {1} s: nicht übernommen.", "Écart de {0} s au-delà du maximum de {1} s : non appliqué.", "Desfase de {0} s superior al máximo de {1} s: no aplicado."],
        ["NtpSystemFailed"] = ["Orologio di Windows non regolato ({0}): uso la correzione interna.", "Windows clock not set ({0}): using the internal correction.", "Windows-Uhr nicht gestellt ({0}): interne Korrektur wird genutzt.", "Horloge de Windows non réglée ({0}) : correction interne utilisée.", "Reloj de Windows no ajustado ({0}): se usa la corrección interna."],
        ["NtpAppliedSystem"] = ["Orologio di sistema regolato", "System clock set", "Systemuhr gestellt", "Horloge système réglée", "Reloj del sistema ajustado"],
        ["NtpApplied"] = ["Correzione applicata", "Correction applied", "Korrektur übernommen", "Correction appliquée", "Corrección aplicada"],
        ["NtpReplyInfo"] = ["stratum {0}, rif. {1}", "stratum {0}, ref. {1}", "Stratum {0}, Ref. {1}", "strate {0}, réf. {1}", "estrato {0}, ref. {1}"],
        ["NtpSignalEstimate"] = ["stima da {0} segnali concordi", "estimate from {0} agreeing signals", "Schätzung aus {0} übereinstimmenden Signalen", "estimation d'après {0} signaux concordants", "estimación a partir de {0} señales concordantes"],
        ["NtpManual"] = ["correzione manuale", "manual correction", "manuelle Korrektur", "correction manuelle", "corrección manual"],
        ["NtpErrTimeout"] = ["Nessuna risposta (timeout)", "No answer (timeout)", "Keine Antwort (Zeitlimit)", "Pas de réponse (délai dépassé)", "Sin respuesta (tiempo agotado)"],
        ["NtpErrRefused"] = ["Connessione rifiutata", "Connection refused", "Verbindung abgelehnt", "Connexion refusée", "Conexión rechazada"],
        ["NtpErrNotFound"] = ["Server non trovato", "Server not found", "Server nicht gefunden", "Serveur introuvable", "Servidor no encontrado"],
        ["NtpErrDnsServer"] = ["DNS non disponibile, riprova più tardi", "DNS not available, try again later", "DNS nicht verfügbar, später erneut versuchen", "DNS indisponible, réessayez plus tard", "DNS no disponible, inténtalo más tarde"],
        ["NtpErrNetwork"] = ["Rete non raggiungibile", "Network unreachable", "Netzwerk nicht erreichbar", "Réseau injoignable", "Red inaccesible"],
        ["NtpErrDenied"] = ["Accesso negato (firewall?)", "Access denied (firewall?)", "Zugriff verweigert (Firewall?)", "Accès refusé (pare-feu ?)", "Acceso denegado (¿cortafuegos?)"],
        ["NtpErrDns"] = ["Nome non risolto: {0}", "Name not resolved: {0}", "Name nicht aufgelöst: {0}", "Nom non résolu : {0}", "Nombre no resuelto: {0}"],
        ["NtpErrNoAddress"] = ["nessun indirizzo", "no address", "keine Adresse", "aucune adresse", "ninguna dirección"],
        ["NtpErrInvalid"] = ["Risposta non valida", "Invalid reply", "Ungültige Antwort", "Réponse invalide", "Respuesta no válida"],
        ["NtpErrKiss"] = ["Il server rifiuta le richieste (KoD {0})", "The server refuses requests (KoD {0})", "Der Server lehnt Anfragen ab (KoD {0})", "Le serveur refuse les requêtes (KoD {0})", "El servidor rechaza las peticiones (KoD {0})"],
        ["NtpErrUnsync"] = ["Il server non è sincronizzato", "The server is not synchronised", "Der Server ist nicht synchronisiert", "Le serveur n'est pas synchronisé", "El servidor no está sincronizado"],
        ["NtpErrMismatch"] = ["La risposta non corrisponde alla richiesta", "The reply does not match the request", "Die Antwort passt nicht zur Anfrage", "La réponse ne correspond pas à la requête", "La respuesta no corresponde a la petición"],
    };
}
