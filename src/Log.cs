/*
 * Central logging for the plugin. log builds a timestamped, level-tagged line and sends it to the
 * HTTP log queue when http_log is on, to the console, and to the platform log. TraceInfo writes
 * pipe-separated trace lines straight to the platform log. ActionsLog appends selected action
 * events to per-name files and uses Translit to build the file name. applySettings reports three
 * settings flags through log.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.UI;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;
using System.IO;

namespace BribeZa
{
    class Log
    {
        /// <summary>
        /// Only reports the flags; it changes no state.
        /// </summary>
        public static void applySettings(Settings s)
        {
            if (s.http_log)
                log("Http лог включен", "info");
            else
                log("Http лог отключен", "info");

            if (s.radio_log)
                log("Радио лог включен", "info");
            else
                log("Радио лог отключен", "info");

            if (s.http_connection)
                log("Http управление активированно", "info");
            else
                log("Http управление отключено", "info");
        }

        /// <summary>
        /// Maps string levels to LogType: "error" and "err" give errors, "warn" and "warning" give
        /// warnings, and "info" or any other string gives info.
        /// </summary>
        public static void log(string msg, string type = "info")
        {
            switch (type)
            {
                case "info":
                    Log.log(msg, LogType.Info);
                    break;
                case "error":
                    Log.log(msg, LogType.Err);
                    break;
                case "err":
                    Log.log(msg, LogType.Err);
                    break;
                case "warn":
                    Log.log(msg, LogType.Warn);
                    break;
                case "warning":
                    Log.log(msg, LogType.Warn);
                    break;
                default:
                    Log.log(msg, LogType.Info);
                    break;
            }
        }

        private static readonly bool CONSOLE_LOG = true;
        
        public static void log(string msg, LogType type)
        {
            // The timestamp is added first and the level tag is put in front of it, giving e.g. "[
            // WARN ]  (timestamp) text".
            msg = " (" + DateTime.Now.ToString() + ") " + msg;
            switch (type)
            {
                case LogType.Err:
                    msg = "[ ERROR ] " + msg;
                    break;
                case LogType.Warn:
                    msg = "[ WARN ] " + msg;
                    break;
                case LogType.Info:
                    msg = "[ INFO ] " + msg;
                    break;
            }

            // http_log is read from the global settings on every call, so switching it takes
            // effect at once.
            if(Settings.sGlobalSettings.http_log)
                Http.sendLog(msg);
            
            if(CONSOLE_LOG)
                Console.WriteLine(msg);

            switch (type)
            {
                case LogType.Info:
                    PluginContext.Log.Info(msg);
                    break;
                case LogType.Err:
                    PluginContext.Log.Error(msg);
                    break;
                case LogType.Warn:
                    PluginContext.Log.Warn(msg);
                    break;
                default:
                    PluginContext.Log.Info(msg);
                    break;
            }
        }
        public static void TraceInfo(
            string message = "",
            int num = 0,
            string pre = "__TRACE__",
            [System.Runtime.CompilerServices.CallerMemberName]
            string caller = "",
            [System.Runtime.CompilerServices.CallerFilePath]
            string file = "")
        {
            // Fields are pre, "#num", the caller's file name, the caller's method and the message.
            // Removing from the highest index down keeps the lower indexes valid. Example:
            // TraceInfo("x") called from Foo in Bar.cs writes "__TRACE__ | Bar | Foo | x"; with
            // num 60, "#60" follows the prefix.
            string[] arr = { pre, $"#{num}", Path.GetFileNameWithoutExtension(file), caller, message };
            List<string> list = new List<string>(arr);

            if (string.IsNullOrEmpty(message))
            {
                list.RemoveAt(4);
            }
            if (num == 0)
            {
                list.RemoveAt(1);
            }
            if (string.IsNullOrEmpty(pre))
            {
                list.RemoveAt(0);
            }

            PluginContext.Log.Info(string.Join(" | ", list));
        }

        public static string ExceptionInfo(Exception exception)
        {
            // Takes the innermost frame of the exception's trace with file info; line and column
            // come back as 0 when no debug symbols are present.
            var frame = new System.Diagnostics.StackTrace(exception, true).GetFrame(0);

            string methodName = frame.GetMethod().ToString(),
                    fileName = frame.GetFileName(),
                    lineNumber = frame.GetFileLineNumber().ToString(),
                    columnNumber = frame.GetFileColumnNumber().ToString(),
                    eol = Environment.NewLine;

            // Produces "At line L column C in M: ", then a newline, a space and the file name,
            // then another newline and the exception message.
            return string.Format("At line {0} column {1} in {2}: {3} {4}{3}{5}  ",
                                 lineNumber,
                                 columnNumber,
                                 methodName,
                                 eol,
                                 fileName,
                                 exception.Message);
        }
        
        #region ACTIONS LOG
        /// <summary>
        /// An action is written only if its type contains one of these strings as a substring, so
        /// e.g. "noneactivation" also matches "activation".
        /// </summary>
        static readonly string[] actionTypes_ = new string[] { 
            "session",
            "nonesession",
            "signin",
            "signout",
            "bill",
            "hangup",
            "hangdown",
            "activation",
            "noneactivation",
            "attachment",
            "noneattachment",
            "call",
            "nonecall"
        };

        static readonly string ACTIONSLOG_NAME_PRE = $"{"BribeZa".ToUpper()}_ACTIONS";

        public static void ActionsLog(string message, string actionType = "", string logName = "")
        {
            // Spaces are removed and Cyrillic is transliterated so the name can go into a file
            // path.
            logName = Translit(logName.Replace(" ", ""));
            var needsLog = false;
            foreach (var actionType_ in actionTypes_)
                if (actionType.Contains(actionType_))
                {
                    needsLog = true;
                    break;
                }
            // The directory is created even when the action type doesn't qualify and nothing gets
            // written.
            string logDir = Environment.GetEnvironmentVariable("APPDATA") + "\\iiko\\CashServer\\Logs\\";

            logDir = logDir + $"{ACTIONSLOG_NAME_PRE}\\";
            if (!Directory.Exists(logDir))
            {
                Log.TraceInfo($" - LOGDIR NOT EXISTS, CREATE IT : {logDir}");
                Directory.CreateDirectory(logDir);
            }
            // Example: logName "Кафе 1" becomes "Kafe1", giving BRIBEZA_ACTIONS_Kafe1.log inside
            // the BRIBEZA_ACTIONS folder.
            string fileName = logDir + $"{ACTIONSLOG_NAME_PRE}_{logName}.log";
            Log.TraceInfo($" + WRITE LOG : {fileName}");
            if (needsLog)
            {
                try
                {
                    // Append mode creates the file when needed; each entry is the action type
                    // followed directly by the message and a newline, in the system default
                    // encoding. A write failure is only traced.
                    using (FileStream fstream = new FileStream(fileName, FileMode.Append))
                    {
                        // преобразуем строку в байты
                        byte[] array = System.Text.Encoding.Default.GetBytes((actionType + message + "\n"));
                        // запись массива байтов в файл
                        fstream.Write(array, 0, array.Length);
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceInfo($" - CANNOT WRITE LOG : {fileName} | {ex.StackTrace} {ex.Message}");
                }
            }
        }
        #endregion ACTIONS LOG

        #region TRANSLIT
        public static string Translit(string str)
        {
            string[] lat_up = { "A", "B", "V", "G", "D", "E", "Yo", "Zh", "Z", "I", "Y", "K", "L", "M", "N", "O", "P", "R", "S", "T", "U", "F", "Kh", "Ts", "Ch", "Sh", "Shch", "\"", "Y", "'", "E", "Yu", "Ya" };
            string[] lat_low = { "a", "b", "v", "g", "d", "e", "yo", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "\"", "y", "'", "e", "yu", "ya" };
            string[] rus_up = { "А", "Б", "В", "Г", "Д", "Е", "Ё", "Ж", "З", "И", "Й", "К", "Л", "М", "Н", "О", "П", "Р", "С", "Т", "У", "Ф", "Х", "Ц", "Ч", "Ш", "Щ", "Ъ", "Ы", "Ь", "Э", "Ю", "Я" };
            string[] rus_low = { "а", "б", "в", "г", "д", "е", "ё", "ж", "з", "и", "й", "к", "л", "м", "н", "о", "п", "р", "с", "т", "у", "ф", "х", "ц", "ч", "ш", "щ", "ъ", "ы", "ь", "э", "ю", "я" };

            // Each of the 33 letters is replaced in upper case, then lower case, using the table
            // entries at the same index. For example "Щука" becomes "Shchuka", and the hard and
            // soft signs become a double quote and an apostrophe.
            for (int i = 0; i <= 32; i++)
            {
                str = str.Replace(rus_up[i], lat_up[i]);
                str = str.Replace(rus_low[i], lat_low[i]);
            }
            return str;
        }
        #endregion TRANSLIT
    }
}
