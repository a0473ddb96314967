/*
 * Plain data holders for mails and folders. A Mail keeps its header fields, bodies, size, dates
 * and the path of the EML file that writers load. A folder is identified by a FolderID string and
 * a backslash-separated path.
 */
using System;
using System.Collections;

namespace TORTEZA.SysMessagingItems
{
    public class GenericMessageItem
    {
        public ArrayList Attachments = new ArrayList();
    }

    public class Mail : GenericMessageItem
    {
        public string Subject, To, CC, BCC, SenderName, SenderEmailAddress, Body, HTMLBody, TransportMessageHeader;
        public int Importance = 1;
        public long Size;
        public DateTime ReceivedDateTime, SentOn;
        public string m_strEMLFilePath;
        public string m_strFolderPath;
        public MailID m_objMailID = new MailID();
    }

    public class MailID
    {
        public FolderID m_objFolderID;
    }

    public class FolderID
    {
        public string m_strFolderID;
    }

    public class Folder
    {
        public FolderID m_objFolderID;
        public string m_folderPath;
    }

    public class Attachment
    {
        public bool Hidden, IsEmbeded;
        public string FileName, ContentID;
    }
}
