using System.Collections.Generic;
using TORTEZA.SysMessagingItems;

namespace MailBackup.Model
{
    class ViewDTO
    {
        /// <summary>
        /// Must be set before StartBackup, which fills it in and saves it to History. A null value
        /// throws there.
        /// </summary>
        internal History m_ObjCurrentRecord;
        internal SysFrmLoginInfoDTO m_ObjSysFrmLoginInfoDTO = new SysFrmLoginInfoDTO();
        internal List<History> m_HistoryDto;
        internal List<Folder> m_LstFolders = new List<Folder>();
        // The History row the history view resumes; null for a new backup.
        internal History m_ObjResumeRecord;
    }

    class SysFrmLoginInfoDTO
    {
        internal string m_strUserName, m_strPassword;
    }

    /// <summary>One finished backup run, a row of the History table.</summary>
    class History
    {
        internal string m_strUserName, m_strBackupDate, m_strExportType, m_strDestination;
        internal int m_nMailCount;
    }
}
