/*
 * Converts a mail item backed by an EML file into an MSG file. SaveMailUsingAspose checks free
 * space, then convertMailToMSGUsingAspose loads the EML with Aspose.Email, overwrites its fields
 * from the Mail item through SetProperties, and saves it as a Unicode MSG; RetryIfIOError and the
 * catch blocks are its fallback saves. SaveMail takes a second route through convertMailToMSG,
 * which hands the conversion to the Methods helpers. Both routes build the target path the same
 * way and raise eOnLongPathToExport when that path was shortened. The constructor must run first,
 * since it creates the Methods helper and forwards its drive-full event.
 */
using log4net;
using Aspose.Email;
using Aspose.Email.Mapi;
using TORTEZA;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using MailBee;
using MailBee.Outlook;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Mbee = MailBee.Mime;
using System.Threading;
using System.Xml.Serialization;
using TORTEZA.MessagingHelper;
using MailMessage = Aspose.Email.MailMessage;

namespace MSGWriter
{
    class MailToMSGConverter
    {
        /// <summary>
        /// Raised when the Methods helper reports a full drive, and also when a save in the Aspose
        /// route fails with one of the two drive-full error codes.
        /// </summary>
        public delegate void ExportDriveFullInfo();
        public event ExportDriveFullInfo eDriveFullInfo;

        /// <summary>
        /// Handlers receive the path that was asked for and the shorter path actually written, only
        /// after a successful export whose path had to change.
        /// </summary>
        public delegate void ExportFileNameChanged(ExportFileInfo p_objEptFileInfo);
        public event ExportFileNameChanged eOnLongPathToExport;

        /// <summary>
        /// Read only by the Aspose route: when true, a full drive makes it wait 30 seconds and try
        /// again. It starts true and is overwritten by each SaveMail call, so it keeps the value
        /// from the last SaveMail call.
        /// </summary>
        public bool m_diskFullInfo = true;
        /// <summary>
        /// One lock per converter instance, held while a target name is picked and the file is
        /// written. Another export on the same instance therefore cannot write in between the two
        /// steps.
        /// </summary>
        object _LockExport = new object();
        internal static string m_CreateParam_DestPath = null;
        Methods objMethods = null;
        /// <summary>
        /// Static, so it is shared by every converter. SaveMailUsingAspose reads it after the space
        /// check and clears it once the call is done.
        /// </summary>
        internal static bool m_ExportFaildDueToDriveFullError = false;
        /// <summary>
        /// Failures here are logged and not rethrown, so the object is still constructed even when
        /// setup fails part way.
        /// </summary>
        public MailToMSGConverter()
        {
            try
            {
                log4net.Config.XmlConfigurator.Configure();
                objMethods = new Methods();
                // Forwards the helper's drive-full notice through this class's own eDriveFullInfo
                // event, so callers subscribe in one place.
                objMethods.eDriveFullInfo += new Methods.ExportDriveFullInfo(objMethods_eDriveFullInfo);
                // The MailBee licence key is set once here, before ModifyMSGProperties uses
                // MsgConvert.
                MailBee.Outlook.MsgConvert.LicenseKey = MessageClass.RegKey;
            }
            catch (Exception Ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter->MailToMSGConverter :: ", Ex);
                MessageClass.ObjLogger.Error(" StackTrace:: " + Ex.StackTrace);
            }
        }
        /// <summary>
        /// Exceptions thrown by subscribers are logged here and do not reach the helper that raised
        /// the notice.
        /// </summary>
        private void objMethods_eDriveFullInfo()
        {
            try
            {
                if (eDriveFullInfo != null)
                    eDriveFullInfo();
            }
            catch (Exception Ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter->objMethods_eDriveFullInfo :: ", Ex);
                MessageClass.ObjLogger.Error(" StackTrace:: " + Ex.StackTrace);
            }
        }
        /// <summary>
        /// Entry point for the Aspose route. It returns true only when an MSG was written.
        /// SavedFilePath and OriginalPath stay null when the conversion is skipped or fails early.
        /// </summary>
        internal bool SaveMailUsingAspose(CreateParams ObjParams, out string SavedFilePath, out bool FileNameChanged, bool p_DiskFullInfo, out string OriginalPath)
        {
            bool Export = false;
            FileNameChanged = false;

            // Only the local copy of the parameter is assigned, so m_diskFullInfo is not changed
            // by this route.
            p_DiskFullInfo = false;
            SavedFilePath = null;
            OriginalPath = null;
            try
            {
                // The needed space is taken from the mail's Size, so the item must be a Mail. Any
                // other GenericMessageItem throws at the cast and ends in the catch with a false
                // result.
                objMethods.checkIfMinimumSpaceAvailableAtDestination(ObjParams.DestinationFolderPath, ((Mail)ObjParams.objGenericMsgItem).Size);
                // If the flag is set by the time the space check returns, the conversion is
                // skipped and false is returned.
                if (!MailToMSGConverter.m_ExportFaildDueToDriveFullError)
                    Export = convertMailToMSGUsingAspose(ObjParams, out SavedFilePath, out FileNameChanged, out OriginalPath);
                // Cleared on every path that does not throw, so a drive-full skip applies only to
                // the mail being processed now.
                MailToMSGConverter.m_ExportFaildDueToDriveFullError = false;
            }
            catch (Exception Ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter->SaveMailUsingAspose :: ", Ex);
                MessageClass.ObjLogger.Error(" StackTrace:: " + Ex.StackTrace);
                
            }
            return Export;
        }
        /// <summary>
        /// Validates and cleans the target name, builds the path, loads and adjusts the message,
        /// then saves it under the lock. The catch blocks try other ways to save: a wait-and-retry
        /// on a full drive, a loop of up to ten retries for other IO errors, a numbered name when
        /// the OS rejects the name as a device, and one more attempt after a garbage collection.
        /// </summary>
        private bool convertMailToMSGUsingAspose(CreateParams ObjParams, out string SavedFilePath, out bool FileNameChanged, out string OriginalPath)
        {
            bool Export = false;
            string FilePath = null;
            SavedFilePath = null;
            bool PathChanged = false;
            FileNameChanged = false;
            MailMessage mMessage = null;
            OriginalPath = null;
            try
            {
                bool blnValidate = objMethods.ValidateParameters(ObjParams.DestinationFolderPath, ObjParams.DestinationFileNameWithoutExtension, ObjParams.objGenericMsgItem);
                if (!blnValidate)
                {
                    // Nothing is written when validation fails, and the out values keep their null
                    // and false defaults.
                    return Export;
                }
                // Cleaning happens before the path is built, and the cleaned name is stored back
                // into ObjParams. The event message at the end then reports the cleaned name, not
                // the raw one.
                ObjParams.DestinationFileNameWithoutExtension = objMethods.RemoveInvalidCharsFromFileName(ObjParams.DestinationFileNameWithoutExtension);
                // Copies demo settings into static MessageClass fields, so they affect every later
                // export, not just this one.
                if (ObjParams.demoLimitationDetails != null)
                {
                    MessageClass.DEMO_HTML_TEXT = ObjParams.demoLimitationDetails.HTMLDEMOTEXT;
                    MessageClass.IsDemoVersion = ObjParams.demoLimitationDetails.IS_DEMO_VERSION;
                }
                // With DestinationFolderPath "D:\Out\" and the name "Inbox_01", TrimEnd keeps a
                // single separator and gives "D:\Out\Inbox_01" followed by
                // MessageClass.FileExtension.
                FilePath = ObjParams.DestinationFolderPath.TrimEnd('\\') + "\\" + ObjParams.DestinationFileNameWithoutExtension + MessageClass.FileExtension;
                // Captured before any shortening, so callers get the path that was requested even
                // when a shorter one is written.
                OriginalPath = FilePath;
                // May swap in a path under ShortFolderPath. PathChanged records whether that
                // happened and later decides if eOnLongPathToExport fires.
                FilePath = objMethods.GetShortFilePathIfExceedsLongPath(ObjParams.ShortFolderPath, FilePath, false, out PathChanged);
                FileNameChanged = PathChanged;
                lock (_LockExport)
                {
                    // The final name is chosen inside the lock, right before the save. The name
                    // checked and the file written therefore cannot be changed by another export
                    // on this instance in between.
                    FilePath = objMethods.GetNewFilePathIfFileAlreadyExists(FilePath);
                    // Load message in EML format
                    mMessage = MailMessage.Load(((Mail)ObjParams.objGenericMsgItem).m_strEMLFilePath, new EmlLoadOptions());

                    // SetProperties replaces the recipients, body, priority and other fields
                    // parsed from the EML with those of the Mail item before the save.
                    SetProperties(ref mMessage, ObjParams.objGenericMsgItem);
                    // Save message in MSG format
                    mMessage.Save(FilePath, SaveOptions.DefaultMsgUnicode);
                    SavedFilePath = FilePath;
                    Export = true;
                }
                // The event fires only when the path was shortened and the save succeeded.
                // OriginalFileName is rebuilt from the cleaned name rather than taken from
                // OriginalPath.
                if (PathChanged && Export)
                {
                    ExportFileInfo ObjFileInfo = new ExportFileInfo();
                    ObjFileInfo.OriginalFileName = ObjParams.DestinationFolderPath.TrimEnd('\\') + "\\" + ObjParams.DestinationFileNameWithoutExtension + MessageClass.FileExtension;
                    ObjFileInfo.ChangedFileName = FilePath;
                    if (null != eOnLongPathToExport)
                    {
                        eOnLongPathToExport(ObjFileInfo);
                    }
                }
            }
            catch (System.IO.IOException IOEx)
            {
                bool disrupted = true;

                // The low 16 bits of the HRESULT hold the Win32 error code. For example,
                // 0x80070070 masked with 0xFFFF gives 0x70, which is 112, and takes the drive-full
                // branch.
                int info = System.Runtime.InteropServices.Marshal.GetHRForException(IOEx) & ((1 << 16) - 1);
                if (info == 39 || info == 112)
                {
                    if (eDriveFullInfo != null)
                        eDriveFullInfo();
                    // When m_diskFullInfo is true, the whole conversion runs again from validation
                    // onward after 30 seconds. That new attempt sets its own out values and
                    // disposes its own message. When it is false, the drive-full case returns
                    // false without a retry.
                    if (m_diskFullInfo)
                    {
                        System.Threading.Thread.Sleep(30000); // Sleep for 30 seconds, allow server or other drive to copy, so free space will be more.
                        Export = convertMailToMSGUsingAspose(ObjParams, out SavedFilePath, out FileNameChanged, out OriginalPath);
                    }
                    disrupted = false;
                }
                // Any other IOException hands the save to RetryIfIOError, which loads the EML
                // again and tries up to ten more times.
                if (disrupted) Export = RetryIfIOError(FilePath, (Mail)ObjParams.objGenericMsgItem, out SavedFilePath);
            }
            catch (Exception Ex)
            {
                int exceptionCount = 1;
                // The OS raises this message when a file name matches a device name. Appending a
                // counter moves the name away from the device name.
                if (Ex.Message.Contains("FileStream will not open Win32 devices such as disk partitions and tape drives. Avoid use of"))
                {
                    do
                    {
                        // For "Inbox" this tries "Inbox(1)", then "Inbox(2)" and so on with the
                        // extension, until the name is not taken. Here the folder path is not
                        // trimmed, unlike the main path.
                        FilePath = ObjParams.DestinationFolderPath + "\\" + ObjParams.DestinationFileNameWithoutExtension + "(" + exceptionCount + ")" + MessageClass.FileExtension;
                        exceptionCount++;
                    }
                    while (File.Exists(FilePath));
                    try
                    {
                        mMessage.Save(FilePath, SaveOptions.DefaultMsgUnicode);
                        SavedFilePath = FilePath;
                        Export = true;
                    }
                    catch (Exception innerEx)
                    {
                        MessageClass.ObjLogger.Error("MailToMSGConverter->convertMailToMSGUsingAspose :: ", innerEx);
                    }
                }
                else if (Ex.Message.Contains("System.OutOfMemoryException"))
                {
                    try
                    {
                        GC.Collect();
                        mMessage.Save(FilePath, SaveOptions.DefaultMsgUnicode);
                        SavedFilePath = FilePath;
                            Export = true;
                    }
                    catch (Exception innerEx)
                    {
                        // When the second attempt also fails, the message is disposed and any
                        // partly written file is removed. A failed delete is ignored.
                        if (mMessage != null)
                            mMessage.Dispose();
                        try
                        {
                            File.Delete(FilePath);
                        }
                        catch (Exception deletionError)
                        { }
                        MessageClass.ObjLogger.Error("MailToMSGConverter->convertMailToMSGUsingAspose :: ", innerEx);
                    }
                }
                else
                {
                    MessageClass.ObjLogger.Error("MailToMSGConverter->convertMailToMSGUsingAspose :: ", Ex);
                    MessageClass.ObjLogger.Error("Stack Strace :: " + Ex.StackTrace);
                }
            }
            finally
            {
                // Runs on every exit, including the early return after failed validation. Each
                // nested retry disposes its own message.
                if (mMessage != null)
                    mMessage.Dispose();
            }
            return Export;
        }
        /// <summary>
        /// Loads a fresh copy of the EML, applies SetProperties again and makes up to ten save
        /// attempts. On success pPath holds the written path; after ten failures it stays an empty
        /// string and false is returned.
        /// </summary>
        internal bool RetryIfIOError(string DestinationFilePath, Mail pGenericMsgItem, out string pPath)
        {
            bool Status = false;
            pPath = "";
            try
            {
                var _mailMessage = Aspose.Email.MailMessage.Load(pGenericMsgItem.m_strEMLFilePath, new Aspose.Email.EmlLoadOptions());
                SetProperties(ref _mailMessage, pGenericMsgItem);

                // An IOException starts the next attempt at once, with no delay. Other exceptions
                // are logged and also move on to the next attempt. Only a successful save ends the
                // loop early.
                for (int loop = 0; loop < 10; loop++)
                {

                    try
                    {
                        lock (_LockExport)
                        {
                            // Each attempt picks its name starting from the path the previous
                            // attempt used.
                            DestinationFilePath = objMethods.GetNewFilePathIfFileAlreadyExists(DestinationFilePath);
                            _mailMessage.Save(DestinationFilePath, SaveOptions.DefaultMsgUnicode);
                            pPath = DestinationFilePath;
                            Status = true;
                            break;
                        }
                    }
                    catch (System.IO.IOException)
                    {
                        continue;
                    }
                    catch (Exception Ex)
                    {
                        MessageClass.ObjLogger.Error("MailToMSGConverter->RetryIfIOError :: ", Ex);
                        MessageClass.ObjLogger.Error(" StackTrace:: " + Ex.StackTrace);
                     }
                }
                // Disposed after the loop whether or not a save succeeded. An exception thrown
                // before this line skips the dispose and goes to the outer catch.
                _mailMessage.Dispose();
                if (!Status)
                {
                    MessageClass.ObjLogger.Error("*** Failed Export : Mail***** " + DestinationFilePath);
                }
            }
            catch (Exception Ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter->RetryIfIOError :: ", Ex);
                MessageClass.ObjLogger.Error(" StackTrace:: " + Ex.StackTrace);
            }
            return Status;
        }
        /// <summary>
        /// Each field group sits in its own try, so a failure in one group still lets the later
        /// groups run. The Mail item's values win over what the EML held, except for the subject
        /// and for fields the Mail item leaves empty.
        /// </summary>
        private void SetProperties(ref Aspose.Email.MailMessage mailMsg, GenericMessageItem genericMessageItem)
        {
            string[] AddressSeparators = { ";" };
            try
            {
                try
                {
                    // The list loaded from the EML is cleared before the Mail item's recipients
                    // are added. When the Mail item has none, a single-space entry is added
                    // instead.
                    mailMsg.To.Clear();

                    if (!string.IsNullOrEmpty(((Mail)genericMessageItem).To))
                    {
                        string[] ToArray = (((Mail)genericMessageItem).To).Split(AddressSeparators, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string name in ToArray)
                        {
                            try
                            {
                                // Addresses are added one at a time, so a malformed entry is
                                // logged and skipped while the rest are still added.
                                mailMsg.To.Add(new MailAddress(name, true));
                            }
                            catch (Exception Ex)
                            {
                                MessageClass.ObjLogger.Error("MailToMSGConverter->SetProperties :: " + name, Ex);
                            }
                        }
                    }
                    else
                        mailMsg.To.Add(" ");
                }
                catch (Exception Ex) { }

                try
                {
                    mailMsg.CC.Clear();

                    if (!string.IsNullOrEmpty(((Mail)genericMessageItem).CC))
                    {
                        string[] CCArray = ((Mail)genericMessageItem).CC.Split(AddressSeparators, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string name in CCArray)
                        {
                            try
                            {
                                mailMsg.CC.Add(new MailAddress(name, true));
                            }
                            catch (Exception Ex)
                            {
                                MessageClass.ObjLogger.Error("MailToMSGConverter->SetProperties :: " + name, Ex);
                            }
                        }
                    }
                    else
                        mailMsg.CC.Add(" ");
                }
                catch (Exception Ex) { }

                try
                {
                    mailMsg.Bcc.Clear();

                    if (!string.IsNullOrEmpty(((Mail)genericMessageItem).BCC))
                    {
                        string[] BCCArray = ((Mail)genericMessageItem).BCC.Split(AddressSeparators, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string name in BCCArray)
                        {
                            try
                            {
                                mailMsg.Bcc.Add(new MailAddress(name, true));
                            }
                            catch (Exception Ex)
                            {
                                MessageClass.ObjLogger.Error("MailToMSGConverter->SetProperties :: " + name, Ex);
                            }
                        }
                    }
                    else
                        mailMsg.Bcc.Add(" ");
                }
                catch (Exception Ex)
                { }

                try
                {
                    // Importance 0, 1 and 2 map to Low, Normal and High. Any other value leaves
                    // the priority read from the EML.
                    switch (((Mail)genericMessageItem).Importance)
                    {
                        case 0:
                            mailMsg.Priority = MailPriority.Low;
                            break;
                        case 1:
                            mailMsg.Priority = MailPriority.Normal;
                            break;
                        case 2:
                            mailMsg.Priority = MailPriority.High;
                            break;
                    }
                }
                catch (Exception Ex)
                {
                    MessageClass.ObjLogger.Error("MailToMSGConverter->set Importance  :: ", Ex);

                }
                try
                {
                    string p_sender = "";
                    // The email address is preferred. The sender name is used only when the
                    // address is empty, and From is left as loaded when both are empty.
                    if (!string.IsNullOrEmpty(((Mail)genericMessageItem).SenderEmailAddress) || !string.IsNullOrEmpty(((Mail)genericMessageItem).SenderName))
                    {
                        if (string.IsNullOrEmpty(((Mail)genericMessageItem).SenderEmailAddress))
                        {
                            p_sender = ((Mail)genericMessageItem).SenderName;
                        }
                        else
                        {
                            p_sender = ((Mail)genericMessageItem).SenderEmailAddress;
                        }
                        mailMsg.From = new MailAddress(p_sender, true);
                    }
                }
                catch (Exception Ex) { }
                try
                {
                    // HTML wins when present. It goes into both HtmlBody and Body. Plain text is
                    // used only when there is no HTML, and when both are empty the EML's own body
                    // stays.
                    if (!string.IsNullOrEmpty(((Mail)genericMessageItem).HTMLBody))
                    {
                        mailMsg.Body = string.Empty;
                        mailMsg.HtmlBody = string.Empty;
                        mailMsg.IsBodyHtml = true;
                        mailMsg.HtmlBody = ((Mail)genericMessageItem).HTMLBody;
                        mailMsg.Body = ((Mail)genericMessageItem).HTMLBody;
                    }
                    else if (!string.IsNullOrEmpty(((Mail)genericMessageItem).Body))
                    {
                        mailMsg.Body = string.Empty;
                        mailMsg.HtmlBody = string.Empty;
                        mailMsg.IsBodyHtml = false;
                        mailMsg.Body = ((Mail)genericMessageItem).Body;
                    }
                }
                catch (Exception Ex)
                {
                    MessageClass.ObjLogger.Error("MailToMSGConverter-> SetProperties  :: ", Ex);
                    MessageClass.ObjLogger.Error("Stack Strace :: " + Ex.StackTrace);
                }
                // The subject from the EML is kept. The Mail item's subject fills it only when the
                // loaded message has none.
                if (!string.IsNullOrEmpty(((Mail)genericMessageItem).Subject) && string.IsNullOrEmpty(mailMsg.Subject))
                {
                    mailMsg.Subject = ((Mail)genericMessageItem).Subject;
                }
                #region Reply To

                try
                {
                    string[] StringsToMatch = { "\r\n" };
                    string StringToMatch = "Reply-To:";
                    string StringToMatchInReplyto = "In-Reply-To:";
                    // Splitting on a char array breaks on each CR and each LF separately.
                    // RemoveEmptyEntries drops the blank pieces between them, which leaves one
                    // header line per element.
                    char[] chars = StringsToMatch[0].ToCharArray();

                    String[] parts = null;
                    if (!string.IsNullOrEmpty(((Mail)genericMessageItem).TransportMessageHeader))
                    {
                        parts = ((Mail)genericMessageItem).TransportMessageHeader.Split(chars, StringSplitOptions.RemoveEmptyEntries);

                        for (int i = 0; i < parts.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(parts[i]))
                            {
                                // The match ignores case and excludes In-Reply-To lines. Each
                                // matching line clears the list first, so the last Reply-To line
                                // in the header wins.
                                if (parts[i].ToLower().Contains(StringToMatch.ToLower()) && !parts[i].ToLower().Contains(StringToMatchInReplyto.ToLower()))
                                {
                                    mailMsg.ReplyToList.Clear();
                                    mailMsg.ReplyToList.Add(parts[i].Substring(parts[i].IndexOf(':') + 1));
                                }
                            }
                        }
                    }
                }
                catch (Exception Ex)
                { }
                #endregion Reply To
                #region Embedded images
                // Hidden attachments not flagged as embedded are matched to a linked resource by
                // file name. Their ContentID in the HTML is then replaced with that resource's
                // ContentId, so the image reference points at the resource in the saved MSG.
                if (genericMessageItem.Attachments != null && genericMessageItem.Attachments.Count > 0)
                {
                    for (int i = 0; i < genericMessageItem.Attachments.Count; i++)
                    {
                        try
                        {
                            TORTEZA.SysMessagingItems.Attachment attachment = (TORTEZA.SysMessagingItems.Attachment)genericMessageItem.Attachments[i];
                            if (attachment.Hidden && (!attachment.IsEmbeded))
                            {

                                for (int j = 0; j < mailMsg.LinkedResources.Count; j++)
                                {
                                    Aspose.Email.LinkedResource _res = mailMsg.LinkedResources[j];
                                    // Only the first resource whose content-type name equals the
                                    // attachment's file name is used. An attachment with no match
                                    // leaves the HTML unchanged.
                                    if (attachment.FileName.Equals(_res.ContentType.Name))
                                    {
                                        mailMsg.LinkedResources[j].ContentId = _res.ContentId; 
                                        mailMsg.HtmlBody = mailMsg.HtmlBody.Replace(attachment.ContentID, mailMsg.LinkedResources[j].ContentId);
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception Ex)
                        {
                        }
                    }
                }
                #endregion Embedded images
            }
            catch (Exception Ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter-> SetProperties  :: ", Ex);
                MessageClass.ObjLogger.Error("Stack Strace :: " + Ex.StackTrace);
            }
        }
        /// <summary>
        /// Entry point for the Methods-helper route. It stores p_DiskFullInfo in m_diskFullInfo,
        /// which also shapes the next Aspose-route retry on a full drive.
        /// </summary>
        internal bool SaveMail(CreateParams ObjParams, out string SavedFilePath, out bool FileNameChanged, bool p_DiskFullInfo)
        {
            bool Export = false;
            SavedFilePath = null;
            FileNameChanged = false;
            m_diskFullInfo = p_DiskFullInfo;
            try
            {
                Export = convertMailToMSG(ObjParams, out SavedFilePath, out FileNameChanged);
            }
            catch (Exception Ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter->SaveMail :: ", Ex);
                MessageClass.ObjLogger.Error(" StackTrace:: " + Ex.StackTrace);
            }
            finally
            {
                ObjParams = null;
            }
            return Export;
        }
        
        /// <summary>
        /// Rewrites an MSG that is already saved. It reads the file back through MailBee, sets the
        /// Received header from the mail's received time and the sent date from SentOn, deletes the
        /// file and writes it again to the same path.
        /// </summary>
        private void ModifyMSGProperties(string SavedFilePath, CreateParams ObjParams)
        {
            Mbee.MailMessage objMailMessage = new Mbee.MailMessage();
            Mail objMail = null;
            MsgConvert ObjMsgConverter = new MsgConvert();
            try
            {
                objMail = (Mail)ObjParams.objGenericMsgItem;
                objMailMessage = ObjMsgConverter.MsgToMailMessage(SavedFilePath);
                // Convert.ToString formats the DateTime with the current culture, so the header
                // text depends on the machine's locale settings.
                objMailMessage.Headers["Received"] = Convert.ToString(objMail.ReceivedDateTime);
                objMailMessage.DateSent = objMail.SentOn;
                if (File.Exists(SavedFilePath)) File.Delete(SavedFilePath);
                ObjMsgConverter.MailMessageToMsg(objMailMessage, SavedFilePath);

            }
            catch (Exception Ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter-> == ModifyMSGProperties  :: ", Ex);
                MessageClass.ObjLogger.Error(" StackTrace:: " + Ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds the same target path as the Aspose route but converts through the Methods
        /// helpers. It tries CheckEmbededAttachment first and ConvertEmlToMSG when that returns
        /// false. If both fail on a long path and a ShortFolderPath exists, it repeats them once
        /// under a forced short path.
        /// </summary>
        private bool convertMailToMSG(CreateParams ObjParams, out string SavedFilePath, out bool FileNameChanged)
        {
            bool Export = false;
            string FilePath = null;
            SavedFilePath = null;
            bool PathChanged = false;
            FileNameChanged = false;
            try
            {   
                bool blnValidate = objMethods.ValidateParameters(ObjParams.DestinationFolderPath, ObjParams.DestinationFileNameWithoutExtension, ObjParams.objGenericMsgItem);
                if (!blnValidate)
                {
                    return Export;
                }
                ObjParams.DestinationFileNameWithoutExtension = objMethods.RemoveInvalidCharsFromFileName(ObjParams.DestinationFileNameWithoutExtension);

                if (ObjParams.demoLimitationDetails != null)
                {
                    MessageClass.DEMO_HTML_TEXT = ObjParams.demoLimitationDetails.HTMLDEMOTEXT;
                    MessageClass.IsDemoVersion = ObjParams.demoLimitationDetails.IS_DEMO_VERSION;
                }
                FilePath = ObjParams.DestinationFolderPath.TrimEnd('\\') + "\\" + ObjParams.DestinationFileNameWithoutExtension + MessageClass.FileExtension;
                FilePath = objMethods.GetShortFilePathIfExceedsLongPath(ObjParams.ShortFolderPath, FilePath, false, out PathChanged);
                FileNameChanged = PathChanged;
                // Its result alone decides whether ConvertEmlToMSG runs. A true result skips the
                // second converter.
                Export = objMethods.CheckEmbededAttachment(((Mail)ObjParams.objGenericMsgItem).m_strEMLFilePath, ObjParams.TempStorageFolderPath, FilePath, m_diskFullInfo);
                // FilePath is passed by ref, so the path reported at the end is whatever the
                // converter left in it.
                if (!Export)
                    Export = objMethods.ConvertEmlToMSG(((Mail)ObjParams.objGenericMsgItem).m_strEMLFilePath, ref FilePath, m_diskFullInfo);
                // The forced retry runs only after both converters have failed, only when the path
                // counts as long, and only when a ShortFolderPath is available.
                if (!Export && objMethods.IsLongFilePath(FilePath))
                {
                    if (!string.IsNullOrEmpty(ObjParams.ShortFolderPath))
                    {
                        // The true argument asks for the short form even though the first call
                        // with false kept or produced this path. The new PathChanged then decides
                        // whether the event fires.
                        FilePath = objMethods.GetShortFilePathIfExceedsLongPath(ObjParams.ShortFolderPath, FilePath, true, out PathChanged);
                        FileNameChanged = PathChanged;
                        Export = objMethods.CheckEmbededAttachment(((Mail)ObjParams.objGenericMsgItem).m_strEMLFilePath, ObjParams.TempStorageFolderPath, FilePath, m_diskFullInfo);
                        if (!Export)
                            Export = objMethods.ConvertEmlToMSG(((Mail)ObjParams.objGenericMsgItem).m_strEMLFilePath, ref FilePath, m_diskFullInfo);
                    }
                }
                if (PathChanged && Export)
                {
                    ExportFileInfo ObjFileInfo = new ExportFileInfo();
                    ObjFileInfo.OriginalFileName = ObjParams.DestinationFolderPath.TrimEnd('\\') + "\\" + ObjParams.DestinationFileNameWithoutExtension + MessageClass.FileExtension;
                    ObjFileInfo.ChangedFileName = FilePath;
                    if (null != eOnLongPathToExport)
                    {
                        eOnLongPathToExport(ObjFileInfo);
                    }
                }
                // Set even when Export is false, so callers must check the return value before
                // trusting SavedFilePath.
                SavedFilePath = FilePath;
            }
            catch (Exception Ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter->convertMailToMSG :: ", Ex);
                MessageClass.ObjLogger.Error("Stack Strace :: " + Ex.StackTrace);
            }
            finally
            {
                ObjParams = null;
                FilePath = null;
            }
            return Export;
        }
    }
}
