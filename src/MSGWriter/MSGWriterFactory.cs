/*
 * Saves each mail as an MSG file through MailToMSGConverter. The factory ignores
 * CreateWriterParams. The writer forwards the converter's drive-full and long-path events as its
 * own OnExportDriveFull and onExportFileNameChanged, and keeps DiskFullContinue inside the
 * converter itself.
 */
using TORTEZA.MailExaminerCommon;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using TORTEZA.Writer.SysWriterCommon;

namespace MSGWriter
{
    /// <summary>The factory MailBackup's WritingManager finds by reflection in MSGWriter.dll.</summary>
    public class MSGWriterFactory : IWriterFactory
    {
        public override IWriter CreateInstance(CreateWriterParams p_objParams)
        {
            return new MSGFileWriter();
        }
    }

    class MSGFileWriter : IWriter
    {
        MailToMSGConverter m_objConverter = new MailToMSGConverter();
        public event ExportFileNameChanged onExportFileNameChanged;
        public event ExportDriveFull OnExportDriveFull;
        // the converter's disk-full flag: it retries a save on a full drive only while this is true
        public bool DiskFullContinue { get { return m_objConverter.m_diskFullInfo; } set { m_objConverter.m_diskFullInfo = value; } }

        internal MSGFileWriter()
        {
            // The handlers check for subscribers when the converter raises an event, so listeners
            // attached after construction still receive it.
            m_objConverter.eDriveFullInfo += delegate { if (null != OnExportDriveFull) OnExportDriveFull(); };
            m_objConverter.eOnLongPathToExport += delegate (ExportFileInfo p_objInfo) { if (null != onExportFileNameChanged) onExportFileNameChanged(p_objInfo); };
        }

        public bool AddItem(Folder p_ObjFolder, CreateParams p_ObjParams)
        {
            string l_strSavedPath, l_strOriginalPath;
            bool l_bNameChanged;
            // The first save method is tried first; only when it returns false does SaveMail run,
            // and its result becomes the writer's answer.
            if (m_objConverter.SaveMailUsingAspose(p_ObjParams, out l_strSavedPath, out l_bNameChanged, DiskFullContinue, out l_strOriginalPath))
                return true;
            return m_objConverter.SaveMail(p_ObjParams, out l_strSavedPath, out l_bNameChanged, DiskFullContinue);
        }

        /// <summary>
        /// Folders need no setup here, since AddItem passes only the item's parameters to the
        /// converter.
        /// </summary>
        public void AddFolder(Folder p_ObjFolder) { }

        public void Release() { }
    }
}
