// Stand-in for MailBee.NET (not served here): only the members MSGWriter calls.
// EML to MSG conversion is handed to MsgKit; the members only dead code uses are left unsupported.
using System;
using System.Collections.Specialized;

namespace MailBee.Outlook
{
    public class MsgConvert
    {
        public static string LicenseKey;

        public void EmlToMsg(string p_strEmlPath, string p_strMsgPath)
        {
            MsgKit.Converter.ConvertEmlToMsg(p_strEmlPath, p_strMsgPath);
        }

        public MailBee.Mime.MailMessage MsgToMailMessage(string p_strMsgPath)
        {
            throw new NotSupportedException("MsgToMailMessage is not part of the MailBee stand-in.");
        }

        public void MailMessageToMsg(MailBee.Mime.MailMessage p_objMessage, string p_strMsgPath)
        {
            throw new NotSupportedException("MailMessageToMsg is not part of the MailBee stand-in.");
        }
    }
}

namespace MailBee.Mime
{
    public class MailMessage
    {
        public NameValueCollection Headers = new NameValueCollection();
        public DateTime DateSent;
    }
}
