/*
 * Writer plug-in that stores mails in a PST storage. The factory builds a PSTFileWriter, whose
 * constructor opens or creates the file at once. AddFolder makes sure a folder path exists, and
 * AddItem loads the mail's EML file, converts it and adds it under its folder, splitting to a new
 * file first when needed. Release closes whichever storage is open at the end.
 */
using System.IO;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using TORTEZA.MailExaminerCommon;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using TORTEZA.Writer.SysWriterCommon;

namespace PAW
{
    /// <summary>The factory MailBackup's WritingManager finds by reflection in PAW.dll, for PST and PAW backups.</summary>
    public class PSTWriterFactory : IWriterFactory
    {
        public override IWriter CreateInstance(CreateWriterParams p_objParams)
        {
            return new PSTFileWriter(p_objParams);
        }
    }

    /// <summary>Writes folders and mails into the .pst file WritingManager passes; goes on in "name(1).pst" ... when SizeLimit would be passed.</summary>
    class PSTFileWriter : IWriter
    {
        CreateWriterParams m_objParams;
        PersonalStorage m_objStorage;
        /// <summary>
        /// Running byte count for the open file: its length when opened plus each added EML file's
        /// size, not the file's real growth.
        /// </summary>
        long m_lSize;
        int m_nFileCount = 0;
        public event ExportFileNameChanged onExportFileNameChanged;
        public event ExportDriveFull OnExportDriveFull;
        public bool DiskFullContinue { get; set; }

        internal PSTFileWriter(CreateWriterParams p_objParams)
        {
            m_objParams = p_objParams;
            OpenStorage(m_objParams.p_strPath, m_objParams.objMode);
        }

        void OpenStorage(string p_strPath, Mode p_Mode)
        {
            // Creates the parent folder from the text before the last backslash; a path without a
            // backslash gives LastIndexOf -1, and Substring then throws.
            Directory.CreateDirectory(p_strPath.Substring(0, p_strPath.LastIndexOf('\\')));
            m_objStorage = p_Mode == Mode.APPEND && File.Exists(p_strPath) ? PersonalStorage.FromFile(p_strPath) : PersonalStorage.Create(p_strPath, FileFormatVersion.Unicode);
            m_lSize = new FileInfo(p_strPath).Length;
        }

        FolderInfo GetFolder(Folder p_ObjFolder)
        {
            FolderInfo l_objFolder = m_objStorage.RootFolder;
            // Walks the backslash path from the root and creates each missing level. Empty
            // segments are skipped, so \Inbox\\Work means Inbox, then Work.
            foreach (string l_strName in p_ObjFolder.m_folderPath.Split(new[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries))
                l_objFolder = l_objFolder.GetSubFolder(l_strName) ?? l_objFolder.AddSubFolder(l_strName);
            return l_objFolder;
        }

        public void AddFolder(Folder p_ObjFolder)
        {
            GetFolder(p_ObjFolder);
        }

        public bool AddItem(Folder p_ObjFolder, CreateParams p_ObjParams)
        {
            string l_strEMLFilePath = ((Mail)p_ObjParams.objGenericMsgItem).m_strEMLFilePath;
            long l_lMailSize = new FileInfo(l_strEMLFilePath).Length;
            // A SizeLimit of zero or less disables splitting. With a limit of 100 MB, 98 MB
            // counted and a 3 MB mail, 101 > 100, so the storage is closed and "backup(1).pst" is
            // opened. Later splits give "(2)" and so on, always built from the first path. A mail
            // larger than the limit still goes alone into the fresh file.
            if (m_objParams.SizeLimit > 0 && m_lSize + l_lMailSize > m_objParams.SizeLimit)
            {
                m_objStorage.Dispose();
                m_nFileCount++;
                OpenStorage(m_objParams.p_strPath.Substring(0, m_objParams.p_strPath.LastIndexOf('.')) + "(" + m_nFileCount + ").pst", Mode.NEW);
            }
            // The folder is looked up per mail, so after a split it is created again in the new
            // file.
            using (MailMessage l_objMail = MailMessage.Load(l_strEMLFilePath, new EmlLoadOptions()))
                GetFolder(p_ObjFolder).AddMessage(MapiMessage.FromMailMessage(l_objMail));
            m_lSize += l_lMailSize;
            return true;
        }

        public void Release()
        {
            m_objStorage.Dispose();
        }
    }
}
