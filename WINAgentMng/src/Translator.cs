using System;
using System.Text;
using System.IO;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace WINAgentMng
{
    /// <summary>
    /// Static wrapper around one shared NewTranslator, giving string lookups and formatting for the
    /// agent manager; every call goes through the instance built once in the static constructor.
    /// </summary>
    class Translator
    {
        /// <summary>
        /// Each key constant's value is its own name, so callers pass these to GetString or Format
        /// instead of literal strings.
        /// </summary>
        public const string ERR_UNABLE_RELATIVE_DUMP_DIRECTORY_AGENT = "ERR_UNABLE_RELATIVE_DUMP_DIRECTORY_AGENT";
        public const string GUI_ALL_IP = "GUI_ALL_IP";
        public const string GUI_AGENT_ALREADY_RUNNING = "GUI_AGENT_ALREADY_RUNNING";
        public const string GUI_VERSION_CAPTION = "GUI_VERSION_CAPTION";
        public const string GUI_SAVE_CHANGE = "GUI_SAVE_CHANGE";

        public const string GUI_MAIN_FORM_CAPTION = "GUI_MAIN_FORM_CAPTION";
        public const string GUI_STATUS_CAPTION = "GUI_STATUS_CAPTION";
        public const string GUI_PORT_CAPTION = "GUI_PORT_CAPTION";
        public const string GUI_START_BTN = "GUI_START_BTN";
        public const string GUI_STOP_BTN = "GUI_STOP_BTN";
        public const string GUI_EXIT_BTN = "GUI_EXIT_BTN";
        public const string GUI_HELP_BTN = "GUI_HELP_BTN";
        public const string GUI_ADVANCED_BTN = "GUI_ADVANCED_BTN";

        public const string GUI_ADVANCED_FORM_CAPTION = "GUI_ADVANCED_FORM_CAPTION";
        public const string GUI_URI_CAPTION = "GUI_URI_CAPTION";
        public const string GUI_CHANNEL_CAPTION = "GUI_CHANNEL_CAPTION";
        public const string GUI_OK_BTN = "GUI_OK_BTN";
        public const string GUI_CANCEL_BTN = "GUI_CANCEL_BTN";

        public const string GUI_WARNING_CAPTION = "GUI_WARNING_CAPTION";
        public const string GUI_WARNING_TEXT = "GUI_WARNING_TEXT";

        public const string GUI_STOP_STATUS = "GUI_STOP_STATUS";
        public const string GUI_STOP_TRAY = "GUI_STOP_TRAY";
        public const string GUI_START_STATUS = "GUI_START_STATUS";
        public const string GUI_START_TRAY = "GUI_START_TRAY";

        public const string GUI_START_BTN_HINT = "GUI_START_BTN_HINT";
        public const string GUI_STOP_BTN_HINT = "GUI_STOP_BTN_HINT";
        public const string GUI_HELP_BTN_HINT = "GUI_HELP_BTN_HINT";
        public const string GUI_ADVANCED_BTN_HINT = "GUI_ADVANCED_BTN_HINT";

        /// <summary>
        /// The hint reuses the status caption key, so the status hint and caption resolve to the
        /// same translated text.
        /// </summary>
        public const string GUI_STATUS_HINT = GUI_STATUS_CAPTION;
        public const string GUI_PORT_HINT = "GUI_PORT_HINT";
        public const string GUI_URI_HINT = "GUI_URI_HINT";
        public const string GUI_CHANNEL_HINT = "GUI_CHANNEL_HINT";
        public const string GUI_EXIT_BTN_HINT = "GUI_EXIT_BTN_HINT";

        public const string ERR_ENTER_OBJECT_URI = "ERR_ENTER_OBJECT_URI";
        public const string ERR_INVALID_PORT_NUMBER = "ERR_INVALID_PORT_NUMBER";

        /// <summary>
        /// Assigned only in the static constructor and shared by all calls afterwards.
        /// </summary>
        private static NewTranslator m_translator;

        /// <summary>
        /// If anything here throws, the runtime raises TypeInitializationException on this and
        /// every later use of the class, so GetString's catch never gets the chance to fall back.
        /// </summary>
        static Translator()
        {
            string assemblyName = typeof(Translator).Assembly.GetName().Name;
            // The locale folder sits beside the assembly file: an assembly loaded from dir/App.exe
            // looks in dir/locale.
            string directory = Path.Combine(
                Path.GetDirectoryName(typeof(Translator).Assembly.Location), "locale");

            m_translator = new NewTranslator(directory, assemblyName);
        }

        public static string GetString(string key)
        {
            // Seeded with the key so a failed lookup returns the key text itself rather than null.
            string ret = key;
            try
            {
                ret = m_translator.GetString(key);
            }
            catch(Exception e)
            {
                // The failure is logged but swallowed, keeping the interface usable with
                // untranslated keys.
                Logger.IgnoreError(e);
                // Ignore Exception
            }
            return ret;
        }

        public static string Format(string key, params object[] objects)
        {
            // Unlike GetString, there is no fallback here, so any lookup or formatting exception
            // reaches the caller.
            return m_translator.Format(key, objects);
        }
    }


    enum ChannelType
    {
        HTTP,
        TCP
    }
}
