/*
 * Helpers for turning a mail's EML file into an MSG file on disk. They check free space at the
 * destination, validate input, make a file name legal, shorten over-long paths, pick an unused
 * name and run the conversion. Low disk space and I/O failures during conversion are reported
 * through eDriveFullInfo. The space check also sets MailToMSGConverter's static drive-full flag.
 * The space check and the conversion log their errors instead of throwing, so callers learn of a
 * failure only through the flag or a false result.
 */
using System;
using System.IO;
using System.Linq;
using MailBee.Outlook;
using MimeKit;
using MSGWriter;
using TORTEZA.SysMessagingItems;

namespace TORTEZA.MessagingHelper
{
    class Methods
    {
        public delegate void ExportDriveFullInfo();
        public event ExportDriveFullInfo eDriveFullInfo;
        /// <summary>
        /// Path's set of invalid file-name characters joined with the path and wildcard characters;
        /// Union drops duplicates, so each character is replaced only once.
        /// </summary>
        static readonly char[] m_InvalidFileNameChars = Path.GetInvalidFileNameChars().Union("\\/:*?\"<>|").ToArray();

        internal void checkIfMinimumSpaceAvailableAtDestination(string p_strDestFolder, long p_lMailSize)
        {
            try
            {
                // The drive comes from the root of the full path, so a relative destination is
                // first resolved against the current directory.
                DriveInfo l_objDrive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(p_strDestFolder)));
                // Example: a 2 MB mail needs at least 12 MB free, which is the mail plus
                // MinimumFreeSpace.
                if (l_objDrive.AvailableFreeSpace >= p_lMailSize + MessageClass.MinimumFreeSpace)
                    return;
                if (null != eDriveFullInfo)
                    eDriveFullInfo();
                // Free space is read again after the event, so if a handler freed enough room the
                // flag ends false and the export can go on.
                MailToMSGConverter.m_ExportFaildDueToDriveFullError = l_objDrive.AvailableFreeSpace < p_lMailSize + MessageClass.MinimumFreeSpace;
            }
            catch (Exception Ex)
            {
                MessageClass.ObjLogger.Error("Methods->checkIfMinimumSpaceAvailableAtDestination :: ", Ex);
            }
        }

        internal bool ValidateParameters(string p_strDestFolder, string p_strFileName, GenericMessageItem p_objItem)
        {
            Mail l_objMail = p_objItem as Mail;
            // An empty file name passes and only null is refused; the item must also be a Mail
            // whose EML file exists.
            return !string.IsNullOrEmpty(p_strDestFolder) && p_strFileName != null && l_objMail != null && File.Exists(l_objMail.m_strEMLFilePath);
        }

        internal string RemoveInvalidCharsFromFileName(string p_strFileName)
        {
            foreach (char l_chInvalid in m_InvalidFileNameChars)
                p_strFileName = p_strFileName.Replace(l_chInvalid, '_');
            return p_strFileName;
        }

        internal bool IsLongFilePath(string p_strFilePath)
        {
            return p_strFilePath.Length > MessageClass.MaxPathLength;
        }

        /// <summary>Moves a file whose path is too long (or any file, when forced) into the short folder, cutting its name to fit.</summary>
        internal string GetShortFilePathIfExceedsLongPath(string p_strShortFolderPath, string p_strFilePath, bool p_bForce, out bool p_bPathChanged)
        {
            p_bPathChanged = false;
            if (!p_bForce && !IsLongFilePath(p_strFilePath))
                return p_strFilePath;
            // When no short folder is given, the file keeps its own folder and only its name is
            // cut.
            string l_strFolder = string.IsNullOrEmpty(p_strShortFolderPath) ? p_strFilePath.Substring(0, p_strFilePath.LastIndexOf('\\')) : p_strShortFolderPath.TrimEnd('\\');
            string l_strName = Path.GetFileNameWithoutExtension(p_strFilePath.Substring(p_strFilePath.LastIndexOf('\\') + 1));
            // Room left for the name: for folder "C:\Out" (6 chars) it is 242 - 6 - 1 for the
            // backslash - 4 for ".msg" = 231 characters.
            int l_nRoom = MessageClass.MaxPathLength - l_strFolder.Length - 1 - MessageClass.FileExtension.Length;
            // If the folder alone leaves no room, the original path is returned and p_bPathChanged
            // stays false.
            if (l_nRoom < 1)
                return p_strFilePath;
            Directory.CreateDirectory(l_strFolder);
            p_bPathChanged = true;
            // The result always ends in ".msg", whatever extension the input path had.
            return l_strFolder + "\\" + l_strName.Substring(0, Math.Min(l_nRoom, l_strName.Length)) + MessageClass.FileExtension;
        }

        internal string GetNewFilePathIfFileAlreadyExists(string p_strFilePath)
        {
            string l_strBase = p_strFilePath.Substring(0, p_strFilePath.Length - Path.GetExtension(p_strFilePath).Length);
            string l_strNewPath = p_strFilePath;
            // Tries "name(1).ext", then "name(2).ext" and so on until a path is free; a path that
            // is not in use comes back unchanged.
            for (int l_nCount = 1; File.Exists(l_strNewPath); l_nCount++)
                l_strNewPath = l_strBase + "(" + l_nCount + ")" + Path.GetExtension(p_strFilePath);
            return l_strNewPath;
        }

        /// <summary>Converts a mail whose EML holds embedded (inline, Content-ID) parts; returns false for any other mail.</summary>
        internal bool CheckEmbededAttachment(string p_strEmlPath, string p_strTempFolder, string p_strMsgPath, bool p_bDiskFullInfo)
        {
            try
            {
                // Only parts that have a Content-ID and are not marked as attachments count; a
                // mail whose EML cannot be parsed is logged and treated as having none.
                if (!MimeMessage.Load(p_strEmlPath).BodyParts.Any(p => !string.IsNullOrEmpty(p.ContentId) && !p.IsAttachment))
                    return false;
            }
            catch (Exception Ex)
            {
                MessageClass.ObjLogger.Error("Methods->CheckEmbededAttachment :: ", Ex);
                return false;
            }
            return ConvertEmlToMSG(p_strEmlPath, ref p_strMsgPath, p_bDiskFullInfo);
        }

        internal bool ConvertEmlToMSG(string p_strEmlPath, ref string p_strMsgPath, bool p_bDiskFullInfo)
        {
            try
            {
                // The ref path is updated to the free name that was chosen, so the caller learns
                // where the MSG was written.
                p_strMsgPath = GetNewFilePathIfFileAlreadyExists(p_strMsgPath);
                new MsgConvert().EmlToMsg(p_strEmlPath, p_strMsgPath);
                // Success is judged only by the file existing after the conversion.
                return File.Exists(p_strMsgPath);
            }
            catch (IOException Ex)
            {
                MessageClass.ObjLogger.Error("Methods->ConvertEmlToMSG :: ", Ex);
                // Only I/O errors can raise the drive-full event, and only when the caller asked
                // for disk-full handling.
                if (p_bDiskFullInfo && null != eDriveFullInfo)
                    eDriveFullInfo();
            }
            catch (Exception Ex)
            {
                MessageClass.ObjLogger.Error("Methods->ConvertEmlToMSG :: ", Ex);
            }
            return false;
        }
    }
}
