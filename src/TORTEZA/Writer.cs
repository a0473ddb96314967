/*
 * Contract for writer plug-ins: a subclass of IWriterFactory builds an IWriter from
 * CreateWriterParams (path, NEW or APPEND mode, size limit). The writer then takes AddFolder and
 * AddItem calls, each AddItem with CreateParams holding the message, and Release once done.
 * Writers report renamed output files and a full drive through the two events typed by the
 * delegates at the end.
 */
using TORTEZA.MailExaminerCommon;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer.SysWriterCommon;

namespace TORTEZA.Writer
{
    public class CreateParams
    {
        public GenericMessageItem objGenericMsgItem;
        public string DestinationFolderPath, DestinationFileNameWithoutExtension, ShortFolderPath, TempStorageFolderPath;
        public DemoLimitationDetails demoLimitationDetails;
    }

    public class DemoLimitationDetails
    {
        public string HTMLDEMOTEXT;
        public bool IS_DEMO_VERSION;
    }

    public class ExportFileInfo
    {
        public string OriginalFileName, ChangedFileName;
    }

    public interface IWriter
    {
        event ExportFileNameChanged onExportFileNameChanged;
        event ExportDriveFull OnExportDriveFull;
        bool DiskFullContinue { get; set; }
        bool AddItem(Folder p_ObjFolder, CreateParams p_ObjParams);
        void AddFolder(Folder p_ObjFolder);
        void Release();
    }

    /// <summary>Base of every writer plug-in's factory; WritingManager finds it by reflection.</summary>
    public abstract class IWriterFactory
    {
        public abstract IWriter CreateInstance(CreateWriterParams p_objParams);
    }
}

namespace TORTEZA.Writer.SysWriterCommon
{
    public enum Mode { NEW, APPEND }

    public class CreateWriterParams
    {
        public Mode objMode;
        public string p_strPath;
        /// <summary>
        /// Per-file byte limit; PSTFileWriter treats zero or less as no limit.
        /// </summary>
        public long SizeLimit;
    }
}

namespace TORTEZA.MailExaminerCommon
{
    public delegate void ExportFileNameChanged(TORTEZA.Writer.ExportFileInfo p_objEptFileInfo);
    public delegate void ExportDriveFull();
}
