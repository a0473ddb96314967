/*
 * Shared pieces of the backup program. They include fixed user-facing messages, lookup of
 * localized strings, and error and info logging through log4net. There is also a Yes/No message
 * box, a holder of state for reading server responses over an SslStream, and reading of an
 * encrypted XML file. MessageConst holds one ExceptionLogger for the whole program. The resource
 * manager and the log are static fields, so every ClassResourceManager or ExceptionLogger instance
 * shares them.
 */
using System;
using System.Globalization;
using System.Net.Security;
using System.Resources;
using System.Windows.Forms;
using log4net;
using SYSLocalLibrary;

namespace MailBackup.Common
{
    static class Common
    {
        internal const string MESSAGE_ENTER_CREDENTIALS = "Please enter user name and password.";
        internal const string MESSAGE_NO_INTERNET_CONNECTION = "No internet connection. Please check your connection and try again.";
        internal const string MESSAGE_NOT_SUPPORTED_DOMAIN = "This e-mail domain is not supported.";
        internal const string MESSAGE_INVALID_CREDENTIALS = "Invalid user name or password.";
        internal const string MESSAGE_UNABLE_TO_CONNECT = "Unable to connect to the mail server.";
        internal const string NO_LESS_SECURE_APPS = "Please turn on access for less secure apps in your account settings.";
        internal const string FREE_UP_DRIVE_SPACE_AND_CONTINUE = "The destination drive is full. Free up some space and click Yes to continue, or No to stop.";

        internal static ClassResourceManager GetResourceManager()
        {
            return new ClassResourceManager();
        }
    }

    class ClassResourceManager
    {
        /// <summary>
        /// Looks up the Strings resources in this assembly; ResourceManager falls back to the
        /// neutral resources when a culture has no entry.
        /// </summary>
        static readonly ResourceManager m_objResourceManager = new ResourceManager("MailBackup.Resources.Strings", typeof(ClassResourceManager).Assembly);

        internal string GetString(string p_strKey, string p_strLanguage)
        {
            // The language must be a valid culture name such as "en-US"; a null or unknown name
            // makes CultureInfo throw.
            return m_objResourceManager.GetString(p_strKey, new CultureInfo(p_strLanguage));
        }
    }

    class ExceptionLogger
    {
        static readonly ILog m_objLog = LogManager.GetLogger(typeof(ExceptionLogger));

        internal void LogError(string p_strClass, string p_strFunction, string p_strMessage)
        {
            // Entries read "Class->Function :: message", the same shape the MSG writer's helpers
            // log in.
            m_objLog.Error(p_strClass + "->" + p_strFunction + " :: " + p_strMessage);
        }

        internal void LogError(string p_strClass, string p_strFunction, Exception p_Exception)
        {
            m_objLog.Error(p_strClass + "->" + p_strFunction + " :: ", p_Exception);
        }

        internal void LogInformation(string p_strMessage)
        {
            m_objLog.Info(p_strMessage);
        }
    }

    static class MessageConst
    {
        internal static readonly ExceptionLogger m_ExceptionLogger = new ExceptionLogger();
    }

    static class Messages
    {
        internal enum Choice { YESNO }
        internal enum IconType { INFORMATION }

        internal static DialogResult ShowAlert(string p_strTitle, string p_strMessage, Choice p_Choice, IconType p_IconType)
        {
            // Only the title and the message vary; the box always has Yes and No buttons and the
            // information icon.
            return MessageBox.Show(p_strMessage, p_strTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        }
    }

    class ReceiveResponseParams
    {
        internal string command, DownloadingString;
        internal SslStream ssl;
        internal bool bAppendDataTofile, chkforOK_MSG, RetryDownloading;
        /// <summary>
        /// Starts true, while the other flags start false.
        /// </summary>
        internal bool result = true;
    }

    class FileProtection
    {
        const string m_strPassPhrase = "TORTEZA.Writers";

        /// <summary>Reads an XML file written encrypted with StringCipher under the writers' pass phrase.</summary>
        internal string DecryptXMLFile(string p_strPath)
        {
            // Surrounding whitespace, such as a trailing newline, is trimmed so that Base64
            // decoding accepts the file text.
            return StringCipher.Decrypt(System.IO.File.ReadAllText(p_strPath).Trim(), m_strPassPhrase);
        }
    }
}
