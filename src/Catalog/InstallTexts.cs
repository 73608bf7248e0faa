/*
 * Holds the texts of the self-install prompt (a title, a yes/no question and a failure notice) for
 * each supported UI language, in a static table keyed by language code. For reduces a language tag
 * to its primary part by treating null as empty, cutting at the first hyphen and lowercasing, then
 * looks that key up. A missing key falls back to the English entry, so "pt-BR" yields the "pt"
 * texts, "zh-Hans" the "zh" texts, and "" or "ko" the English ones. SelfInstall.OfferIfNeeded
 * fills the question's {0} with the product's display name and {1} with its install folder, then
 * shows it in a Windows message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EyeSuite.Core.Catalog;

/// <summary>
/// Texts of the self-install question, one set per available UI language.
/// Pure data so it can be tested without any UI; falls back to English.
/// </summary>
public sealed record InstallTexts(string Title, string Question, string Failed)
{
    /// <summary>
    /// For lowercases the key before the lookup, and this dictionary uses the default
    /// case-sensitive comparer, so every key must be lowercase to be found. The "en" entry must
    /// stay, because For reads All["en"] directly on a miss and would throw KeyNotFoundException
    /// without it. Each Question uses {0} twice and {1} once and goes through string.Format, so a
    /// literal brace in a new text must be doubled or formatting throws. The \n breaks become line
    /// breaks in the message box. Failed has no placeholders and is shown unformatted.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, InstallTexts> All = new Dictionary<string, InstallTexts>
    {
        ["de"] = new("Installieren",
            "{0} jetzt nach\n{1}\ninstallieren und Verknüpfungen auf dem Desktop und im Startmenü anlegen?\n\nEinmalig sind Administratorrechte nötig. Updates laufen danach ohne weitere Abfrage.\nBei „Nein“ läuft {0} weiter von hier.",
            "Die Installation ist nicht gelungen. Das Programm läuft weiter von seinem jetzigen Ort."),
        ["en"] = new("Install",
            "Install {0} to\n{1}\nand create shortcuts on the desktop and in the Start menu?\n\nAdministrator rights are needed once. Updates will then run without further prompts.\nIf you choose “No”, {0} keeps running from here.",
            "Installation failed. The program keeps running from its current location."),
        ["ar"] = new("تثبيت",
            "هل تريد تثبيت {0} في\n{1}\nوإنشاء اختصارات على سطح المكتب وفي قائمة ابدأ؟\n\nيلزم الحصول على صلاحيات المسؤول مرة واحدة فقط. بعد ذلك تتم التحديثات دون أي طلب إضافي.\nعند اختيار „لا“ يستمر {0} في العمل من هنا.",
            "فشل التثبيت. يستمر البرنامج في العمل من موقعه الحالي."),
        ["cs"] = new("Instalace",
            "Nainstalovat {0} do\n{1}\na vytvořit zástupce na ploše a v nabídce Start?\n\nJednorázově jsou potřeba oprávnění správce. Aktualizace pak proběhnou bez dalšího dotazu.\nPři volbě „Ne“ poběží {0} dál z tohoto místa.",
            "Instalace se nezdařila. Program poběží dál ze svého současného umístění."),
        ["da"] = new("Installér",
            "Installér {0} i\n{1}\nog opret genveje på skrivebordet og i menuen Start?\n\nAdministratorrettigheder kræves én gang. Opdateringer kører derefter uden yderligere spørgsmål.\nVed „Nej“ kører {0} videre herfra.",
            "Installationen mislykkedes. Programmet kører videre fra den nuværende placering."),
        ["el"] = new("Εγκατάσταση",
            "Εγκατάσταση του {0} στο\n{1}\nκαι δημιουργία συντομεύσεων στην επιφάνεια εργασίας και στο μενού Έναρξη;\n\nΑπαιτούνται δικαιώματα διαχειριστή μία φορά. Οι ενημερώσεις θα γίνονται στη συνέχεια χωρίς επιπλέον ερώτηση.\nΜε „Όχι“ το {0} συνεχίζει να εκτελείται από εδώ.",
            "Η εγκατάσταση απέτυχε. Το πρόγραμμα συνεχίζει να εκτελείται από την τρέχουσα θέση του."),
        ["es"] = new("Instalar",
            "¿Instalar {0} en\n{1}\ny crear accesos directos en el escritorio y en el menú Inicio?\n\nSe necesitan derechos de administrador una sola vez. Después, las actualizaciones se realizan sin más preguntas.\nSi elige «No», {0} seguirá ejecutándose desde aquí.",
            "La instalación no se ha completado. El programa sigue ejecutándose desde su ubicación actual."),
        ["fi"] = new("Asenna",
            "Asennetaanko {0} kansioon\n{1}\nja luodaanko pikakuvakkeet työpöydälle ja Käynnistä-valikkoon?\n\nJärjestelmänvalvojan oikeudet tarvitaan kerran. Päivitykset toimivat sen jälkeen ilman lisäkyselyjä.\nJos valitset „Ei“, {0} toimii edelleen tästä sijainnista.",
            "Asennus epäonnistui. Ohjelma toimii edelleen nykyisestä sijainnistaan."),
        ["fr"] = new("Installer",
            "Installer {0} dans\n{1}\net créer des raccourcis sur le Bureau et dans le menu Démarrer ?\n\nDes droits d’administrateur sont nécessaires une seule fois. Les mises à jour se feront ensuite sans autre demande.\nSi vous choisissez « Non », {0} continue de fonctionner depuis cet emplacement.",
            "L’installation a échoué. Le programme continue de fonctionner depuis son emplacement actuel."),
        ["it"] = new("Installa",
            "Installare {0} in\n{1}\ne creare collegamenti sul desktop e nel menu Start?\n\nI diritti di amministratore servono una sola volta. In seguito gli aggiornamenti avvengono senza ulteriori richieste.\nScegliendo «No», {0} continua a funzionare da qui.",
            "Installazione non riuscita. Il programma continua a funzionare dalla posizione attuale."),
        ["ja"] = new("インストール",
            "{0} を\n{1}\nにインストールし、デスクトップとスタート メニューにショートカットを作成しますか？\n\n管理者権限は一度だけ必要です。以降の更新は確認なしで行われます。\n「いいえ」を選ぶと、{0} は現在の場所から引き続き動作します。",
            "インストールできませんでした。プログラムは現在の場所から引き続き動作します。"),
        ["ms"] = new("Pasang",
            "Pasang {0} ke\n{1}\ndan cipta pintasan pada desktop dan dalam menu Mula?\n\nHak pentadbir diperlukan sekali sahaja. Selepas itu kemas kini berjalan tanpa pertanyaan lagi.\nJika anda memilih “Tidak”, {0} terus berjalan dari sini.",
            "Pemasangan gagal. Program terus berjalan dari lokasi semasanya."),
        ["nl"] = new("Installeren",
            "{0} installeren in\n{1}\nen snelkoppelingen maken op het bureaublad en in het Startmenu?\n\nEenmalig zijn beheerdersrechten nodig. Updates verlopen daarna zonder verdere vraag.\nBij „Nee“ blijft {0} vanaf hier werken.",
            "De installatie is mislukt. Het programma blijft vanaf de huidige locatie werken."),
        ["pl"] = new("Instalacja",
            "Zainstalować {0} w\n{1}\ni utworzyć skróty na pulpicie oraz w menu Start?\n\nUprawnienia administratora są potrzebne jednorazowo. Aktualizacje będą potem przebiegać bez dalszych pytań.\nPo wybraniu „Nie” {0} będzie dalej działać z tego miejsca.",
            "Instalacja nie powiodła się. Program nadal działa ze swojej obecnej lokalizacji."),
        ["pt"] = new("Instalar",
            "Instalar {0} em\n{1}\ne criar atalhos no ambiente de trabalho e no menu Iniciar?\n\nSão necessários direitos de administrador apenas uma vez. Depois, as atualizações decorrem sem mais perguntas.\nSe escolher «Não», {0} continua a funcionar a partir daqui.",
            "A instalação falhou. O programa continua a funcionar a partir da localização atual."),
        ["ro"] = new("Instalare",
            "Instalați {0} în\n{1}\nși creați comenzi rapide pe desktop și în meniul Start?\n\nDrepturile de administrator sunt necesare o singură dată. Actualizările vor rula apoi fără alte întrebări.\nDacă alegeți „Nu”, {0} continuă să ruleze de aici.",
            "Instalarea a eșuat. Programul continuă să ruleze din locația actuală."),
        ["sv"] = new("Installera",
            "Installera {0} i\n{1}\noch skapa genvägar på skrivbordet och i Start-menyn?\n\nAdministratörsbehörighet krävs en gång. Uppdateringar sker sedan utan fler frågor.\nOm du väljer ”Nej” fortsätter {0} att köras härifrån.",
            "Installationen misslyckades. Programmet fortsätter att köras från sin nuvarande plats."),
        ["tr"] = new("Yükle",
            "{0} şuraya yüklensin mi:\n{1}\nMasaüstünde ve Başlat menüsünde kısayollar oluşturulsun mu?\n\nYönetici hakları yalnızca bir kez gerekir. Güncellemeler daha sonra ek soru sorulmadan çalışır.\n„Hayır“ seçilirse {0} buradan çalışmaya devam eder.",
            "Yükleme başarısız oldu. Program mevcut konumundan çalışmaya devam ediyor."),
        ["zh"] = new("安装",
            "是否将 {0} 安装到\n{1}\n并在桌面和开始菜单中创建快捷方式？\n\n只需一次管理员权限。之后的更新将无需再次确认。\n选择“否”时，{0} 将继续从当前位置运行。",
            "安装失败。程序将继续从当前位置运行。"),
    };

    /// <summary>The texts for a language, falling back to English.</summary>
    public static InstallTexts For(string lang) =>
        All.TryGetValue((lang ?? "").Split('-')[0].ToLowerInvariant(), out var t) ? t : All["en"];
}
