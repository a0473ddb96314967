/*
 * Exports mails into mbox files, one per mail folder, by appending each mail's saved EML text
 * after a From_ separator line. The factory passes its CreateWriterParams to the writer, which
 * keeps them for the target root and the write mode. AddFolder must run for a folder before
 * AddItem, so that the directory exists and, in NEW mode, the file starts empty.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using TORTEZA.MailExaminerCommon;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using TORTEZA.Writer.SysWriterCommon;

namespace MBOXWriter
{
    /// <summary>The factory MailBackup's WritingManager finds by reflection in MBOXWriter.dll.</summary>
    public class MBOXWriterFactory : IWriterFactory
    {
        public override IWriter CreateInstance(CreateWriterParams p_objParams)
        {
            return new MBOXFileWriter(p_objParams);
        }
    }

    /// <summary>Writes one mbox file per folder, "folder path.mbox" under the path WritingManager passes.</summary>
    class MBOXFileWriter : IWriter
    {
        /// <summary>
        /// Matches "From " at a line start after any number of '&gt;'; adding one more '&gt;' keeps
        /// the escaping reversible, e.g. "&gt;From x" becomes "&gt;&gt;From x".
        /// </summary>
        static readonly Regex m_FromLine = new Regex("^(>*From )", RegexOptions.Multiline);
        CreateWriterParams m_objParams;
        public event ExportFileNameChanged onExportFileNameChanged;
        public event ExportDriveFull OnExportDriveFull;
        public bool DiskFullContinue { get; set; }

        internal MBOXFileWriter(CreateWriterParams p_objParams)
        {
            m_objParams = p_objParams;
        }

        string GetMboxPath(Folder p_ObjFolder)
        {
            // Example: root "D:\Backup\" and folder "\Inbox\Sub" give "D:\Backup\Inbox\Sub.mbox";
            // trimming both sides leaves exactly one backslash at the join.
            return m_objParams.p_strPath.TrimEnd('\\') + "\\" + p_ObjFolder.m_folderPath.Trim('\\') + ".mbox";
        }

        public void AddFolder(Folder p_ObjFolder)
        {
            string l_strPath = GetMboxPath(p_ObjFolder);
            // Creates the parent directories of the mbox file, e.g. "D:\Backup\Inbox"; without
            // them the first append would fail.
            Directory.CreateDirectory(l_strPath.Substring(0, l_strPath.LastIndexOf('\\')));
            // In any other mode the existing file is kept, and new mails are appended to it.
            if (m_objParams.objMode == Mode.NEW)
                File.WriteAllText(l_strPath, string.Empty);
        }

        /// <summary>Appends the mail with a From_ line, escaping its body lines that start with "From " (mboxrd).</summary>
        public bool AddItem(Folder p_ObjFolder, CreateParams p_ObjParams)
        {
            Mail l_objMail = (Mail)p_ObjParams.objGenericMsgItem;
            // Code page 28591 (ISO-8859-1) maps every byte to one char, so the EML's bytes pass
            // unchanged through to the append below; CRLF becomes LF to match the mbox line
            // endings.
            string l_strMessage = File.ReadAllText(l_objMail.m_strEMLFilePath, Encoding.GetEncoding(28591)).Replace("\r\n", "\n");
            // An empty sender address would leave the From_ line without its address field, so
            // MAILER-DAEMON is written there instead.
            string l_strSender = string.IsNullOrEmpty(l_objMail.SenderEmailAddress) ? "MAILER-DAEMON" : l_objMail.SenderEmailAddress;
            string l_strFromLine = "From " + l_strSender + " " + l_objMail.SentOn.ToUniversalTime().ToString("ddd MMM d HH:mm:ss yyyy", System.Globalization.CultureInfo.InvariantCulture) + "\n";
            // Trailing LFs are cut and exactly two are added, so each message ends its last line
            // and is followed by one blank line before the next From_ line.
            File.AppendAllText(GetMboxPath(p_ObjFolder), l_strFromLine + m_FromLine.Replace(l_strMessage, ">$1").TrimEnd('\n') + "\n\n", Encoding.GetEncoding(28591));
            return true;
        }

        public void Release() { }
    }
}
