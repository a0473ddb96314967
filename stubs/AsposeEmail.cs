// Stand-in for Aspose.Email (a paid library, not used here): only the members MSGWriter calls.
// EML files are read with MimeKit and MSG files written with MsgKit. No served package writes Outlook's PST
// format: PersonalStorage below keeps a .pst as a ZIP archive instead, not Outlook's format: a folder is an
// entry "path/" and each message an entry "path/<n>.eml" holding the mail as EML.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using MimeKit;

namespace Aspose.Email
{
    public class EmlLoadOptions { }

    public class SaveOptions
    {
        public static readonly SaveOptions DefaultMsgUnicode = new SaveOptions();
    }

    public enum MailPriority { Low, Normal, High }

    public class MailAddress
    {
        public string Address, DisplayName;

        public MailAddress(string p_strAddress, bool p_bIgnoreSmtpCheck)
        {
            // p_bIgnoreSmtpCheck is ignored: MimeKit's MailboxAddress.Parse throws on text it
            // cannot parse, while Aspose with the flag set skips the address check.
            MailboxAddress l_objMailbox = MailboxAddress.Parse(p_strAddress.Trim());
            Address = l_objMailbox.Address;
            DisplayName = l_objMailbox.Name ?? string.Empty;
        }
    }

    public class MailAddressCollection : List<MailAddress>
    {
        public void Add(string p_strAddress)
        {
            Add(new MailAddress(p_strAddress, true));
        }
    }

    public class LinkedResource
    {
        public System.Net.Mime.ContentType ContentType;
        public string ContentId;
        internal byte[] m_Content;
    }

    public class MailMessage : IDisposable
    {
        public string Subject, Body, HtmlBody;
        public bool IsBodyHtml;
        public MailAddress From;
        public MailPriority Priority = MailPriority.Normal;
        public MailAddressCollection To = new MailAddressCollection(), CC = new MailAddressCollection(), Bcc = new MailAddressCollection(), ReplyToList = new MailAddressCollection();
        public List<LinkedResource> LinkedResources = new List<LinkedResource>();
        List<LinkedResource> m_Attachments = new List<LinkedResource>();
        DateTimeOffset m_SentOn;
        internal byte[] m_Eml;

        public static MailMessage Load(string p_strPath, EmlLoadOptions p_objOptions)
        {
            MimeMessage l_objMime = MimeMessage.Load(p_strPath);
            MailMessage l_objMail = new MailMessage();
            l_objMail.m_Eml = File.ReadAllBytes(p_strPath);
            l_objMail.Subject = l_objMime.Subject;
            l_objMail.Body = l_objMime.TextBody;
            l_objMail.HtmlBody = l_objMime.HtmlBody;
            l_objMail.IsBodyHtml = l_objMime.HtmlBody != null;
            l_objMail.m_SentOn = l_objMime.Date;
            l_objMail.Priority = l_objMime.Importance == MessageImportance.High ? MailPriority.High : l_objMime.Importance == MessageImportance.Low ? MailPriority.Low : MailPriority.Normal;
            foreach (MailboxAddress l_objFrom in l_objMime.From.Mailboxes)
                l_objMail.From = new MailAddress(l_objFrom.ToString(), true);
            foreach (MimeEntity l_objEntity in l_objMime.BodyParts)
            {
                MimePart l_objPart = l_objEntity as MimePart;
                if (l_objPart == null || l_objPart is TextPart && !l_objPart.IsAttachment)
                    continue;
                LinkedResource l_objResource = new LinkedResource();
                l_objResource.ContentType = new System.Net.Mime.ContentType(l_objPart.ContentType.MimeType);
                l_objResource.ContentType.Name = l_objPart.FileName ?? l_objPart.ContentId;
                l_objResource.ContentId = l_objPart.ContentId;
                using (MemoryStream l_objStream = new MemoryStream())
                {
                    l_objPart.Content.DecodeTo(l_objStream);
                    l_objResource.m_Content = l_objStream.ToArray();
                }
                if (!l_objPart.IsAttachment && l_objPart.ContentId != null)
                    l_objMail.LinkedResources.Add(l_objResource);
                else
                    l_objMail.m_Attachments.Add(l_objResource);
            }
            return l_objMail;
        }

        public void Save(string p_strPath, SaveOptions p_objOptions)
        {
            MsgKit.Sender l_objSender = From == null ? new MsgKit.Sender(string.Empty, string.Empty) : new MsgKit.Sender(From.Address, From.DisplayName);
            using (MsgKit.Email l_objMsg = new MsgKit.Email(l_objSender, Subject ?? string.Empty))
            {
                foreach (MailAddress l_objTo in To) l_objMsg.Recipients.AddTo(l_objTo.Address, l_objTo.DisplayName);
                foreach (MailAddress l_objCc in CC) l_objMsg.Recipients.AddCc(l_objCc.Address, l_objCc.DisplayName);
                foreach (MailAddress l_objBcc in Bcc) l_objMsg.Recipients.AddBcc(l_objBcc.Address, l_objBcc.DisplayName);
                foreach (MailAddress l_objReplyTo in ReplyToList) l_objMsg.ReplyToRecipients.AddTo(l_objReplyTo.Address, l_objReplyTo.DisplayName);
                if (IsBodyHtml)
                    l_objMsg.BodyHtml = HtmlBody;
                else
                    l_objMsg.BodyText = Body;
                l_objMsg.Importance = (MsgKit.Enums.MessageImportance)(int)Priority;
                l_objMsg.SentOn = m_SentOn.UtcDateTime;
                foreach (LinkedResource l_objResource in m_Attachments)
                    l_objMsg.Attachments.Add(new MemoryStream(l_objResource.m_Content), l_objResource.ContentType.Name, -1, false, string.Empty);
                foreach (LinkedResource l_objResource in LinkedResources)
                    l_objMsg.Attachments.Add(new MemoryStream(l_objResource.m_Content), l_objResource.ContentType.Name, -1, true, l_objResource.ContentId);
                l_objMsg.Save(p_strPath);
            }
        }

        /// <summary>
        /// Empty in this stub, unlike Aspose's MailMessage, whose Dispose releases the message's
        /// resources.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Aspose.Email.Mapi
{
    public class MapiMessage
    {
        internal byte[] m_Eml;

        public static MapiMessage FromMailMessage(MailMessage p_objMail)
        {
            // Keeps only the raw EML bytes, while Aspose's FromMailMessage builds a MAPI message
            // from the mail's fields.
            return new MapiMessage { m_Eml = p_objMail.m_Eml };
        }
    }

    // Only declared by MSGWriter, never used.
    public class MapiProperty { }
}

namespace Aspose.Email.Storage.Pst
{
    public enum FileFormatVersion { Unicode }

    public class PersonalStorage : IDisposable
    {
        internal ZipArchive m_Archive;

        public static PersonalStorage Create(string p_strPath, FileFormatVersion p_Version)
        {
            File.Delete(p_strPath);
            return FromFile(p_strPath);
        }

        public static PersonalStorage FromFile(string p_strPath)
        {
            return new PersonalStorage { m_Archive = new ZipArchive(new FileStream(p_strPath, FileMode.OpenOrCreate), ZipArchiveMode.Update) };
        }

        public FolderInfo RootFolder { get { return new FolderInfo { m_Storage = this, m_strPath = string.Empty }; } }

        public void Dispose() { m_Archive.Dispose(); }
    }

    public class FolderInfo
    {
        internal PersonalStorage m_Storage;
        internal string m_strPath;

        public FolderInfo GetSubFolder(string p_strName)
        {
            return m_Storage.m_Archive.GetEntry(m_strPath + p_strName + "/") == null ? null : new FolderInfo { m_Storage = m_Storage, m_strPath = m_strPath + p_strName + "/" };
        }

        public FolderInfo AddSubFolder(string p_strName)
        {
            m_Storage.m_Archive.CreateEntry(m_strPath + p_strName + "/");
            return GetSubFolder(p_strName);
        }

        /// <summary>
        /// Returns nothing, unlike Aspose's AddMessage, which returns the entry ID of the added
        /// message.
        /// </summary>
        public void AddMessage(Aspose.Email.Mapi.MapiMessage p_objMessage)
        {
            using (Stream l_objStream = m_Storage.m_Archive.CreateEntry(m_strPath + m_Storage.m_Archive.Entries.Count + ".eml").Open())
                l_objStream.Write(p_objMessage.m_Eml, 0, p_objMessage.m_Eml.Length);
        }
    }
}
