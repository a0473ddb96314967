/*
 * Runs the IMAP side of the backup. ReadUserMailBox lists the selectable folders. StartBackup
 * downloads each mail of the chosen folders, saves it as a temporary EML file, turns it into a
 * Mail item and hands it to WritingManager. It then records the run in the History table. Both
 * methods log in through Connect with the credentials in the ViewDTO. StartBackup skips mails to
 * resume a run and stops early when Constants.StopExportOnDriveFull is set. It forwards
 * WritingManager's progress, drive-full and file-name events through its own events.
 */
using System;
using System.IO;
using System.Linq;
using MailBackup.Common;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using SYSLocalLibrary;
using TORTEZA.SysMessagingItems;

namespace MailBackup.Model
{
    class Manager
    {
        internal delegate void FolderFound(object p_ItemObj);
        internal event FolderFound OnFolderFound;
        internal event WritingManager.ItemFound OnItemFound;
        internal event WritingManager.ExportedDrivefull OnDriveFull;
        internal event WritingManager.FileNameChanged OnFileNameChanged;

        /// <summary>Logs in with the user the login view set and raises OnFolderFound for each folder of the mailbox.</summary>
        internal void ReadUserMailBox(ViewDTO p_ObjViewDTO)
        {
            using (ImapClient l_objClient = Connect(p_ObjViewDTO))
            {
                // Only folders of the first personal namespace are listed.
                foreach (IMailFolder l_objImapFolder in l_objClient.GetFolders(l_objClient.PersonalNamespaces[0]))
                {
                    // NoSelect folders only hold other folders and cannot be opened, so they are
                    // left out.
                    if ((l_objImapFolder.Attributes & FolderAttributes.NoSelect) != 0)
                        continue;
                    Folder l_objFolder = new Folder();
                    l_objFolder.m_objFolderID = new FolderID();
                    l_objFolder.m_objFolderID.m_strFolderID = l_objImapFolder.FullName;
                    // The server's separator becomes a backslash for use as a Windows path, e.g.
                    // "Work/Projects" with '/' gives "Work\Projects".
                    l_objFolder.m_folderPath = l_objImapFolder.FullName.Replace(l_objImapFolder.DirectorySeparator, '\\');
                    if (null != OnFolderFound)
                        OnFolderFound(l_objFolder);
                }
                // Disconnect(true) logs out before the client is disposed.
                l_objClient.Disconnect(true);
            }
        }

        /// <summary>Downloads every mail of the found folders and writes it through WritingManager; records the run in History.</summary>
        internal int StartBackup(ViewDTO p_ObjViewDTO, ExportType p_ExportType, string p_strDestPath)
        {
            string l_strUserName = p_ObjViewDTO.m_ObjSysFrmLoginInfoDTO.m_strUserName;
            string l_strDestPathWithUser = p_strDestPath.TrimEnd('\\') + "\\" + l_strUserName;
            History l_objResume = p_ObjViewDTO.m_ObjResumeRecord;
            // The resume record is used once; clearing it means the next run starts from the
            // beginning unless a new record is set.
            p_ObjViewDTO.m_ObjResumeRecord = null;
            // A resumed run skips as many mails as the earlier run counted.
            int l_nSkip = null == l_objResume ? 0 : l_objResume.m_nMailCount;
            Constants.StopExportOnDriveFull = false;
            Directory.CreateDirectory(l_strDestPathWithUser);
            WritingManager l_objWritingManager = new WritingManager(p_ObjViewDTO.m_LstFolders, l_nSkip);
            l_objWritingManager.m_isResume = null != l_objResume;
            // Each forwarder checks for subscribers when it is raised, so Manager's events reach
            // whoever has subscribed by then.
            l_objWritingManager.onItemFound += delegate (object p_Count) { if (null != OnItemFound) OnItemFound(p_Count); };
            l_objWritingManager.eDriveFull += delegate { if (null != OnDriveFull) OnDriveFull(); };
            l_objWritingManager.eFileNameChanged += delegate (TORTEZA.Writer.ExportFileInfo p_objInfo) { if (null != OnFileNameChanged) OnFileNameChanged(p_objInfo); };
            l_objWritingManager.IntializeWriter(l_strDestPathWithUser, p_ExportType, l_strUserName, p_strDestPath);
            l_objWritingManager.blDiskFullContinue = true;
            // Temporary EML files go to a Temp folder beside the WritingManager assembly.
            string l_strTempPath = Path.GetDirectoryName(typeof(WritingManager).Assembly.Location) + "\\Temp\\";
            try
            {
                using (ImapClient l_objClient = Connect(p_ObjViewDTO))
                {
                    // TakeWhile stops before the next folder once a drive-full stop has been asked
                    // for.
                    foreach (Folder l_objFolder in p_ObjViewDTO.m_LstFolders.TakeWhile(p => !Constants.StopExportOnDriveFull))
                    {
                        IMailFolder l_objImapFolder = l_objClient.GetFolder(l_objFolder.m_objFolderID.m_strFolderID);
                        l_objImapFolder.Open(FolderAccess.ReadOnly);
                        // EML exports need no per-folder setup from the writer.
                        if (p_ExportType != ExportType.EML)
                            l_objWritingManager.AddFolder(l_objFolder);
                        for (int l_nIndex = 0; l_nIndex < l_objImapFolder.Count && !Constants.StopExportOnDriveFull; l_nIndex++)
                        {
                            // The skip counter spans folders in list order: with 5 to skip and a
                            // first folder of 3 mails, all 3 are skipped, then the first 2 of the
                            // next folder. After it reaches zero it keeps going negative and skips
                            // nothing more.
                            if (l_nSkip-- > 0)
                                continue;
                            // Each mail gets its own GUID-named EML file, so temporary names don't
                            // clash.
                            Mail l_objMail = ToMail(l_objImapFolder.GetMessage(l_nIndex), l_strTempPath + Guid.NewGuid() + ".eml");
                            // The mail's folder path starts with the user name, matching the user
                            // folder made above.
                            l_objMail.m_strFolderPath = l_strUserName + "\\" + l_objFolder.m_folderPath;
                            l_objMail.m_objMailID.m_objFolderID = l_objFolder.m_objFolderID;
                            l_objWritingManager.AddItem(l_objMail, l_strDestPathWithUser);
                        }
                    }
                    l_objClient.Disconnect(true);
                }
            }
            finally
            {
                // The writer is released even when the IMAP work throws; the exception then passes
                // on and no History row is saved.
                l_objWritingManager.ReleaseWriter();
            }
            SaveHistory(p_ObjViewDTO.m_ObjCurrentRecord, l_strUserName, p_ExportType, p_strDestPath);
            // The count comes from the shared counter, not from this loop.
            return Constants.m_MailCount;
        }

        private static Mail ToMail(MimeMessage p_objMessage, string p_strEMLFilePath)
        {
            // The message is written first because Size, further down, is read from this file.
            p_objMessage.WriteTo(p_strEMLFilePath.Replace('\\', Path.DirectorySeparatorChar));
            Mail l_objMail = new Mail();
            MailboxAddress l_objSender = p_objMessage.From.Mailboxes.FirstOrDefault();
            l_objMail.m_strEMLFilePath = p_strEMLFilePath;
            l_objMail.Subject = p_objMessage.Subject;
            // Each address is joined in its MailboxAddress text form, separated by semicolons.
            l_objMail.To = string.Join(";", p_objMessage.To.Mailboxes);
            l_objMail.CC = string.Join(";", p_objMessage.Cc.Mailboxes);
            l_objMail.BCC = string.Join(";", p_objMessage.Bcc.Mailboxes);
            // A mail with no From mailbox gets a null sender name and address, which the MBOX
            // writer replaces with MAILER-DAEMON.
            l_objMail.SenderName = null == l_objSender ? null : l_objSender.Name;
            l_objMail.SenderEmailAddress = null == l_objSender ? null : l_objSender.Address;
            l_objMail.Body = p_objMessage.TextBody;
            l_objMail.HTMLBody = p_objMessage.HtmlBody;
            l_objMail.TransportMessageHeader = string.Join("\r\n", p_objMessage.Headers);
            l_objMail.Importance = (int)p_objMessage.Importance;
            // Both the sent and the received time take the Date header, in local time.
            l_objMail.SentOn = l_objMail.ReceivedDateTime = p_objMessage.Date.LocalDateTime;
            l_objMail.Size = new FileInfo(p_strEMLFilePath).Length;
            // Parts marked as attachments and inline parts with a Content-ID both become
            // Attachments, and only the inline ones are Hidden.
            foreach (MimePart l_objPart in p_objMessage.BodyParts.OfType<MimePart>().Where(p => p.IsAttachment || null != p.ContentId))
            {
                Attachment l_objAttachment = new Attachment();
                l_objAttachment.FileName = l_objPart.FileName;
                l_objAttachment.ContentID = l_objPart.ContentId;
                l_objAttachment.Hidden = !l_objPart.IsAttachment;
                l_objMail.Attachments.Add(l_objAttachment);
            }
            return l_objMail;
        }

        private static void SaveHistory(History p_objRecord, string p_strUserName, ExportType p_ExportType, string p_strDestPath)
        {
            // The user name is lower-cased, so all rows of one account share one spelling whatever
            // case was typed.
            p_objRecord.m_strUserName = p_strUserName.ToLower();
            // In this format, text order equals time order.
            p_objRecord.m_strBackupDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            p_objRecord.m_strExportType = p_ExportType.ToString();
            p_objRecord.m_strDestination = p_strDestPath;
            p_objRecord.m_nMailCount = Constants.m_MailCount;
            SqlLiteDataBase l_objDataBase = SqlLiteDataBase.GetInstance();
            l_objDataBase.OpenConnection(l_objDataBase.GetConnection(Constants.DatabasePath));
            // The table is created if missing, so the first insert into a new database works.
            l_objDataBase.ExecuteQuery(l_objDataBase.m_CreateHistoryTable, l_objDataBase.m_oSQLiteConnection);
            // Single quotes in the user name and destination are doubled so they stay inside the
            // SQL literals, e.g. "D:\it's" is written as 'D:\it''s'; the export type and date
            // contain no quotes.
            l_objDataBase.ExecuteQuery("insert into History values('" + p_objRecord.m_strUserName.Replace("'", "''") + "','" + p_objRecord.m_strBackupDate + "','" + p_objRecord.m_strExportType + "','" + p_objRecord.m_strDestination.Replace("'", "''") + "'," + p_objRecord.m_nMailCount + ")", l_objDataBase.m_oSQLiteConnection);
        }

        private ImapClient Connect(ViewDTO p_ObjViewDTO)
        {
            ImapClient l_objClient = new ImapClient();
            try
            {
                // SSL starts with the first byte, on the port given by the PortNumber setting.
                l_objClient.Connect(AppSettings.ImapServerName, Convert.ToInt32(AppSettings.PortNumber), SecureSocketOptions.SslOnConnect);
                l_objClient.Authenticate(p_ObjViewDTO.m_ObjSysFrmLoginInfoDTO.m_strUserName, p_ObjViewDTO.m_ObjSysFrmLoginInfoDTO.m_strPassword);
            }
            catch
            {
                // On a failed connect or login the client is disposed before the exception is
                // rethrown, so callers only ever get a connected, logged-in client.
                l_objClient.Dispose();
                throw;
            }
            return l_objClient;
        }
    }
}
