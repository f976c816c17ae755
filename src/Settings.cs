/*
 * Holds the plugin's configuration, saves it as JSON and loads it from a settings file, and
 * provides fixed constants. sGlobalSettings is the shared instance that other classes read.
 * getFromFileExt replaces it after a successful load, or with defaults after a failed one. Saving
 * and logging both pass through toDictionary, so every value is written as a string, and the log
 * form hides the vault password. Paths are formed by joining a folder that ends in a backslash
 * with the file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace BribeZa
{
    class Settings
    {
        public int charger_number { get; set; }
        public int radio_group { get; set; }
        public int coster_attach_retrains { get; set; } = 8;
        public int coster_alert_retrains { get; set; } = 8;
        public int coster_answer_waiting { get; set; } = 8000;
        public string wla_ip { get; set; } = "192.168.1.177";
        public int wla_sending_delay { get; set; } = 1;
        public int iiko_message_timeout { get; set; } = 4;
        public int wla_port { get; set; } = 37777;
        public bool http_log { get; set; } = true;
        public bool radio_log { get; set; } = false;
        public bool http_connection { get; set; } = true;
        public bool cashbox_user_attaching { get; set; } = true;

        public bool slave_repeater_mode { get; set; } = false;
        public string repeater_ip { get; set; } = UNDEFINED_SETTING;

        public bool use_remote_vault { get; set; } = false;
        public string remote_vault_host { get; set; } = "127.0.0.1";
        public int remote_vault_port { get; set; } = 21;
        public string remote_vault_user { get; set; } = "";
        public string remote_vault_password { get; set; } = "";

        /// <summary>
        /// Created the first time it is needed and then reused by all the static methods, with no
        /// locking.
        /// </summary>
        private static JavaScriptSerializer mSerializer= null;
        /// <summary>
        /// Properties that the JSON leaves out keep the default values from their initializers.
        /// </summary>
        public static Settings fromJson(string json)
        {
            if (mSerializer == null) mSerializer = new JavaScriptSerializer();
            return mSerializer.Deserialize<Settings>(json);
        }
        public static string toJson(Settings s)
        {
            if (mSerializer == null) mSerializer = new JavaScriptSerializer(); 
            // Going through toDictionary means numbers and booleans come out as JSON strings, for
            // example "8000" and "True".
            Dictionary<string, string> obj = toDictionary(s);
            return mSerializer.Serialize(obj);
        }
        public static string toLogJson(Settings s)
        {
            if (mSerializer == null) mSerializer = new JavaScriptSerializer();
            Dictionary<string, string> obj = toDictionary(s);
            // The password is masked only when it is non-empty.
            if (obj.ContainsKey("remote_vault_password") && !string.IsNullOrEmpty(obj["remote_vault_password"])) obj["remote_vault_password"] = "***";
            return mSerializer.Serialize(obj);
        }
        public static Dictionary<string, string> toDictionary(Settings s)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            var props = s.GetType().GetProperties();
            List<string> keys = new List<string>() {"charger_number","radio_group","wla_port", "http_log", "radio_log", 
                "http_connection", "coster_attach_retrains", "coster_answer_waiting", "coster_alert_retrains", "wla_sending_delay",
                "iiko_message_timeout", "cashbox_user_attaching", "slave_repeater_mode", "repeater_ip", "use_remote_vault", "remote_vault_host",
                "remote_vault_port", "remote_vault_user", "remote_vault_password"};
            // wla_ip is added first and separately. The other values come from reflection, limited
            // to the names listed in keys. Each listed property must be non-null, because ToString
            // is called on it.
            data.Add("wla_ip", s.wla_ip);
            foreach (var prop in props)
            {
                if (keys.Contains(prop.Name) && !data.ContainsKey(prop.Name)) data.Add(prop.Name, prop.GetValue(s, null).ToString());
            }
            Log.TraceInfo("dict = " + data.ToString());
            return data;
        }

        /// <summary>
        /// Starts with the default values until a file is loaded.
        /// </summary>
        public static Settings sGlobalSettings = new Settings();
        public static bool sThisBroadcastPlugin = false;

        public static readonly string PLUGIN_NAME = "R-CALL PLUGIN";
        public static readonly int ZERO_FIX = 555;        
        public static readonly string SETTINGS_FILE = "drateria-coster-plugin-settings.json";
        public static readonly int BIND_MSG_REQ = 3777; 
        public static readonly int TERM_FEEDBACK_TIMEOUT = 6;
        public static readonly int TERM_FEEDBACK_TRIES = 3;
        public static readonly int COSTER_ANSWER_TIMEOUT = 2;
        public static readonly int COSTER_ANSWER_TRIES = 3;
        public static readonly int COSTER_MAX_TRANSACT_COUNT = 1;
        public static readonly int NET_RECONNECT_INTERVAL = 2;
        public static readonly int WLA_TIMEOUT = 100;
        /// <summary>
        /// With the values here, this works out to 6*3 + 2*3*1 = 24, and the minimum below to 6*3 =
        /// 18.
        /// </summary>
        public static readonly int WLA_MAX_PING_INTERVAL = TERM_FEEDBACK_TIMEOUT * TERM_FEEDBACK_TRIES + 
            COSTER_ANSWER_TIMEOUT * COSTER_ANSWER_TRIES * COSTER_MAX_TRANSACT_COUNT;
        public static readonly int WLA_MIN_PING_INTERVAL = TERM_FEEDBACK_TIMEOUT * TERM_FEEDBACK_TRIES;
        public static readonly int REPEATER_PORT = 15677;
        public static readonly int REPEAT_HOSTS_COUNT = 2;
        public static readonly int BROADCAST_INTERVAL = 2000;
        public static readonly int SLAVE_PLUGINS_PING_INTERVAL = 30000;
        public static readonly string SEARCH_MESSAGE = "HI! I'm slave plugin!";
        public static readonly string SEARCH_ANSWER = "Welcom, slave plugin";

        public static readonly string UNDEFINED_SETTING = "не задан";

        public static Settings getFromFile(string fileName)
        {
            return getFromFileExt(fileName, pathAppdata());
        }
        /// <summary>
        /// Reads the whole file as bytes and decodes them with the system's default encoding, the
        /// same one writeToFileExt uses. networkInfo runs before the try, so a DNS failure there is
        /// thrown to the caller.
        /// </summary>
        public static Settings getFromFileExt(string fileName, string filePath)
        {
            Log.TraceInfo("Рабочая станция "+networkInfo());
            string path = filePath + fileName;
            FileStream f;
            byte[] tmp = new byte[65536];
            try
            {
                using (f = File.OpenRead(path))
                {
                    tmp = new byte[f.Length];
                    f.Read(tmp, 0, tmp.Length);
                }
                try
                {
                    Settings s = fromJson(Encoding.Default.GetString(tmp));
                    Log.TraceInfo($" + СчитанКонфиг {path} : " + toLogJson(s));
                    sGlobalSettings = s;
                    return s;
                }
                catch (Exception e)
                {
                    Log.TraceInfo($" - ИсключениеПарсингаКонфига {path} :\nСброшен на " + toJson(new Settings()) + " \n" + e.GetType().Name + " \n" + e.StackTrace);
                }
            }
            catch (Exception e)
            {
                Log.TraceInfo($" - ИсключениеЧтенияФайла {path} :\nСброшен на " + toJson(new Settings()) + " \n" + e.Message + " \n" + e.StackTrace);
            }
            // If reading or parsing fails, the global settings are reset to defaults, so an old
            // value never survives a failed load.
            sGlobalSettings = new Settings();
            return sGlobalSettings;
        }

        /// <summary>
        /// Builds a list of this host's name paired with each of its IPv4 addresses.
        /// </summary>
        public static string networkInfo()
        {
            string networkInfo = "";
            System.Net.IPHostEntry localHost = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (System.Net.IPAddress ip in localHost.AddressList)
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    networkInfo += System.Net.Dns.GetHostName()+"[" + ip.ToString() + "] ";
            return networkInfo;
        }

        public static bool writeToFile(Settings settings, string fileName)
        {
            return writeToFileExt(settings, fileName, pathAppdata());
        }
        /// <summary>
        /// Returns true after writing, and false if any exception occurs. The file gets the
        /// unmasked JSON, while the log gets the masked form.
        /// </summary>
        public static bool writeToFileExt(Settings settings, string fileName, string filePath)
        {
            string path = filePath + fileName;
            string data = toJson(settings);
            try
            {
                // FileMode.OpenOrCreate does not truncate, so the file is deleted first. Otherwise
                // a shorter JSON would leave bytes from an older, longer file behind.
                File.Delete(path);
                using (FileStream fstream = new FileStream(path, FileMode.OpenOrCreate))
                {
                    // преобразуем строку в байты
                    byte[] array = System.Text.Encoding.Default.GetBytes(data);
                    // запись массива байтов в файл
                    fstream.Write(array, 0, array.Length);
                    Log.TraceInfo($" + СохраненКонфиг {path} : {toLogJson(settings)}");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.TraceInfo($" - ИсключениеКонфига " + path + " \n" + e.Message + " \n" + e.StackTrace);
            }
            return false;
        }
        public static string pathAppdata()
        {
            // If APPDATA is not set, it joins as an empty string and the result is a path relative
            // to the current drive root.
            return Environment.GetEnvironmentVariable("APPDATA") + @"\iiko\CashServer\PluginConfigs\BribeZaCoster\";
        }
        public static string pathPublic()
        {
            return @"C:\Users\Public\";
        }
    }
}
