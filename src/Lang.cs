/*
 * Translates the user interface from Turkish source text into English or German and keeps the
 * language code and the calling thread's culture in step. Load reads the saved code at start, Set
 * changes and persists it, and both go through Use, which reduces any input to one of three codes.
 * Get uses the Turkish string itself as the lookup key, returning it unchanged in Turkish mode and
 * for any text without an entry.
 */
using System;
using System.Globalization;
using System.Threading;

internal static class Lang
{
    /// <summary>
    /// German until Load or Set runs; writing the field directly skips the culture change in Use,
    /// and any value other than tr or en makes Get answer in German.
    /// </summary>
    public static string Code = "de";
    /// <summary>
    /// A null result from Core.Read falls back to German before Use normalizes it.
    /// </summary>
    public static void Load() { Use(Core.Read("language", 0) ?? "de"); }
    /// <summary>
    /// Keeps only tr and en; everything else, null included, becomes de, so Use("fr") sets Code to
    /// de and the culture to de-DE. Only the current thread's CurrentCulture changes, so number and
    /// date formatting follow the language there while CurrentUICulture and other threads stay as
    /// they were.
    /// </summary>
    static void Use(string code) { Code = code == "tr" || code == "en" ? code : "de"; Thread.CurrentThread.CurrentCulture = new CultureInfo(Code == "de" ? "de-DE" : Code == "tr" ? "tr-TR" : "en-GB"); }
    /// <summary>
    /// Saves the normalized code, not the argument, so Set("fr") stores de.
    /// </summary>
    public static void Set(string code) { Use(code); Core.Save("language", Code); }
    /// <summary>
    /// The key is matched by exact ordinal comparison, so case, spacing and punctuation must agree
    /// with a case label character for character.
    /// </summary>
    public static string Get(string tr)
    {
        if (Code == "tr") return tr;
        // Each case picks English when Code is en and German otherwise, so a new phrase needs one
        // case carrying both translations.
        switch (tr) {
        case "Kategoriler": return Code == "en" ? "Categories" : "Kategorien";
        case "Düzenle": return Code == "en" ? "Edit" : "Bearbeiten";
        case "Web listesini yenileyip tekrar deneyin.": return Code == "en" ? "Refresh the web playlists and try again." : "Web-Playlists aktualisieren und erneut versuchen.";
        case "M3U ekle": return Code == "en" ? "Add M3U" : "M3U hinzufügen";
        // The en dash in 10–72 is a single character; a key typed with a hyphen would miss this
        // case and come back in Turkish.
        case "Koruma parolası (10–72 bayt)": return Code == "en" ? "Protection password (10–72 bytes)" : "Schutzpasswort (10–72 Byte)";
        case "Koruma parolasını tekrarla": return Code == "en" ? "Repeat protection password" : "Schutzpasswort wiederholen";
        case "Koruma parolaları eşleşmeli ve 10–72 bayt olmalıdır.": return Code == "en" ? "Use matching passwords of 10–72 bytes." : "Gleiche Schutzpasswörter mit 10–72 Byte eingeben.";
        case "Son izlenenler": return Code == "en" ? "Recently watched" : "Zuletzt angesehen";
        case "Oynatmaya devam": return Code == "en" ? "Resume playback" : "Wiedergabe fortsetzen";
        case "Kaldığınız yerden devam etmek istiyor musunuz?": return Code == "en" ? "Would you like to continue where you left off?" : "Möchten Sie an der letzten Position weiterschauen?";
        case "Devam et": return Code == "en" ? "Continue" : "Fortsetzen";
        case "Baştan oynat": return Code == "en" ? "Play from the beginning" : "Von Anfang an abspielen";
        case "İzleme geçmişi kaydedilemedi.": return Code == "en" ? "Could not save watch history." : "Wiedergabeverlauf konnte nicht gespeichert werden.";
        case "Canlı": return Code == "en" ? "Live TV" : "Live-TV";
        // Gives Film in every language, the same result the default branch would give.
        case "Film": return Code == "en" ? "Film" : "Film";
        // Dizi and Diziler both give Series in English but Serie and Serien in German, so the two
        // keys are not interchangeable.
        case "Dizi": return Code == "en" ? "Series" : "Serie";
        case "Filmler": return Code == "en" ? "Movies" : "Filme";
        case "Diziler": return Code == "en" ? "Series" : "Serien";
        case "Hesap": return Code == "en" ? "Account" : "Konto";
        case "Playlist değiştir": return Code == "en" ? "Switch playlist" : "Playlist wechseln";
        case "Ayarlar": return Code == "en" ? "Settings" : "Einstellungen";
        case "Yenile": return Code == "en" ? "Refresh" : "Aktualisieren";
        case "Çıkış": return Code == "en" ? "Exit" : "Beenden";
        case "Ana sayfa": return Code == "en" ? "Home" : "Startseite";
        case "Ara": return Code == "en" ? "Search" : "Suchen";
        case "Gruplar": return Code == "en" ? "Groups" : "Gruppen";
        // Keys include their leading symbols such as ▶, ★ and ‹, and the translations keep them,
        // so the whole label including the symbol is the key.
        case "▶ Aç": return Code == "en" ? "▶ Open" : "▶ Öffnen";
        case "★ Favori": return Code == "en" ? "★ Favorite" : "★ Favorit";
        case "‹ Diziler": return Code == "en" ? "‹ Series" : "‹ Serien";
        case "‹ Sezonlar": return Code == "en" ? "‹ Seasons" : "‹ Staffeln";
        case "Tam ekran": return Code == "en" ? "Full screen" : "Vollbild";
        case "Web portalı": return Code == "en" ? "Web portal" : "Webportal";
        // The apostrophe is the typographic right single quote, not the ASCII one; the PIN keys
        // further down use it too.
        case "Web’den ekle": return Code == "en" ? "Add on website" : "Im Web hinzufügen";
        case "Xtream Codes ile giriş": return Code == "en" ? "Xtream Codes login" : "Xtream-Codes-Anmeldung";
        case "Web listesini yenile": return Code == "en" ? "Refresh playlists" : "Playlist aktualisieren";
        case "Seç": return Code == "en" ? "Select" : "Auswählen";
        case "Kapat": return Code == "en" ? "Close" : "Schließen";
        case "Playlist adı (isteğe bağlı)": return Code == "en" ? "Playlist name (optional)" : "Playlistname (optional)";
        case "Sunucu adresi ve port": return Code == "en" ? "Server address and port" : "Serveradresse und Port";
        case "Kullanıcı adı": return Code == "en" ? "Username" : "Benutzername";
        case "Parola": return Code == "en" ? "Password" : "Passwort";
        case "Kaydet ve aç": return Code == "en" ? "Save and open" : "Speichern und öffnen";
        // The trailing ellipsis is the single … character, not three dots.
        case "Playliste bağlanılıyor…": return Code == "en" ? "Connecting to playlist…" : "Verbindung zur Playlist wird hergestellt…";
        case "Vazgeç": return Code == "en" ? "Cancel" : "Abbrechen";
        case "Kataloğu yenile": return Code == "en" ? "Refresh catalog" : "Katalog aktualisieren";
        case "Cihaz kontrol ediliyor…": return Code == "en" ? "Checking device…" : "Gerät wird geprüft…";
        case "Lisans · Süresiz": return Code == "en" ? "License · Unlimited" : "Lizenz · Unbegrenzt";
        // The trailing separator and space belong to both key and translations, so text can be
        // appended directly; this key is distinct from the plain Lisans bitişi further down.
        case "Lisans bitişi · ": return Code == "en" ? "License expiry · " : "Lizenzende · ";
        case "Playlist bölümünden bir hesap ekleyin.": return Code == "en" ? "Add an account under Switch playlist." : "Fügen Sie unter „Playlist wechseln“ ein Konto hinzu.";
        case "Bağlantı kurulamadı. İnternet bağlantısını kontrol edin.": return Code == "en" ? "Connection failed. Check your internet connection." : "Verbindung fehlgeschlagen. Prüfen Sie Ihre Internetverbindung.";
        // Key and translations end with a space after HTTP, ready for a status code to follow.
        case "Sunucu yanıtı: HTTP ": return Code == "en" ? "Server response: HTTP " : "Serverantwort: HTTP ";
        case "İşlem tamamlanamadı. Yeniden deneyin.": return Code == "en" ? "Operation failed. Please try again." : "Vorgang fehlgeschlagen. Bitte erneut versuchen.";
        case "Cihaz lisansını yenileyin.": return Code == "en" ? "Please renew the device license." : "Bitte die Gerätelizenz erneuern.";
        case "Katalog yükleniyor…": return Code == "en" ? "Loading catalog…" : "Katalog wird geladen…";
        case "Lisans süresi doldu.": return Code == "en" ? "The license has expired." : "Die Lizenz ist abgelaufen.";
        // Pause is the same word in English and German.
        case "Duraklat": return Code == "en" ? "Pause" : "Pause";
        case "Durdur": return Code == "en" ? "Stop" : "Stopp";
        case "Ses dili": return Code == "en" ? "Audio track" : "Tonspur";
        case "Altyazı": return Code == "en" ? "Subtitles" : "Untertitel";
        case "Ses": return Code == "en" ? "Volume" : "Lautstärke";
        case "Oynatma konumu": return Code == "en" ? "Playback position" : "Wiedergabeposition";
        case "‹ Geri": return Code == "en" ? "‹ Back" : "‹ Zurück";
        case "Yayın açılamadı.": return Code == "en" ? "Playback failed." : "Wiedergabe fehlgeschlagen.";
        case "Oynatma tamamlandı.": return Code == "en" ? "Playback finished." : "Wiedergabe beendet.";
        // Devam and Devam et are separate keys that both become Fortsetzen in German but Resume
        // and Continue in English.
        case "Devam": return Code == "en" ? "Resume" : "Fortsetzen";
        case "Tümü": return Code == "en" ? "All" : "Alle";
        case "★ Favoriler": return Code == "en" ? "★ Favorites" : "★ Favoriten";
        // The leading space is part of the key, so the text can follow a number directly, as in 12
        // items.
        case " içerik": return Code == "en" ? " items" : " Einträge";
        case "Favoriler kaydedilemedi.": return Code == "en" ? "Could not save favorites." : "Favoriten konnten nicht gespeichert werden.";
        case "Bölümler yükleniyor…": return Code == "en" ? "Loading seasons…" : "Staffeln werden geladen…";
        case "Dahili VLC oynatıcı başlatılamadı.": return Code == "en" ? "The built-in VLC player could not start." : "Der integrierte VLC-Player konnte nicht starten.";
        // Two spaces on each side of the dot; a key with single spaces would miss this case.
        case "Oynatılıyor  ·  ": return Code == "en" ? "Playing  ·  " : "Wiedergabe  ·  ";
        // The track menu uses this for the id -1 entry and the next key for its empty state.
        case "Kapalı": return Code == "en" ? "Off" : "Aus";
        case "Parça bulunamadı": return Code == "en" ? "No tracks available" : "Keine Spuren verfügbar";
        case "Geçersiz yayın adresi.": return Code == "en" ? "Invalid stream address." : "Ungültige Streamadresse.";
        case "Veri sınırı aşıldı.": return Code == "en" ? "Data limit exceeded." : "Datenlimit überschritten.";
        case "Cihaz kaydı doğrulanamadı.": return Code == "en" ? "Device registration could not be verified." : "Geräteregistrierung nicht bestätigt.";
        case "Cihaz kapalı veya lisans süresi doldu.": return Code == "en" ? "The device is blocked or the license has expired." : "Das Gerät ist gesperrt oder die Lizenz ist abgelaufen.";
        case "Sunucu adresi, kullanıcı adı ve parola gerekli.": return Code == "en" ? "Server address, username and password are required." : "Serveradresse, Benutzername und Passwort sind erforderlich.";
        case "Xtream sunucusunun adresini ve varsa portunu girin.": return Code == "en" ? "Enter the Xtream server address and port if needed." : "Geben Sie die Xtream-Serveradresse und ggf. den Port ein.";
        case "Uygulama içi kayıt için Connect Pro Device Manager 1.2.11 veya üzeri gerekli. Web portalından da ekleyebilirsiniz.": return Code == "en" ? "Saving requires Connect Pro Device Manager 1.2.11 or later. You can also use the web portal." : "Zum Speichern ist Connect Pro Device Manager 1.2.11 oder neuer erforderlich. Alternativ das Webportal verwenden.";
        case "Cihazın playlist ekleme izni yok.": return Code == "en" ? "This device cannot add playlists." : "Dieses Gerät darf keine Playlists hinzufügen.";
        case "Portal kaydı doğrulamadı. Playlist listenizi yenileyin.": return Code == "en" ? "The portal did not confirm the entry. Refresh your playlists." : "Das Portal hat den Eintrag nicht bestätigt. Bitte Playlists aktualisieren.";
        case "Xtream kataloğu okunamadı.": return Code == "en" ? "Could not read Xtream catalog." : "Xtream-Katalog konnte nicht gelesen werden.";
        case "M3U listesinde yayın bulunamadı.": return Code == "en" ? "No streams found in the M3U playlist." : "Keine Streams in der M3U-Playlist gefunden.";
        case "Playlist biçimi desteklenmiyor.": return Code == "en" ? "Unsupported playlist format." : "Nicht unterstütztes Playlistformat.";
        case "Diğer": return Code == "en" ? "Other" : "Sonstige";
        case "VLC paketi doğrulanamadı.": return Code == "en" ? "Could not verify the VLC package." : "VLC-Paket konnte nicht verifiziert werden.";
        case "VLC bileşenleri eksik.": return Code == "en" ? "VLC components are missing." : "VLC-Komponenten fehlen.";
        case "Connect Pro Player kaldırılsın mı?": return Code == "en" ? "Uninstall Connect Pro Player?" : "Connect Pro Player deinstallieren?";
        case "Önce açık Connect Pro Player penceresini kapatın ve yeniden deneyin.": return Code == "en" ? "Close Connect Pro Player first and try again." : "Schließen Sie zuerst Connect Pro Player und versuchen Sie es erneut.";
        case "Connect Pro Player kaldırıldı.": return Code == "en" ? "Connect Pro Player has been uninstalled." : "Connect Pro Player wurde deinstalliert.";
        case "Yanlış PIN": return Code == "en" ? "Incorrect PIN" : "Falsche PIN";
        case "Mevcut PIN": return Code == "en" ? "Current PIN" : "Aktuelle PIN";
        case "Yeni PIN": return Code == "en" ? "New PIN" : "Neue PIN";
        // Yeni PIN and Yeni PIN (4 rakam) are separate keys; only the exact text selects the
        // variant with the digit hint.
        case "Yeni PIN (4 rakam)": return Code == "en" ? "New PIN (4 digits)" : "Neue PIN (4 Ziffern)";
        case "Yeni PIN tekrar": return Code == "en" ? "Repeat new PIN" : "Neue PIN wiederholen";
        case "Dört eşleşen rakam girin.": return Code == "en" ? "Enter the same four digits twice." : "Geben Sie zweimal dieselben vier Ziffern ein.";
        // Contains the typographic apostrophe, as does Ebeveyn PIN’ini değiştir below.
        case "Ebeveyn PIN’i": return Code == "en" ? "Parental PIN" : "Jugendschutz-PIN";
        case "Sezon": return Code == "en" ? "Season" : "Staffel";
        case "Belirtilmedi": return Code == "en" ? "Not provided" : "Nicht angegeben";
        case "Süresiz": return Code == "en" ? "Unlimited" : "Unbegrenzt";
        case "Abonelik": return Code == "en" ? "Subscription" : "Abonnement";
        case "Abonelik bitişi": return Code == "en" ? "Subscription expiry" : "Abo-Ende";
        // No trailing separator here, unlike the prefix key Lisans bitişi · above.
        case "Lisans bitişi": return Code == "en" ? "License expiry" : "Lizenzende";
        case "PIN gerekli": return Code == "en" ? "PIN required" : "PIN erforderlich";
        case "Kilidi kaldır": return Code == "en" ? "Unlock" : "Entsperren";
        case "Kilitle": return Code == "en" ? "Lock" : "Sperren";
        case "Dil": return Code == "en" ? "Language" : "Sprache";
        case "Koyu": return Code == "en" ? "Dark" : "Dunkel";
        case "Gece mavisi": return Code == "en" ? "Midnight blue" : "Nachtblau";
        case "Mürdüm": return Code == "en" ? "Plum" : "Pflaume";
        case "Kendi resmim": return Code == "en" ? "Custom image" : "Eigenes Bild";
        case "Arka plan": return Code == "en" ? "Background" : "Hintergrund";
        case "Resim seç": return Code == "en" ? "Choose image" : "Bild auswählen";
        case "Ebeveyn PIN’ini değiştir": return Code == "en" ? "Change parental PIN" : "Jugendschutz-PIN ändern";
        case "Kaydet": return Code == "en" ? "Save" : "Speichern";
        case "Ayar kaydedilemedi.": return Code == "en" ? "Could not save setting." : "Einstellung konnte nicht gespeichert werden.";
        case "VLC kurulumu tamamlanamadı.": return Code == "en" ? "VLC installation did not complete." : "VLC-Installation nicht abgeschlossen.";
        // Any unknown key comes back unchanged, so an untranslated phrase shows in Turkish rather
        // than failing; a null key returns null.
        default: return tr;
        }
    }
}
