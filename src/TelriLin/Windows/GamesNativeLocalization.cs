/*
 * Supplies the user-facing strings for the Windows startup, update and tray surfaces, in 18
 * locales that each map the same 15 message keys. A static table holds one catalog per locale,
 * built through a positional factory so every locale gets the identical key set. Callers ask Text
 * for a key; it resolves the locale from an explicit argument, an environment override or the UI
 * culture, then passes the result through a shared normalizer. It looks the key up and fills any
 * {name} placeholders. A locale or key with no entry throws instead of quietly falling back to
 * English text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelriLin.Windows;

/// <summary>
/// Stateless apart from the read-only table below, so it can be called from any thread without
/// setup or initialization order.
/// </summary>
internal static class GamesNativeLocalization
{
    /// <summary>
    /// Outer keys are the exact tags the normalizer is expected to produce, such as "en", "nb" or
    /// "zh-Hans", and they are compared ordinally, so "EN" or "en-US" reaching the lookup would not
    /// match. Each value comes from Catalog, whose arguments are positional: the 15 strings in
    /// every row must follow Catalog's parameter order. Swapping two of them still compiles but
    /// shows the wrong text under the right key. When a key is added, every row needs a new
    /// argument, because Catalog takes no optional parameters.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Messages =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["en"] = Catalog("Quit", "TelriLin could not start", "TelriLin could not start its local desktop components. Restart the app. If the problem continues, reinstall it from the official download.", "Games could not start its local service. Restart the app. If the problem continues, reinstall it from the official download.", "Games could not open its interface. Restart the app. If the problem continues, reinstall it from the official download.", "The Games interface requires Microsoft Edge WebView2 Runtime. Run the official Games installer again to restore this component.", "TelriLin could not update", "The verified Games update could not be installed. Try again. If the problem continues, use the official download.", "The Games update request is invalid.", "TelriLin did not close before the update.", "The downloaded update does not contain the expected Games application.", "The destination Applications folder is not writable.", "{command} failed while installing the Games update.", "Open TelriLin", "Quit TelriLin"),
            ["es"] = Catalog("Salir", "TelriLin no ha podido iniciarse", "TelriLin no ha podido iniciar sus componentes locales de escritorio. Reinicia la aplicación. Si el problema continúa, vuelve a instalarla desde la descarga oficial.", "Games no ha podido iniciar su servicio local. Reinicia la aplicación. Si el problema continúa, vuelve a instalarla desde la descarga oficial.", "Games no ha podido abrir su interfaz. Reinicia la aplicación. Si el problema continúa, vuelve a instalarla desde la descarga oficial.", "La interfaz de Games necesita Microsoft Edge WebView2 Runtime. Ejecuta de nuevo el instalador oficial de Games para restaurar este componente.", "TelriLin no ha podido actualizarse", "No se ha podido instalar la actualización verificada de Games. Inténtalo de nuevo. Si el problema continúa, usa la descarga oficial.", "La solicitud de actualización de Games no es válida.", "TelriLin no se ha cerrado antes de la actualización.", "La actualización descargada no contiene la aplicación de Games esperada.", "No se puede escribir en la carpeta Aplicaciones de destino.", "{command} ha fallado durante la instalación de la actualización de Games.", "Abrir TelriLin", "Salir de TelriLin"),
            ["de"] = Catalog("Beenden", "TelriLin konnte nicht gestartet werden", "TelriLin konnte seine lokalen Desktop-Komponenten nicht starten. Starten Sie die App neu. Wenn das Problem weiterhin besteht, installieren Sie sie erneut über den offiziellen Download.", "Games konnte seinen lokalen Dienst nicht starten. Starten Sie die App neu. Wenn das Problem weiterhin besteht, installieren Sie sie erneut über den offiziellen Download.", "Games konnte seine Oberfläche nicht öffnen. Starten Sie die App neu. Wenn das Problem weiterhin besteht, installieren Sie sie erneut über den offiziellen Download.", "Die Games-Oberfläche benötigt Microsoft Edge WebView2 Runtime. Führen Sie das offizielle Games-Installationsprogramm erneut aus, um diese Komponente wiederherzustellen.", "TelriLin konnte nicht aktualisiert werden", "Das verifizierte Games-Update konnte nicht installiert werden. Versuchen Sie es erneut. Wenn das Problem weiterhin besteht, verwenden Sie den offiziellen Download.", "Die Games-Update-Anforderung ist ungültig.", "TelriLin wurde vor dem Update nicht beendet.", "Das heruntergeladene Update enthält nicht die erwartete Games-App.", "Der Zielordner „Programme“ ist nicht beschreibbar.", "{command} ist beim Installieren des Games-Updates fehlgeschlagen.", "TelriLin öffnen", "TelriLin beenden"),
            ["fr"] = Catalog("Quitter", "TelriLin n’a pas pu démarrer", "TelriLin n’a pas pu démarrer ses composants de bureau locaux. Redémarrez l’application. Si le problème persiste, réinstallez-la depuis le téléchargement officiel.", "Games n’a pas pu démarrer son service local. Redémarrez l’application. Si le problème persiste, réinstallez-la depuis le téléchargement officiel.", "Games n’a pas pu ouvrir son interface. Redémarrez l’application. Si le problème persiste, réinstallez-la depuis le téléchargement officiel.", "L’interface Games nécessite Microsoft Edge WebView2 Runtime. Relancez le programme d’installation officiel de Games pour restaurer ce composant.", "TelriLin n’a pas pu être mis à jour", "La mise à jour Games vérifiée n’a pas pu être installée. Réessayez. Si le problème persiste, utilisez le téléchargement officiel.", "La demande de mise à jour de Games n’est pas valide.", "TelriLin ne s’est pas fermé avant la mise à jour.", "La mise à jour téléchargée ne contient pas l’application Games attendue.", "Le dossier Applications de destination n’est pas accessible en écriture.", "Échec de {command} pendant l’installation de la mise à jour Games.", "Ouvrir TelriLin", "Quitter TelriLin"),
            ["it"] = Catalog("Esci", "Impossibile avviare TelriLin", "Non è stato possibile avviare i componenti desktop locali di TelriLin. Riavvia l’app. Se il problema persiste, reinstallala dal download ufficiale.", "Games non ha potuto avviare il servizio locale. Riavvia l’app. Se il problema persiste, reinstallala dal download ufficiale.", "Games non ha potuto aprire l’interfaccia. Riavvia l’app. Se il problema persiste, reinstallala dal download ufficiale.", "L’interfaccia di Games richiede Microsoft Edge WebView2 Runtime. Esegui di nuovo il programma di installazione ufficiale di Games per ripristinare questo componente.", "Impossibile aggiornare TelriLin", "Non è stato possibile installare l’aggiornamento Games verificato. Riprova. Se il problema persiste, usa il download ufficiale.", "La richiesta di aggiornamento di Games non è valida.", "TelriLin non è stata chiusa prima dell’aggiornamento.", "L’aggiornamento scaricato non contiene l’applicazione Games prevista.", "Non è possibile scrivere nella cartella Applicazioni di destinazione.", "{command} non è riuscito durante l’installazione dell’aggiornamento Games.", "Apri TelriLin", "Esci da TelriLin"),
            ["pt"] = Catalog("Sair", "Não foi possível iniciar o TelriLin", "Não foi possível iniciar os componentes locais do TelriLin para computador. Reinicie a aplicação. Se o problema persistir, reinstale-a a partir da transferência oficial.", "O Games não conseguiu iniciar o serviço local. Reinicie a aplicação. Se o problema persistir, reinstale-a a partir da transferência oficial.", "O Games não conseguiu abrir a interface. Reinicie a aplicação. Se o problema persistir, reinstale-a a partir da transferência oficial.", "A interface do Games necessita do Microsoft Edge WebView2 Runtime. Execute novamente o instalador oficial do Games para restaurar este componente.", "Não foi possível atualizar o TelriLin", "Não foi possível instalar a atualização verificada do Games. Tente novamente. Se o problema persistir, utilize a transferência oficial.", "O pedido de atualização do Games não é válido.", "O TelriLin não foi encerrado antes da atualização.", "A atualização transferida não contém a aplicação Games esperada.", "Não é possível escrever na pasta Aplicações de destino.", "O comando {command} falhou durante a instalação da atualização do Games.", "Abrir TelriLin", "Sair do TelriLin"),
            ["nl"] = Catalog("Afsluiten", "TelriLin kan niet worden gestart", "TelriLin kan de lokale desktoponderdelen niet starten. Start de app opnieuw. Als het probleem blijft optreden, installeer de app dan opnieuw via de officiële download.", "Games kon de lokale service niet starten. Start de app opnieuw. Als het probleem blijft optreden, installeer de app dan opnieuw via de officiële download.", "Games kon de interface niet openen. Start de app opnieuw. Als het probleem blijft optreden, installeer de app dan opnieuw via de officiële download.", "De Games-interface vereist Microsoft Edge WebView2 Runtime. Voer het officiële Games-installatieprogramma opnieuw uit om dit onderdeel te herstellen.", "TelriLin kan niet worden bijgewerkt", "De geverifieerde Games-update kan niet worden geïnstalleerd. Probeer het opnieuw. Als het probleem blijft optreden, gebruik dan de officiële download.", "Het Games-updateverzoek is ongeldig.", "TelriLin is niet afgesloten vóór de update.", "De gedownloade update bevat niet de verwachte Games-app.", "Er kan niet naar de doelmap Programma’s worden geschreven.", "{command} is mislukt tijdens de installatie van de Games-update.", "TelriLin openen", "TelriLin afsluiten"),
            ["nb"] = Catalog("Avslutt", "TelriLin kunne ikke startes", "TelriLin kunne ikke starte de lokale skrivebordskomponentene. Start appen på nytt. Hvis problemet vedvarer, installerer du appen på nytt fra den offisielle nedlastingen.", "Games kunne ikke starte den lokale tjenesten. Start appen på nytt. Hvis problemet vedvarer, installer den på nytt fra den offisielle nedlastingen.", "Games kunne ikke åpne grensesnittet. Start appen på nytt. Hvis problemet vedvarer, installer den på nytt fra den offisielle nedlastingen.", "Games-grensesnittet krever Microsoft Edge WebView2 Runtime. Kjør det offisielle installasjonsprogrammet for Games på nytt for å gjenopprette denne komponenten.", "TelriLin kunne ikke oppdateres", "Den verifiserte Games-oppdateringen kunne ikke installeres. Prøv på nytt. Hvis problemet vedvarer, bruker du den offisielle nedlastingen.", "Forespørselen om Games-oppdatering er ugyldig.", "TelriLin ble ikke avsluttet før oppdateringen.", "Den nedlastede oppdateringen inneholder ikke den forventede Games-appen.", "Det kan ikke skrives til målmappen Programmer.", "{command} mislyktes under installasjonen av Games-oppdateringen.", "Åpne TelriLin", "Avslutt TelriLin"),
            ["sv"] = Catalog("Avsluta", "TelriLin kunde inte startas", "TelriLin kunde inte starta de lokala skrivbordskomponenterna. Starta om appen. Om problemet kvarstår installerar du om appen från den officiella nedladdningen.", "Games kunde inte starta sin lokala tjänst. Starta om appen. Om problemet kvarstår, installera om den via den officiella nedladdningen.", "Games kunde inte öppna sitt gränssnitt. Starta om appen. Om problemet kvarstår, installera om den via den officiella nedladdningen.", "Games-gränssnittet kräver Microsoft Edge WebView2 Runtime. Kör det officiella installationsprogrammet för Games igen för att återställa denna komponent.", "TelriLin kunde inte uppdateras", "Den verifierade Games-uppdateringen kunde inte installeras. Försök igen. Om problemet kvarstår använder du den officiella nedladdningen.", "Begäran om Games-uppdatering är ogiltig.", "TelriLin stängdes inte före uppdateringen.", "Den hämtade uppdateringen innehåller inte den förväntade Games-appen.", "Det går inte att skriva till målmappen Program.", "{command} misslyckades under installationen av Games-uppdateringen.", "Öppna TelriLin", "Avsluta TelriLin"),
            ["da"] = Catalog("Afslut", "TelriLin kunne ikke starte", "TelriLin kunne ikke starte de lokale skrivebordskomponenter. Genstart appen. Hvis problemet fortsætter, skal du geninstallere appen fra den officielle download.", "Games kunne ikke starte sin lokale tjeneste. Genstart appen. Hvis problemet fortsætter, skal du geninstallere den fra den officielle download.", "Games kunne ikke åbne sin brugerflade. Genstart appen. Hvis problemet fortsætter, skal du geninstallere den fra den officielle download.", "Games-brugerfladen kræver Microsoft Edge WebView2 Runtime. Kør det officielle installationsprogram til Games igen for at gendanne denne komponent.", "TelriLin kunne ikke opdateres", "Den verificerede Games-opdatering kunne ikke installeres. Prøv igen. Hvis problemet fortsætter, skal du bruge den officielle download.", "Anmodningen om Games-opdatering er ugyldig.", "TelriLin blev ikke lukket før opdateringen.", "Den downloadede opdatering indeholder ikke den forventede Games-app.", "Der kan ikke skrives til destinationsmappen Programmer.", "{command} mislykkedes under installationen af Games-opdateringen.", "Åbn TelriLin", "Afslut TelriLin"),
            ["fi"] = Catalog("Lopeta", "TelriLin ei käynnistynyt", "TelriLin ei voinut käynnistää paikallisia työpöytäkomponenttejaan. Käynnistä sovellus uudelleen. Jos ongelma jatkuu, asenna sovellus uudelleen virallisesta latauksesta.", "Games ei voinut käynnistää paikallista palveluaan. Käynnistä sovellus uudelleen. Jos ongelma jatkuu, asenna se uudelleen virallisesta latauksesta.", "Games ei voinut avata käyttöliittymäänsä. Käynnistä sovellus uudelleen. Jos ongelma jatkuu, asenna se uudelleen virallisesta latauksesta.", "Games-käyttöliittymä tarvitsee Microsoft Edge WebView2 Runtimen. Palauta tämä osa suorittamalla Gamesin virallinen asennusohjelma uudelleen.", "SyriVio Gamesia ei voitu päivittää", "Vahvistettua Games-päivitystä ei voitu asentaa. Yritä uudelleen. Jos ongelma jatkuu, käytä virallista latausta.", "Games-päivityspyyntö on virheellinen.", "TelriLin ei sulkeutunut ennen päivitystä.", "Ladattu päivitys ei sisällä odotettua Games-sovellusta.", "Kohteena olevaan Ohjelmat-kansioon ei voi kirjoittaa.", "{command} epäonnistui Games-päivityksen asennuksen aikana.", "Avaa TelriLin", "Lopeta TelriLin"),
            ["cs"] = Catalog("Ukončit", "TelriLin se nepodařilo spustit", "Nepodařilo se spustit místní desktopové součásti aplikace TelriLin. Restartujte aplikaci. Pokud problém přetrvá, nainstalujte ji znovu z oficiálního zdroje.", "Games nemohl spustit místní službu. Restartujte aplikaci. Pokud problém přetrvává, nainstalujte ji znovu z oficiálního zdroje.", "Games nemohl otevřít své rozhraní. Restartujte aplikaci. Pokud problém přetrvává, nainstalujte ji znovu z oficiálního zdroje.", "Rozhraní Games vyžaduje Microsoft Edge WebView2 Runtime. Spusťte znovu oficiální instalační program Games a obnovte tuto součást.", "TelriLin se nepodařilo aktualizovat", "Ověřenou aktualizaci Games se nepodařilo nainstalovat. Zkuste to znovu. Pokud problém přetrvá, použijte oficiální stažení.", "Požadavek na aktualizaci Games není platný.", "TelriLin se před aktualizací neukončila.", "Stažená aktualizace neobsahuje očekávanou aplikaci Games.", "Do cílové složky Aplikace nelze zapisovat.", "Příkaz {command} při instalaci aktualizace Games selhal.", "Otevřít TelriLin", "Ukončit TelriLin"),
            ["tr"] = Catalog("Çık", "TelriLin başlatılamadı", "TelriLin yerel masaüstü bileşenlerini başlatamadı. Uygulamayı yeniden başlatın. Sorun devam ederse uygulamayı resmî indirme üzerinden yeniden yükleyin.", "Games yerel hizmetini başlatamadı. Uygulamayı yeniden başlatın. Sorun devam ederse resmi indirme kaynağından yeniden yükleyin.", "Games arayüzünü açamadı. Uygulamayı yeniden başlatın. Sorun devam ederse resmi indirme kaynağından yeniden yükleyin.", "Games arayüzü Microsoft Edge WebView2 Runtime gerektirir. Bu bileşeni geri yüklemek için resmi Games yükleyicisini yeniden çalıştırın.", "TelriLin güncellenemedi", "Doğrulanmış Games güncellemesi yüklenemedi. Yeniden deneyin. Sorun devam ederse resmî indirmeyi kullanın.", "Games güncelleme isteği geçersiz.", "TelriLin güncellemeden önce kapanmadı.", "İndirilen güncelleme beklenen Games uygulamasını içermiyor.", "Hedef Uygulamalar klasörüne yazılamıyor.", "Games güncellemesi yüklenirken {command} başarısız oldu.", "TelriLin uygulamasını aç", "TelriLin uygulamasından çık"),
            ["ru"] = Catalog("Выйти", "Не удалось запустить TelriLin", "Не удалось запустить локальные компоненты TelriLin. Перезапустите приложение. Если проблема повторится, переустановите его, используя официальную загрузку.", "Games не удалось запустить локальную службу. Перезапустите приложение. Если проблема сохраняется, переустановите его из официального источника.", "Games не удалось открыть интерфейс. Перезапустите приложение. Если проблема сохраняется, переустановите его из официального источника.", "Для интерфейса Games требуется Microsoft Edge WebView2 Runtime. Повторно запустите официальный установщик Games, чтобы восстановить этот компонент.", "Не удалось обновить TelriLin", "Не удалось установить проверенное обновление Games. Повторите попытку. Если проблема сохранится, используйте официальную загрузку.", "Недопустимый запрос на обновление Games.", "TelriLin не завершила работу перед обновлением.", "Загруженное обновление не содержит ожидаемого приложения Games.", "Нет доступа на запись в целевую папку «Программы».", "Сбой команды {command} при установке обновления Games.", "Открыть TelriLin", "Выйти из TelriLin"),
            ["ja"] = Catalog("終了", "TelriLin を起動できませんでした", "TelriLin のローカルデスクトップコンポーネントを起動できませんでした。アプリを再起動してください。問題が続く場合は、公式ダウンロードから再インストールしてください。", "Games のローカルサービスを起動できませんでした。アプリを再起動してください。問題が続く場合は、公式サイトからダウンロードして再インストールしてください。", "Games の画面を開けませんでした。アプリを再起動してください。問題が続く場合は、公式サイトからダウンロードして再インストールしてください。", "Games の画面を表示するには Microsoft Edge WebView2 Runtime が必要です。Games の公式インストーラーをもう一度実行して、このコンポーネントを復元してください。", "TelriLin をアップデートできませんでした", "検証済みの Games アップデートをインストールできませんでした。もう一度お試しください。問題が続く場合は、公式ダウンロードを使用してください。", "Games のアップデート要求が無効です。", "アップデート前に TelriLin が終了しませんでした。", "ダウンロードしたアップデートに、想定される Games アプリケーションが含まれていません。", "インストール先の「アプリケーション」フォルダに書き込めません。", "Games アップデートのインストール中に {command} が失敗しました。", "SyriVio Gamesを開く", "SyriVio Gamesを終了"),
            ["ko"] = Catalog("종료", "SyriVio Games를 시작할 수 없습니다", "SyriVio Games의 로컬 데스크톱 구성 요소를 시작할 수 없습니다. 앱을 다시 시작하세요. 문제가 계속되면 공식 다운로드를 사용해 앱을 다시 설치하세요.", "Games의 로컬 서비스를 시작하지 못했습니다. 앱을 다시 시작하세요. 문제가 계속되면 공식 다운로드를 통해 다시 설치하세요.", "Games의 인터페이스를 열지 못했습니다. 앱을 다시 시작하세요. 문제가 계속되면 공식 다운로드를 통해 다시 설치하세요.", "Games 인터페이스에는 Microsoft Edge WebView2 Runtime이 필요합니다. 이 구성 요소를 복원하려면 Games 공식 설치 프로그램을 다시 실행하세요.", "SyriVio Games를 업데이트할 수 없습니다", "검증된 Games 업데이트를 설치할 수 없습니다. 다시 시도하세요. 문제가 계속되면 공식 다운로드를 사용하세요.", "Games 업데이트 요청이 올바르지 않습니다.", "업데이트를 시작하기 전에 SyriVio Games가 종료되지 않았습니다.", "다운로드한 업데이트에 필요한 Games 애플리케이션이 없습니다.", "대상 응용 프로그램 폴더에 쓸 수 없습니다.", "Games 업데이트 설치 중 {command} 실행에 실패했습니다.", "TelriLin 열기", "TelriLin 종료"),
            ["zh-Hans"] = Catalog("退出", "无法启动 TelriLin", "TelriLin 无法启动本地桌面组件。请重新启动应用。如果问题仍然存在，请通过官方下载重新安装。", "Games 无法启动本地服务。请重启应用。如果问题仍然存在，请通过官方下载重新安装。", "Games 无法打开界面。请重启应用。如果问题仍然存在，请通过官方下载重新安装。", "Games 界面需要 Microsoft Edge WebView2 Runtime。请重新运行 Games 官方安装程序以恢复此组件。", "无法更新 TelriLin", "无法安装经验证的 Games 更新。请重试。如果问题仍然存在，请使用官方下载。", "Games 更新请求无效。", "TelriLin 未在更新前关闭。", "下载的更新不包含预期的 Games 应用程序。", "无法写入目标“应用程序”文件夹。", "安装 Games 更新时 {command} 失败。", "打开 TelriLin", "退出 TelriLin"),
            ["zh-Hant"] = Catalog("結束", "無法啟動 TelriLin", "TelriLin 無法啟動本機桌面元件。請重新啟動應用程式。如果問題持續發生，請透過官方下載重新安裝。", "Games 無法啟動本機服務。請重新啟動應用程式。如果問題持續發生，請透過官方下載重新安裝。", "Games 無法開啟介面。請重新啟動應用程式。如果問題持續發生，請透過官方下載重新安裝。", "Games 介面需要 Microsoft Edge WebView2 Runtime。請重新執行 Games 官方安裝程式以還原此元件。", "無法更新 TelriLin", "無法安裝通過驗證的 Games 更新。請再試一次。如果問題持續發生，請使用官方下載。", "Games 更新要求無效。", "TelriLin 未在更新前關閉。", "下載的更新不含預期的 Games 應用程式。", "無法寫入目標「應用程式」資料夾。", "安裝 Games 更新時，{command} 執行失敗。", "開啟 TelriLin", "結束 TelriLin"),
        };

    /// <summary>
    /// Expression-bodied, so it is re-evaluated on every read: a change to TELRILIN_LOCALE or to
    /// the thread's CurrentUICulture affects the next call, and nothing is cached. The override
    /// wins only when it is set to something other than whitespace; an unset, empty or blank value
    /// falls through to CurrentUICulture.Name, which is per thread. For example,
    /// TELRILIN_LOCALE="de" with a French UI culture yields the normalized form of "de". With the
    /// variable unset, the culture name "fr-FR" is passed on, and whatever the normalizer returns
    /// for it is used.
    /// </summary>
    internal static string CurrentLocale => NormalizeLocale(Environment.GetEnvironmentVariable("TELRILIN_LOCALE")
        is { } localeOverride && !string.IsNullOrWhiteSpace(localeOverride) ? localeOverride : System.Globalization.CultureInfo.CurrentUICulture.Name);

    /// <summary>
    /// Returns the text for one message key, with optional placeholder substitution and an optional
    /// explicit locale. Keys are the dotted names assigned in Catalog, such as "startup.title" or
    /// "updater.commandFailed", and are matched ordinally, so case matters. Omitting the locale
    /// means the current one, read through CurrentLocale at call time rather than once at startup.
    /// </summary>
    internal static string Text(string key, IReadOnlyDictionary<string, string>? replacements = null, string? locale = null)
    {
        // An explicit locale goes through the same normalization as the ambient one, so callers
        // may pass raw culture names; a null-returning normalization ends at "en" either way.
        string normalized = locale is null ? CurrentLocale : NormalizeLocale(locale);
        // Both lookups must succeed. An unknown locale and a known locale lacking the key are
        // handled identically, and neither falls back to the English catalog. Because every
        // catalog is built by Catalog with the same keys, in practice a miss means either a
        // misspelled key or a normalized tag outside the 18 table entries.
        if (!Messages.TryGetValue(normalized, out var catalog) || !catalog.TryGetValue(key, out var value))
        {
            // The message joins the normalized locale and the key with a colon, for example
            // "Missing native Games localization: de:startup.titel", so the log shows which side
            // of the lookup failed. Callers showing startup or update errors through this method
            // get an exception here instead of a blank dialog.
            throw new InvalidOperationException("Missing native Games localization: " + normalized + ":" + key);
        }

        // With no replacements, any placeholder such as {command} is returned verbatim, braces
        // included.
        if (replacements is not null)
        {
            // Replacements run in ordinal key order, so the result does not depend on the
            // dictionary's enumeration order. That matters only when a replacement value itself
            // contains a placeholder. With {"a": "{b}", "b": "x"}, the text "{a}" becomes "{b}"
            // and then "x", because "a" sorts before "b". With the keys reversed in meaning, a
            // value inserted later is left unexpanded.
            foreach (var replacement in replacements.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
            {
                // Each key is wrapped in literal braces, so the key "command" matches only
                // "{command}" and never a bare "command" elsewhere in the sentence. Ordinal
                // comparison makes the match exact and case-sensitive, independent of the current
                // culture. Every occurrence is replaced, and a key with no matching placeholder
                // leaves the text unchanged. Example: updater.commandFailed in "en" with
                // {"command": "copy"} gives "copy failed while installing the Games update."
                value = value.Replace("{" + replacement.Key + "}", replacement.Value, StringComparison.Ordinal);
            }
        }

        // The returned string is the catalog entry itself or a new string from Replace; the shared
        // table is never modified.
        return value;
    }

    /// <summary>
    /// Turns one locale's 15 positional strings into its key-to-text map, which is how every
    /// catalog ends up with the same key set. Parameter order defines which string a row's
    /// arguments land on. Reordering or inserting a parameter shifts the meaning of every existing
    /// call in the Messages table, so all rows must be updated together.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Catalog(
        string commonQuit,
        string startupTitle,
        string startupDetail,
        string startupServiceDetail,
        string startupWebViewDetail,
        string startupWebViewRuntimeDetail,
        string updateTitle,
        string updateDetail,
        string updaterInvalidRequest,
        string updaterParentDidNotExit,
        string updaterInvalidApplication,
        string updaterDestinationUnavailable,
        string updaterCommandFailed,
        string desktopOpen,
        string desktopQuit)
    {
        // Each catalog gets a fresh dictionary with ordinal key comparison, matching the exact-key
        // lookup in Text. The return type is read-only, so callers cannot add or overwrite entries
        // through the reference they receive. Keys are grouped by dotted prefix: common, startup,
        // update, updater and desktop.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["common.quit"] = commonQuit,
            ["startup.title"] = startupTitle,
            ["startup.detail"] = startupDetail,
            ["startup.serviceDetail"] = startupServiceDetail,
            ["startup.webViewDetail"] = startupWebViewDetail,
            ["startup.webViewRuntimeDetail"] = startupWebViewRuntimeDetail,
            ["update.title"] = updateTitle,
            ["update.detail"] = updateDetail,
            ["updater.invalidRequest"] = updaterInvalidRequest,
            ["updater.parentDidNotExit"] = updaterParentDidNotExit,
            ["updater.invalidApplication"] = updaterInvalidApplication,
            ["updater.destinationUnavailable"] = updaterDestinationUnavailable,
            ["updater.commandFailed"] = updaterCommandFailed,
            ["desktop.open"] = desktopOpen,
            ["desktop.quit"] = desktopQuit,
        };
    }

    /// <summary>
    /// Every locale string, whether from the override, the UI culture or a caller, goes through
    /// here before touching the table. Its output must equal one of the Messages keys exactly for
    /// the lookup in Text to succeed.
    /// </summary>
    private static string NormalizeLocale(string raw)
    {
        // A null result from the shared normalizer becomes "en", so a value it rejects still
        // resolves to the English catalog instead of throwing. A non-null result outside the
        // table's 18 tags is passed through unchanged and makes Text throw.
        return SyriVio.Common.Windows.LocaleTags.Normalize(raw) ?? "en";
    }
}
