using log4net;

namespace MSGWriter
{
    /// <summary>
    /// Shared logger and limits of the MSG writer. Methods sizes every shortened .msg path from
    /// MaxPathLength and FileExtension. MinimumFreeSpace is 10,485,760 bytes.
    /// </summary>
    static class MessageClass
    {
        internal static readonly ILog ObjLogger = LogManager.GetLogger(typeof(MessageClass));
        // MailBee's licence key is not shipped; its stand-in needs none.
        internal static string RegKey = string.Empty;
        internal static string DEMO_HTML_TEXT = string.Empty;
        internal static bool IsDemoVersion = false;
        internal const string FileExtension = ".msg";
        // Longest destination path Windows' MAX_PATH leaves room for.
        internal const int MaxPathLength = 242;
        // Free space kept on the destination drive beside each mail, in bytes.
        internal const long MinimumFreeSpace = 10 * 1024 * 1024;
    }
}
