/*
 * Program-wide settings: the product and export-type enums, file locations, shared counters and
 * stop flags, and values read from the app config. Static fields are filled once, when each class
 * is first used. Later config changes therefore don't reach them in the running process. Settings
 * writes a value back to the config file.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace MailBackup.Common
{
    enum Product { GmailBackup, SingleUserGoogleApps, YahooBackup, HotMailBackup, ZohoBackup }

    enum ViewNames { SysFrmLoginInfo, SysFrmBackupHistory, SysFrmBackupOption }

    // EML first: WritingManager only sets its export type for the writer plug-ins, so EML is its default.
    enum ExportType { EML, PST, MBOX, MSG, PAW }

    static class Constants
    {
        /// <summary>
        /// A missing ProductName setting defaults to GmailBackup, while an unknown name makes
        /// Enum.Parse throw when Constants is first used.
        /// </summary>
        internal static Product ProductName = (Product)Enum.Parse(typeof(Product), ConfigurationManager.AppSettings["ProductName"] ?? "GmailBackup");
        internal static string Domain = ConfigurationManager.AppSettings["Domain"];
        /// <summary>
        /// SqlDataBase.db lives beside the executable, while Writers.xml on the next line lives
        /// beside this assembly.
        /// </summary>
        internal static string DatabasePath = Path.GetDirectoryName(Application.ExecutablePath) + "\\SqlDataBase.db";
        internal static string WriterXmlFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Writers.xml";
        internal const string WriterXMLTagName = "Writer";
        /// <summary>
        /// Shared mail counter that StartBackup returns and stores in History.
        /// </summary>
        internal static int m_MailCount = 0;
        /// <summary>
        /// Set during an export to stop Manager's folder and mail loops; StartBackup clears it at
        /// the start of each run.
        /// </summary>
        internal static bool StopExportOnDriveFull = false;

        internal static class RdrWriXMlAttributes
        {
            internal const string Name = "Name", Dll = "Dll", ClassName = "ClassName";
        }

        internal static class WriterName
        {
            internal const string PSTWriter = "PSTWriter", MBOXWriter = "MBOXWriter", MSGWriter = "MSGWriter", PAWWrite = "PAWWrite";
        }
    }

    static class AppSettings
    {
        internal static string AppLanguage = ConfigurationManager.AppSettings["AppLanguage"];
        internal static string ImapServerName = ConfigurationManager.AppSettings["ImapServerName"];
        internal static string PortNumber = ConfigurationManager.AppSettings["PortNumber"];
        internal static string ProductTitle = ConfigurationManager.AppSettings["ProductTitle"];
    }

    static class Settings
    {
        /// <summary>Keeps a setting in the program's own config file, for the next start.</summary>
        internal static void SetSettingValue(string p_strKey, string p_strValue)
        {
            ExeConfigurationFileMap l_objMap = new ExeConfigurationFileMap();
            l_objMap.ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            Configuration l_objConfig = ConfigurationManager.OpenMappedExeConfiguration(l_objMap, ConfigurationUserLevel.None);
            // Removing and then adding replaces an existing value instead of adding a second entry
            // for the key.
            l_objConfig.AppSettings.Settings.Remove(p_strKey);
            l_objConfig.AppSettings.Settings.Add(p_strKey, p_strValue);
            l_objConfig.Save(ConfigurationSaveMode.Modified);
            // Refreshing makes ConfigurationManager.AppSettings return the new value, but fields
            // that AppSettings has already read keep the old one.
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
