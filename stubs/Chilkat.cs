// Stand-in for Chilkat's Imap component (not served here): only the members MailBackup calls, handed to MailKit.
using System;
using MailKit.Net.Imap;
using MailKit.Security;

namespace Chilkat
{
    public class Imap
    {
        ImapClient m_objClient = new ImapClient();
        public bool Ssl, PeekMode;
        public int Port;
        public string LastResponse = string.Empty;

        /// <summary>
        /// Here LastResponse holds only caught exception messages; in Chilkat it holds the server's
        /// last reply, and ClearSessionLog empties the session log.
        /// </summary>
        public void ClearSessionLog() { LastResponse = string.Empty; }

        /// <summary>No Chilkat unlock code is valid for the stand-in.</summary>
        public bool UnlockComponent(string p_strCode) { return false; }

        public bool Connect(string p_strHost)
        {
            try
            {
                m_objClient.Connect(p_strHost, Port, Ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
                return true;
            }
            catch (Exception p_Exception)
            {
                LastResponse = p_Exception.Message;
                return false;
            }
        }

        public bool Disconnect()
        {
            try
            {
                m_objClient.Disconnect(true);
                return true;
            }
            catch (Exception p_Exception)
            {
                LastResponse = p_Exception.Message;
                return false;
            }
        }

        public bool Login(string p_strUser, string p_strPassword)
        {
            try
            {
                m_objClient.Authenticate(p_strUser, p_strPassword);
                return true;
            }
            catch (Exception p_Exception)
            {
                LastResponse = p_Exception.Message;
                return false;
            }
        }
    }
}
