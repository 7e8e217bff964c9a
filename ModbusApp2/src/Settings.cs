/*
 * Keeps application settings in the executable's configuration file and turns English interface
 * text into Czech. SetSetting writes a key to appSettings and refreshes that section, so
 * GetSetting, which reads through ConfigurationManager, sees the new value. Translate looks
 * phrases up in a fixed English-to-Czech table. It uses the shared static language field to decide
 * whether to translate at all, so every caller in the process follows one language setting. The
 * parity and stop bit maps give display text for numeric codes, and that text can then be passed
 * through Translate.
 */
using ModbusDriver2;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Linq.Expressions;

namespace ModbusApp2
{
    /// <summary>
    /// All members are static, so the language flag and both maps are process-wide state shared by
    /// every caller.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Remove followed by Add replaces the key whether or not it existed. RefreshSection makes
        /// the next GetSetting read the saved value rather than the cached one. A failure throws
        /// instead of returning false.
        /// </summary>
        public static bool SetSetting(String Key, String Value)
        {
            // ConfigurationUserLevel.None opens the configuration file that belongs to the running
            // executable, not a per-user file.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // Removing a key that is absent does nothing, so the first SetSetting for a new key
            // also works.
            config.AppSettings.Settings.Remove(Key);
            var kvElem = new KeyValueConfigurationElement(Key, Value);
            config.AppSettings.Settings.Add(kvElem);
            // ConfigurationSaveMode.Modified writes only the properties that changed, so other
            // settings in the file stay as they are.
            config.Save(ConfigurationSaveMode.Modified);

            ConfigurationManager.RefreshSection("appSettings");
            // Errors surface as exceptions before this point, so callers cannot learn anything
            // from the returned value.
            return true;
        }

        /// <summary>
        /// This static flag is read on every Translate call, so changing it affects text built
        /// afterwards, not text already shown.
        /// </summary>
        public static Language language = Language.En;

        /// <summary>
        /// Maps numeric parity and stop bit codes to display strings, for example parity 2 gives
        /// "Even", which Translate can then turn into Czech.
        /// </summary>
        internal static Dictionary<int, string> parityToString = new Dictionary<int, string>() { { 0, "None" }, { 1, "Odd" }, { 2, "Even" } };
        /// <summary>
        /// Keys 1 and 2 map to the same digits as text, and Translate has no entries for "1" or
        /// "2", so stop bit text is shown unchanged in both languages.
        /// </summary>
        internal static Dictionary<int, string> stopbitsToString = new Dictionary<int, string>() { { 1, "1" }, { 2, "2" } };


        /// <summary>
        /// The whole dictionary is rebuilt on every call. Lookup is an exact, case-sensitive key
        /// match, and a phrase without an entry comes back unchanged.
        /// </summary>
        internal static string Translate(string phrase)
        {
            // Entries are set through the indexer, so a key written twice keeps the later value
            // instead of throwing as Add would. The table is built even when language is En,
            // although that branch never reads it.
            Dictionary<string, string> map = new Dictionary<string, string>();
            
            // direction
            map["Direction unrecognizable"] = "Směr neurčitelný";

            // hexFormatted
            map["Data is not in correct format"] = "Data nejsou ve správném formátu";

            // parseHexpairs
            map["2-digit HEX bytes without prefix. Whitespaces are ignored"] = "2-číslicové HEX bajty bez předpony. Bílé znaky jsou ignorovány";

            // hexExecution
            map["Data to send"] = "Data k odeslání";
            
            // PayloadPrimitiveTypes
            map["Raw data"] = "Surová data";
            // Keys must match the caller's text exactly, including trailing spaces and embedded
            // newlines, or the lookup misses.
            map["Raw payload"] = "Surový obsah";
            map["Interpreted payload"] = "Interpretovaný obsah";
            map["Inferred frame direction"] = "Odvozený směr rámce";

            // MainWindow
            map["from"] = "od";
            // These short keys are lowercase, and lookup is case-sensitive, so Translate("To") or
            // Translate("From") returns the English word.
            map["to"] = "do";
            map["Bus diagnostics"] = "Diagnostika sběrnice";
            map["bytes"] = "bytů";
            map["Application was unable to export CSV file"] = "Nebylo možné exportovat CSV soubor";

            // Diagnostics
            map["Requested {0} {1}, starting with 0x{2:X2}"] = "Vyžádáno {0} {1}, počínajíce 0x{2:X2}";
            // Keys with {0}-style placeholders keep the same placeholders in their Czech text. A
            // template can therefore be translated first and then formatted, for example "Written
            // {0} coils starting with {1}" with 8 and 16 becomes "Zapsáno 8 coils, počínajíce 16".
            map["Written {0} coils starting with {1}"] = "Zapsáno {0} coils, počínajíce {1}";
            map["Written {0} regs starting with {1}"] = "Zapsáno {0} registrů, počínajíce {1}";
            map["Function"] = "Funkce";

            // RunController
            map["STOPPED"] = "ZASTAVEN";
            map["STARTED"] = "SPUŠTĚN";
            map["AUTO"] = "AUTO";
            map["Pause"] = "Pauza";

            // TabDetail
            map["Master"] = "Master";
            map["Slave"] = "Slave";
            map["Frame"] = "Rámec";

            // UcLogLine
            map["Collapse"] = "Zabalit";

            // UcLog
            map["Clear\nscreen"] = "Vyčistit\nobrazovku";
            map["Total frames"] = "Rámců celkem";

            // UcSetup
            map["Bus settings"] = "Nastavení sběrnice";

            // UcTransmit
            map["Execute"] = "Odeslat";
            map["+ Last executed"] = "+ Poslední provedený";
            map["Bookmarks"] = "Záložky";
            map["Bookmark name cannot be empty"] = "Název záložky nesmí být prázdný";
            map["Bookmark"] = "Záložka";
            map["Bookmark name"] = "Název záložky";
            map["Cancel"] = "Zpět";

            // UcTreeLine
            map["Exception response"] = "Vrácena výjimka";
            map["Error"] = "Chyba";
            map["Checksum"] = "Kontrolní součet";
            map["Frame byte count"] = "Počet bytů rámce";

            // MessageFormatErrorException
            map["Insufficient frame bytes "] = "Nedostatek bytů";

            // ModbusErrorException
            map["Unknown error "] = "Neznámá chyba";

            // ModbusErrorResponseErrorCode
            map["Unknown Modbus function "] = "Neznámá Modbus funkce";

            // MainWindow
            map["Press Close to exit application"] = "Stiskněte Zavřít pro ukončení";
            map["Close"] = "Zavřít";

            // MainWindow2
            map["Datalogger is {0}"] = "Datalogger je ve stavu {0}";
            map["Live eavesdropping is only available for baudrate 115200 or lower."] = "Živé naslouchání je možné pouze pro baudrate 115200 nebo nižší.";

            // MainWindow_setup
            map["Ordering of bytes"] = "Řazení bytů";

            // MainWindow_Translations
            map["You can read value from the device by pressing Read"] = "Hodnotu ze zařízení můžete vyčíst tlačítkem Vyčíst";
            map["Active"] = "Aktivní";
            map["Inactive"] = "Neaktivní";
            map["Text for value"] = "Text pro hodnotu";
            map["You were redirected to section General, because Manual interface cannot be used when logging is started"] = "Byli jste přesměrováni na záložku Obecné, protože Manuální rozhraní nemůže být používáno když je logování zapnuté";

            // MainWindow_UcLog
            map["Bit value: "] = "Hodnota bitu: ";
            map["Received bytes: "] = "Přijaté byty: ";

            // MainWindow_Variables
            map["Register"] = "Registr";
            map["Reverse ord.of regs"] = "Obrátit poř.registrů";
            map["Reverse ord.of bytes in reg"] = "Obrátit poř.bytů v registru";
            map["Normal byte ordering from least significant is \"Reg0-LSB Reg0-MSB Reg1-LSB Reg1-MSB...\". You can reverse register precedence or LSB/MSB precedence or both"] = "Normální pořadí bytů od nejméně významného je \"Reg0-LSB Reg0-MSB Reg1-LSB Reg1-MSB...\". Můžete obrátit pořadí registrů (začínat od nejvyšších) nebo pořadí LSB/MSB v rámci registru nebo obojí";

            // MainWindow_Hardware
            map["You are running software for newer hardware. Please use the version 1."] = "Tato verze softwaru je určena pro novější hardware. Prosím, použijte verzi 1.";
            map["The configuration could not be read completely."] = "Konfiguraci se nepodařilo načíst celou.";

            // MainWindow_File
            map["Logging was paused. You can start logging again manually."] = "Logování bylo pozastaveno. Můžete ho opět spustit ručně.";

            // MainWindow_utils
            map["Search cannot continue without specifying parameter "] = "Nelze pokračovat bez udání parametru ";

            // Detection
            map["The device will be explored by reading one of its registers. What type of register do you want to read?"] = "Zařízení bude vyhledáno na základě čtení jednoho z registrů. Jaký typ registru chcete vyčítat?";
            map["Address of register to read (HEX, no prefix)"] = "Adresa registru k vyčtení (HEX, bez předpony)";
            map["Text cannot be converted to hexadecimal number"] = "Text nemůže být převeden na hexadecimální číslo";
            map["Response timeout [ms]"] = "Timeout čekání na odpověď [ms]";
            map["Text cannot be converted to positive integer number"] = "Text nemůže být převeden na kladné celé číslo";
            map["Address range (1 - 254)"] = "Rozsah adres";
            map["Baudrate range"] = "Rozsah baudrate";
            // These three keys match the values in parityToString, so parity code 1 becomes "Odd"
            // and then "Lichá".
            map["None"] = "Žádná";
            map["Even"] = "Sudá";
            map["Odd"] = "Lichá";
            map["range of possible parities"] = "rozsah testovaných parit";
            map["range of possible stopbits"] = "rozsah testovaných stobitů";
            map["Search cancelled"] = "Hledání bylo zrušeno";
            map["Estimated remaining time: "] = "Odhad zbývajícího času: ";
            map["Completed"] = "Dokončeno";
            map["Now testing:"] = "Nyní je testováno:";
            map["Found a matching device. Do you want to add it now and set bus parameters?"] = "Zařízení nalezeno. Chcete jej nyní přidat a přenastavit parametry sběrnice.";
            map["Device found"] = "Zařízení nalezeno";
            map["Enter device name"] = "Napište název zařízení";
            map["The device must be named. Do you want to enter name again?"] = "Název zařízení musí být zadán. Chcete jej zadat znovu?";
            map["No device found"] = "Zařízení nebylo nalezeno";
            // "Address=" and "Address" need separate entries because lookup matches whole strings
            // only, with no trimming or prefix matching.
            map["Address="] = "Adresa=";
            map["Address"] = "Adresa";
            map["Parity="] = "Parita=";

            // TabBlock
            map["Coil"] = "Výstup";
            map["Input"] = "Vstup";
            map["Force"] = "Nastavit";
            map["Read"] = "Vyčíst";
            map["Parent block doesn't support this type of value. Reconfigure the parent block to either Coil or Input request type."] = "Nadřazený blok nepodporuje tento typ hodnoty. Překonfigurujte nadřazený blok na typ požadavku Coil nebo Vstup";

            // TabValue
            map["The specified index isn't covered by parent block"] = "Zadaný index není obsažen v nadřazeném bloku";

            // Only Cs translates, so any other value of language returns the phrase untouched.
            if(language == Language.Cs)
            {
                // Dictionary.ContainsKey throws ArgumentNullException for a null key, so a null
                // phrase throws here under Cs but is returned as null under En.
                if (map.ContainsKey(phrase))
                    return map[phrase];
                else
                    return phrase;
            }
            else
            {
                return phrase;
            }
        }
        /// <summary>
        /// Returns null when the key is absent. Configuration errors propagate to the caller.
        /// </summary>
        public static String GetSetting(String Key)
        {
            // AppSettings serves the cached section, which is why SetSetting refreshes it after
            // saving. Without that refresh, this call could return the value that was loaded
            // earlier.
            return ConfigurationManager.AppSettings[Key];
        }
    }
}
