/*
 * Drives a mail backup export by loading a writer for the chosen format from a plugin DLL and
 * routing each mail to it, or, for EML, by moving the mail's temporary EML file into a folder tree
 * directly. IntializeWriter builds the output path and calls CreateBackupFile, which reads an
 * encrypted XML map of writer names to DLLs, loads the DLL by reflection and subscribes to the
 * writer's drive-full and file-renamed events. AddItem, AddItems and AddFolder then hand mails and
 * folders to that writer, and ReleaseWriter ends its use. The static Constants.m_MailCount is the
 * shared running count: the list constructor seeds it, and each successful write increments it and
 * raises onItemFound. On a full drive the user is asked whether to continue, which either lets
 * writing go on or sets Constants.StopExportOnDriveFull and raises eDriveFull, while the path
 * helpers keep file paths under a fixed length and make names unique.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Security.Cryptography;

using MailBackup.Common;

using TORTEZA.SysMessagingItems;
using TORTEZA.MailExaminerCommon;
using TORTEZA.Writer;
using TORTEZA.Writer.SysWriterCommon;
using CreateParams = TORTEZA.Writer.CreateParams;

namespace MailBackup.Model
{
     class WritingManager
    {
        #region Variables

        /// <summary>
        /// Writer created by CreateBackupFile; stays null until that succeeds, and it is the target
        /// of AddItem, AddItems, AddFolder and ReleaseWriter.
        /// </summary>
        private IWriter m_objWriter;        
        /// <summary>
        /// Set by CreateBackupFile and read by AddItem to choose how each mail is written.
        /// </summary>
        private ExportType m_ExportType;

        /// <summary>
        /// Folders looked up by ID in GetFolderItem so that each mail is passed to the writer with
        /// its own Folder object.
        /// </summary>
        private List<Folder> m_LstFolders = null;
        
        /// <summary>
        /// When true, CreateWriterObject asks the writer for APPEND mode instead of NEW, so it must
        /// be set before CreateBackupFile.
        /// </summary>
        public bool m_isResume = false;
        /// <summary>
        /// Continue flag used when no writer exists, as in EML export: the drive-full handler
        /// stores the user's answer here, and the move loop in ConvertMailToEml only runs while it
        /// is true.
        /// </summary>
        public bool blDiskFullContinue = false;

        #endregion //Variables

        #region Events

        /// <summary>
        /// Raised with the current Constants.m_MailCount after each mail is processed.
        /// </summary>
        internal event ItemFound onItemFound;
        /// <summary>
        /// Raised by StopExport once the user declines to continue after a drive-full prompt.
        /// </summary>
        internal event ExportedDrivefull eDriveFull;
        /// <summary>
        /// Raised when an output file name differs from the one first planned, carrying the
        /// original and the changed name in an ExportFileInfo.
        /// </summary>
        internal event FileNameChanged eFileNameChanged;
        #endregion Events
        #region Constructor
        internal WritingManager()
        {
            m_objWriter = null;
            m_LstFolders = null;
        }
        /// <summary>
        /// Writes lastEmailCount into the static Constants.m_MailCount, so the running count
        /// continues from that value rather than from zero.
        /// </summary>
        internal WritingManager(List<Folder> p_LstFolders, int lastEmailCount)
        {
            m_objWriter = null;
            m_LstFolders = null;
            Constants.m_MailCount = lastEmailCount;
            m_LstFolders = p_LstFolders;
        }
        #endregion

        #region Events

        /// <summary>
        /// Relays the writer's rename notification to eFileNameChanged subscribers; an exception
        /// from a subscriber is logged and does not reach the writer.
        /// </summary>
        private void Writer_onExportFileNameChanged(ExportFileInfo p_objEptFileInfo)
        {
            try
            {
                //this method will invoke to update the view in UI
                if (null != eFileNameChanged)
                    eFileNameChanged(p_objEptFileInfo);
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "Writer_onExportFileNameChanged", exp);
            }
        }

        /// <summary>
        /// Handles a full drive for both the loaded writer and the EML move loop. A "No" answer
        /// clears the continue flag and stops the export, and a "Yes" answer sets the flag so the
        /// caller retries. The flag goes on the writer when one exists and otherwise on
        /// blDiskFullContinue. Exceptions are swallowed so the writer's callback never throws.
        /// </summary>
        void f_objWriter_OnExportDriveFull()
        {
            try
            {               
                if (DialogResult.No == Messages.ShowAlert(AppSettings.ProductTitle, Common.Common.FREE_UP_DRIVE_SPACE_AND_CONTINUE, Messages.Choice.YESNO, Messages.IconType.INFORMATION))
                {
                    if (null != m_objWriter) m_objWriter.DiskFullContinue = false;
                    else blDiskFullContinue = false;
                    // StopExport sets the same flag again and then raises eDriveFull.
                    Constants.StopExportOnDriveFull = true;
                    StopExport();
                }
                else
                {
                    if (null != m_objWriter) m_objWriter.DiskFullContinue = true;
                    else blDiskFullContinue = true;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets Constants.StopExportOnDriveFull and notifies eDriveFull subscribers; exceptions
        /// from subscribers are ignored.
        /// </summary>
        private void StopExport()
        {
            try
            {
                Constants.StopExportOnDriveFull = true;
                if (null != eDriveFull)
                    eDriveFull();
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Creates and wires the writer for one export format and returns whether m_objWriter is
        /// non-null afterwards. Each case looks up the DLL name for a writer name in the XML map,
        /// builds the path next to the executing assembly, creates the writer through reflection
        /// and subscribes the drive-full and rename handlers. The EML case creates no writer. Any
        /// exception is logged and the method returns false.
        /// </summary>
        public bool CreateBackupFile(ExportType p_ExportType, string p_strDestPath)
        {
            bool retVal = false;
            string strWriterDLLFullPath = string.Empty;
            IWriter objWriter = null;
            try
            {
                this.m_ExportType = p_ExportType;
                switch (p_ExportType)
                {
                    case ExportType.PST:
                        string strClassname;
                        string strDllName;

                        // Only the DLL name is used here; if no entry matches, strDllName is empty
                        // and the path ends in a backslash, so the file check in
                        // LoadDllFromPathUsingReflection returns null.
                        GetClassNameFromWriterXMLFile(Constants.WriterName.PSTWriter, out strClassname, out strDllName);
                        strWriterDLLFullPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + strDllName;
                        objWriter = (IWriter)CreateWriterObject(p_ExportType, strWriterDLLFullPath, p_strDestPath);
                        // A null result is logged and m_objWriter is left as it was, so the method
                        // returns true only when a writer is already held.
                        if (objWriter == null)
                        {
                            MessageConst.m_ExceptionLogger.LogError("WritingManager", "CreateBackupFile", "Writer Object Unable To Initialsise...\n" + strWriterDLLFullPath);
                        }
                        else
                        {
                            objWriter.onExportFileNameChanged += new ExportFileNameChanged(Writer_onExportFileNameChanged);
                            objWriter.OnExportDriveFull += new ExportDriveFull(f_objWriter_OnExportDriveFull);
                            this.m_objWriter = objWriter;
                        }
                        break;

                    case ExportType.MBOX:
                        GetClassNameFromWriterXMLFile(Constants.WriterName.MBOXWriter, out strClassname, out strDllName);
                        strWriterDLLFullPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + strDllName;
                        objWriter = (IWriter)CreateWriterObject(p_ExportType, strWriterDLLFullPath, p_strDestPath);
                        // Unlike the PST and PAW cases there is no null check here, so a failed
                        // load throws on this line and the outer catch returns false.
                        objWriter.OnExportDriveFull += new ExportDriveFull(f_objWriter_OnExportDriveFull);
                        this.m_objWriter = objWriter;
                        m_objWriter.onExportFileNameChanged += new ExportFileNameChanged(Writer_onExportFileNameChanged);
                        break;

                    case ExportType.EML:
                        break;

                    case ExportType.MSG:

                        GetClassNameFromWriterXMLFile(Constants.WriterName.MSGWriter, out strClassname, out strDllName);
                        strWriterDLLFullPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + strDllName;
                        objWriter = (IWriter)CreateWriterObject(p_ExportType, strWriterDLLFullPath, p_strDestPath);
                        objWriter.OnExportDriveFull += new ExportDriveFull(f_objWriter_OnExportDriveFull);
                        this.m_objWriter = objWriter;
                        m_objWriter.onExportFileNameChanged += new ExportFileNameChanged(Writer_onExportFileNameChanged);
                        break;

                    case ExportType.PAW:
                        GetClassNameFromWriterXMLFile(Constants.WriterName.PAWWrite, out strClassname, out strDllName);
                        // The PAW case loads a fixed file name beside the executing assembly
                        // rather than the DLL name read from the XML.
                        strWriterDLLFullPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\PAW.dll";
                        objWriter = (IWriter)CreateWriterObject(p_ExportType, strWriterDLLFullPath, p_strDestPath);
                        if (objWriter == null)
                        {
                            MessageConst.m_ExceptionLogger.LogError("WritingManager", "CreateBackupFile", "Writer Object Unable To Initialsise...\n" + strWriterDLLFullPath);
                        }
                        else
                        {
                            objWriter.OnExportDriveFull += new ExportDriveFull(f_objWriter_OnExportDriveFull);
                            objWriter.onExportFileNameChanged += new ExportFileNameChanged(Writer_onExportFileNameChanged);
                            this.m_objWriter = objWriter;
                        }
                        break;
                }
                // Reports success by whether a writer is held, not by which case ran.
                retVal = null != this.m_objWriter;
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "CreateBackupFile", exp);
                return false;
            }
            finally
            {
                strWriterDLLFullPath = null;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the size ceiling for the version number from GetOutlookVersion, in the units
        /// CreateWriterObject multiplies by 1024 three times. For example, 2010 gives 45. A version
        /// not listed in the switch keeps the starting value of 18.
        /// </summary>
        public int GetMaxPstSize()
        {
            int nMaxPSTSize = 18; 
            try
            { 
                switch(GetOutlookVersion())
                {
                    case 2000:
                    nMaxPSTSize = 2; 
                    break;
                    case 2002:
                    nMaxPSTSize = 2; 
                    break;
                    case 2003:
                    nMaxPSTSize = 19; 
                    break;
                    case 2007:
                    nMaxPSTSize = 19; 
                    break;
                    case 2010:
                    nMaxPSTSize = 45; 
                    break;
                    case 2013:
                    nMaxPSTSize = 45;
                    break;
                    case 2016:
                    nMaxPSTSize = 45;
                    break;
                }
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "GetMaxPstSize", exp);
            }
            finally
            {

            }
            return nMaxPSTSize;
        }

        /// <summary>
        /// Reads the default value of the registry key below and maps the number after its last '.'
        /// to a year. For example, "Outlook.Application.16" becomes "16" and then 2016. A missing
        /// value falls back to a string ending in "9", which gives 2000. A missing key, a suffix
        /// not listed (such as "13") or an exception also gives 2000.
        /// </summary>
        internal int GetOutlookVersion()
        {
            RegistryKey rk = null;
            try
            {               
                rk = Registry.ClassesRoot.OpenSubKey("Outlook.Application\\CurVer", false);
                if (rk != null)
                {
                    string szVersion = rk.GetValue("", "Outlook.Application.9").ToString();
                    // The key is closed before parsing, so the returns below do not leave it open;
                    // the catch closes it only when the exception came earlier.
                    rk.Close();

                    int i = szVersion.LastIndexOf(".");
                    if (i >= 0)
                    {
                        // Removes everything up to and including the last '.', leaving only the
                        // version suffix.
                        szVersion = szVersion.Remove(0, i + 1);
                        if (szVersion.Equals("9"))
                        {
                            return 2000;
                        }
                        else if (szVersion.Equals("10"))
                        {
                            return 2002;
                        }
                        else if (szVersion.Equals("11"))
                        {
                            return 2003;
                        }
                        else if (szVersion.Equals("12"))
                        {
                            return 2007;
                        }
                        else if (szVersion.Equals("14"))
                        {
                            return 2010;
                        }
                        else if (szVersion.Equals("15"))
                        {
                            return 2013;
                        }
                        else if (szVersion.Equals("16"))
                        {
                            return 2016;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                if (rk != null) rk.Close();
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "GetOutlookVersion", exp);
            }

            return 2000;
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Looks up a writer's factory class name and DLL name in the encrypted writer XML file.
        /// FileProtection decrypts it to a string, which is parsed, and the first element with the
        /// writer tag that has Name, Dll and ClassName attributes and whose Name matches
        /// case-insensitively supplies both outputs. Both outputs stay empty when the file is
        /// missing, decrypts to nothing, has no match or throws.
        /// </summary>
        private void GetClassNameFromWriterXMLFile(string p_WriterName, out string p_FactoryClassName, out string p_DllName)
        {
            p_FactoryClassName = string.Empty;
            p_DllName = string.Empty;

            FileProtection objFileProtection = null;
            XmlDocument doc = null;
            XmlNodeList lstNodes = null;
            try
            {
                if (File.Exists(Constants.WriterXmlFilePath))
                {
                    objFileProtection = new FileProtection();
                    string xmlString = objFileProtection.DecryptXMLFile(Constants.WriterXmlFilePath);                    
                    if (!string.IsNullOrEmpty(xmlString))
                    {
                        doc = new XmlDocument();
                        doc.LoadXml(xmlString);
                        lstNodes = doc.GetElementsByTagName(Constants.WriterXMLTagName);

                        foreach (XmlNode node in lstNodes)
                        {
                            // Elements missing any of the three attributes are skipped rather than
                            // failing the whole lookup.
                            if (null != node && node.Name.ToLower() == Constants.WriterXMLTagName.ToLower()
                                && null != node.Attributes[Constants.RdrWriXMlAttributes.Name]
                                && null != node.Attributes[Constants.RdrWriXMlAttributes.Dll]
                                && null != node.Attributes[Constants.RdrWriXMlAttributes.ClassName])
                            {
                                if (node.Attributes[Constants.RdrWriXMlAttributes.Name].Value.ToLower() == p_WriterName.ToLower())
                                {
                                    p_FactoryClassName = node.Attributes[Constants.RdrWriXMlAttributes.ClassName].Value;
                                    p_DllName = node.Attributes[Constants.RdrWriXMlAttributes.Dll].Value;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "GetClassNameFromWriterXMLFile", exp);
            }
            finally
            {
                objFileProtection = null;
                doc = null;
                lstNodes = null;
            }
        }

        /// <summary>
        /// Packs a CreateWriterParams holding the mode, destination path and, for PST only, a byte
        /// size limit into a one-element argument array for the factory's CreateInstance method.
        /// Returns null if anything fails.
        /// </summary>
        private object CreateWriterObject(ExportType p_ExportType, string p_strDllFullPathToLoad, string p_strDestPath)
        {
            object[] objParams = null;
            object obj = null;
            try
            {
                objParams = new object[1];
                CreateWriterParams objCreateParams = new CreateWriterParams();
                if (m_isResume)
                    objCreateParams.objMode = Mode.APPEND;
                else
                    objCreateParams.objMode = Mode.NEW;
                objCreateParams.p_strPath = p_strDestPath;
                if(p_ExportType == ExportType.PST)
                {
                    long lpstsize=GetMaxPstSize();
                    long lSizeDif = 104857600;
                    // Converts the GetMaxPstSize result to bytes and subtracts a fixed 104857600.
                    // For 45: 45 × 1024 × 1024 × 1024 = 48318382080, minus 104857600 gives
                    // 48213524480.
                    objCreateParams.SizeLimit = ((lpstsize*1024)*1024)*1024 - lSizeDif;
                }

                objParams[0] = objCreateParams;
                
                obj = LoadDllFromPathUsingReflection(p_strDllFullPathToLoad, objParams);
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "CreateWriterObject", exp);
            }
            return obj;
        }

        /// <summary>
        /// Loads the assembly at the given path and returns the first writer a factory type in it
        /// produces. A type qualifies when it is a class, checkBaseType finds a base type named
        /// IWriterFactory in its chain, and its direct base type is abstract. Returns null when the
        /// file is missing, no type qualifies or loading fails; a type-loading failure from
        /// GetTypes is logged the same way.
        /// </summary>
        private object LoadDllFromPathUsingReflection(string p_strDLLFullPathToLoad, object[] p_objParams)
        {
            Assembly MyAssembly = null;
            String strInterfaceName = String.Empty;
            object obj = null;
            try
            {

                if (!File.Exists(p_strDLLFullPathToLoad))
                {
                    return null;
                }

                MyAssembly = Assembly.LoadFrom(p_strDLLFullPathToLoad);

                Type[] types = MyAssembly.GetTypes();

                foreach (Type type in types)
                {
                    

                    if (!type.IsInterface && type.IsClass)
                    {

                        if (checkBaseType(type))
                        {
                            if (null != type.BaseType && type.BaseType.IsAbstract)
                            {
                                obj = process(type, "CreateInstance", p_objParams);

                                // Returns on the first qualifying type, even if process returned
                                // null, so later types are never tried.
                                return obj;
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "LoadDllFromPathUsingReflection", exp);               
            }
            return obj;
        }

        /// <summary>
        /// Creates an instance of p_Type with its public parameterless constructor and calls the
        /// named public method on it. The method is looked up by the runtime types of the supplied
        /// arguments; here that means CreateInstance with one CreateWriterParams. A missing method
        /// or constructor ends in a logged exception, and the method returns null.
        /// </summary>
        private object process(Type p_Type, string p_MethodName, object[] p_ParameterForMethod)
        {
            Type[] objParamterInfo = null;
            MethodInfo objMethodInfo = null;
            ConstructorInfo objConstructorInfo = null;
            Type objType = null;
            object objReturnVal = null;
            object objInstance = null;
            int Count = 0;
            try
            {
                objType = p_Type;
                // One slot per argument; GetUpperBound(0) + 1 equals the array length.
                objParamterInfo = new Type[p_ParameterForMethod.GetUpperBound(0) + 1];

                foreach (var p_objParam in p_ParameterForMethod)
                {
                    try
                    {
                        // Count advances on every argument because only the assignment is inside
                        // the if, so a null argument leaves a null slot rather than shifting later
                        // types.
                        if (null != p_objParam)
                            objParamterInfo[Count] = p_objParam.GetType(); Count = Count + 1;
                    }
                    catch (Exception exp)
                    {
                        MessageConst.m_ExceptionLogger.LogError("WritingManager", "process", exp);
                    }
                }
                objMethodInfo = objType.GetMethod(p_MethodName, objParamterInfo);

                objConstructorInfo = objType.GetConstructor(System.Type.EmptyTypes);
                objInstance = objConstructorInfo.Invoke(null);
                objReturnVal = objMethodInfo.Invoke(objInstance, p_ParameterForMethod);
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "process", exp);
            }
            finally
            {
                objMethodInfo = null;
                objConstructorInfo = null;
                objInstance = null;
                objType = null;
                objParamterInfo = null;
            }

            return objReturnVal;
        }
        /// <summary>
        /// Walks up the base-type chain and returns true as soon as a base type's simple name is
        /// exactly "IWriterFactory". The walk stops with false at a base named "object", compared
        /// case-insensitively. For example, for C : B and B : IWriterFactory, checking C looks at
        /// B, recurses into B and finds the match. Only names are compared, not namespaces or
        /// assemblies.
        /// </summary>
        private bool checkBaseType(Type p_type)
        {
            try
            {
                if (null != p_type)
                {
                    if (null != p_type.BaseType)
                    {
                        if (p_type.BaseType.Name.ToLower().CompareTo("object") != 0)
                        {
                            if (p_type.BaseType.Name.CompareTo("IWriterFactory") == 0)
                                return true;

                            return checkBaseType(p_type.BaseType);

                        }
                        else
                            return false;
                    }
                }

            }
            catch (Exception exp)
            {
			   MessageConst.m_ExceptionLogger.LogError("WritingManager", "checkBaseType", exp);
            }
            return false;
        }

        internal void IntializeWriter(string p_strDestPathWithUser, ExportType p_ExportType, string p_strUserName, string p_strDestPath)
        {
            string strPath = string.Empty;

            try
            {
                string EMLPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\Temp\\";

                if (!Directory.Exists(EMLPath))
                    Directory.CreateDirectory(EMLPath);
                try
                {
                   if (p_ExportType.Equals(ExportType.PST) || p_ExportType.Equals(ExportType.PAW))
                       strPath = p_strDestPathWithUser + "\\" + p_strUserName + "." + ExportType.PST.ToString().ToLower();
                   if (p_ExportType.Equals(ExportType.MBOX))
                       strPath = p_strDestPathWithUser + "\\" + p_strUserName + "." + p_ExportType.ToString().ToLower();
                   if (p_ExportType.Equals(ExportType.MSG))
                       strPath = p_strDestPath;

                    // Parameters are passed by value, so this assignment is not seen by the
                    // caller.
                    p_strDestPathWithUser = strPath;

                   if (!(p_ExportType == ExportType.EML))
                       CreateBackupFile(p_ExportType, strPath);
                }
                catch (Exception exp)
                {
                    MessageConst.m_ExceptionLogger.LogError("WritingManager", "IntializeWriter", exp);
                }

            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "IntializeWriter", exp);
            }
           
        }

        /// <summary>
        /// Keeps a destination path within 242 characters. A longer path is rebuilt under
        /// "&lt;ShortFolderPath&gt;\CDTPL", which is created if missing, or under the file's own
        /// folder when ShortFolderPath is empty. The base name is then trimmed, the extension added
        /// back, a unique name chosen and the rename reported through eFileNameChanged. Paths of
        /// 242 characters or fewer, and null or empty input, come back unchanged. If the file name
        /// has no '.', the Substring call throws and the input path is returned after logging.
        /// </summary>
        internal string GetShortFilePathIfExceedsLongPath(string ShortFolderPath, string DestinationFilePath)
        {
            bool longDestPath = false;
            string RetDestinationFilePath = DestinationFilePath;
            string destfilename = null;
            string extention = null;


            try
            {
                if (!string.IsNullOrEmpty(RetDestinationFilePath))
                {
                    destfilename = DestinationFilePath.Substring(DestinationFilePath.LastIndexOf('\\') + 1);
                    destfilename = destfilename.Substring(0, destfilename.LastIndexOf('.'));
                    extention = DestinationFilePath.Substring(DestinationFilePath.LastIndexOf('.'));
                    if (DestinationFilePath.Length > 242)
                    {
                        longDestPath = true;
                    }

                    if (longDestPath)
                    { 
                        ExportFileInfo OrigDestFileInfo = new ExportFileInfo();
                        OrigDestFileInfo.OriginalFileName = DestinationFilePath;

                        if (String.IsNullOrEmpty(ShortFolderPath))
                        {
                            ShortFolderPath = DestinationFilePath.Substring(0, DestinationFilePath.LastIndexOf('\\'));
                        }
                        else
                        {
                            if (!Directory.Exists(ShortFolderPath.TrimEnd('\\') + "\\CDTPL"))
                            {
                                Directory.CreateDirectory(ShortFolderPath.TrimEnd('\\') + "\\CDTPL");
                                ShortFolderPath = ShortFolderPath.TrimEnd('\\') + "\\CDTPL";
                            }
                            else
	                        {
		                        ShortFolderPath = ShortFolderPath.TrimEnd('\\') + "\\CDTPL";
	                        }
                        }
                        RetDestinationFilePath = ShortFolderPath.TrimEnd('\\') + "\\" +  destfilename;
                        int fileNameLength = destfilename.Length;

                        if (RetDestinationFilePath.Length > 242)
                        {
                            // Drops one character from the end of the name per pass until the path
                            // is within 242 or one character remains. For example, a 235-character
                            // folder and a 10-character name start at 246 and stop after four
                            // passes at 242, keeping 6 characters. The extension is added only
                            // after this check.
                            while (RetDestinationFilePath.Length > 242)
                            {
                                if (fileNameLength == 1)
                                    break;
                                RetDestinationFilePath = ShortFolderPath.TrimEnd('\\') + "\\" + destfilename.Substring(0, fileNameLength - 1);
                                fileNameLength--;
                            }
                        }
                        RetDestinationFilePath = RetDestinationFilePath + extention;
                        
                        // check for same name file, if yes then get unique name
                        RetDestinationFilePath = getNewFileSequence(RetDestinationFilePath);
                        OrigDestFileInfo.ChangedFileName = RetDestinationFilePath;

                        //this method will invoke to update the view in UI
                        if (null != eFileNameChanged)
                            eFileNameChanged(OrigDestFileInfo);
                    }
                    else
                    {
                        RetDestinationFilePath = DestinationFilePath;
                    }
                }
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "GetShortFilePathIfExceedsLongPath", exp);
            }
            return RetDestinationFilePath;
        }

        /// <summary>
        /// Writes one mail in the current export format. The folder path has its first segment
        /// removed and is stored back on the mail, then the mail goes to the writer or, for EML, to
        /// ConvertMailToEml. The writer receives the Folder whose ID matches the mail's, and a
        /// successful write increments Constants.m_MailCount and raises onItemFound. Afterwards the
        /// mail's temporary EML file is deleted, whether or not the write succeeded, and a failure
        /// to delete is ignored.
        /// </summary>
        internal void AddItem(object p_ItemObj, string p_strDestPathWithUser)
        {
            string MailFolderPath = string.Empty;
            try
            {
                Mail ObjMail = (Mail)p_ItemObj;
                // An empty result (a path with one segment or none) leaves the mail's original
                // folder path in place.
                MailFolderPath = GetMailFolderPath(MailFolderPath, ObjMail);
                if (!string.IsNullOrEmpty(MailFolderPath))
                    ObjMail.m_strFolderPath = MailFolderPath;
                CreateParams objParams = null;
                Folder objFolder;
                string strFolderName = null;

                switch (m_ExportType)
                {
                    case ExportType.EML:
                        ConvertMailToEml(ObjMail, p_strDestPathWithUser);
                        break;

                    case ExportType.PAW:

                        objParams = new CreateParams();
                        objParams.objGenericMsgItem = ObjMail;
                        objParams.DestinationFileNameWithoutExtension = ObjMail.Subject;
                        // The destination folder nests the mail's folder path under the user
                        // folder, with leading backslashes trimmed so no empty segment is created.
                        objParams.DestinationFolderPath = p_strDestPathWithUser + "\\" + ObjMail.m_strFolderPath.TrimStart('\\');
                        objParams.ShortFolderPath = p_strDestPathWithUser;
                        
                        

                        if (m_objWriter.AddItem(GetFolderItem(ObjMail.m_objMailID.m_objFolderID), objParams))
                        {
                            Constants.m_MailCount++;
                            if (null != onItemFound)
                                onItemFound(Constants.m_MailCount);
                        }
                        try
                        {
                            File.Delete(ObjMail.m_strEMLFilePath);
                        }
                        catch
                        {
                        }
                        break;

                    case ExportType.PST:
                        objParams = new CreateParams();
                        objParams.objGenericMsgItem = ObjMail;
                        objParams.DestinationFileNameWithoutExtension = ObjMail.Subject;
                        objParams.DestinationFolderPath = p_strDestPathWithUser + "\\" + ObjMail.m_strFolderPath.TrimStart('\\');
                        objParams.ShortFolderPath = p_strDestPathWithUser;
                        if (m_objWriter.AddItem(GetFolderItem(ObjMail.m_objMailID.m_objFolderID), objParams))
                        {
                            Constants.m_MailCount++;
                            if (null != onItemFound)
                                onItemFound(Constants.m_MailCount);
                        }
                        try
                        {
                            File.Delete(ObjMail.m_strEMLFilePath);
                        }
                        catch
                        {
                        }
                        break;

                    case ExportType.MBOX:
                        objParams = new CreateParams();
                        objParams.objGenericMsgItem = ObjMail;
                        objParams.DestinationFileNameWithoutExtension = ObjMail.Subject;
                        objParams.DestinationFolderPath = p_strDestPathWithUser + "\\" + ObjMail.m_strFolderPath.TrimStart('\\');
                        objParams.ShortFolderPath = p_strDestPathWithUser;
                        objFolder = GetFolderItem(ObjMail.m_objMailID.m_objFolderID);
                        // MBOX output takes its folder path from the mail, so the Folder object
                        // shared through m_LstFolders is updated to match before writing.
                        objFolder.m_folderPath = ObjMail.m_strFolderPath;
                        if (m_objWriter.AddItem(objFolder, objParams))
                        {
                            Constants.m_MailCount++;
                            if (null != onItemFound)
                                onItemFound(Constants.m_MailCount);
                        }
                        try
                        {
                            File.Delete(ObjMail.m_strEMLFilePath);
                        }
                        catch
                        {
                        }
                        break;

                    case ExportType.MSG:
                        objParams = new CreateParams();
                        // Forces the writer's continue flag on for each MSG item, replacing any
                        // earlier "No" answer to the drive-full prompt.
                        m_objWriter.DiskFullContinue = true;
                        if (string.IsNullOrEmpty(ObjMail.Subject)) ObjMail.Subject = "no subject";
                        // MSG files become real folders on disk, so each path segment is cleaned
                        // of invalid file-name characters and the folder is created before the
                        // writer runs.
                        strFolderName = RemoveInvalidChar(ObjMail.m_strFolderPath);
                        objParams.objGenericMsgItem = ObjMail;
                        objParams.DestinationFileNameWithoutExtension = ObjMail.Subject;
                        objParams.DestinationFolderPath = p_strDestPathWithUser + "\\" + strFolderName.TrimStart('\\');
                        objParams.ShortFolderPath = p_strDestPathWithUser;
                        try
                        {
                            if (!Directory.Exists(objParams.DestinationFolderPath))
                            {
                                Directory.CreateDirectory(objParams.DestinationFolderPath);
                            }
                        }
                        catch
                        { }
                        if (m_objWriter.AddItem(GetFolderItem(ObjMail.m_objMailID.m_objFolderID), objParams))
                        {
                            Constants.m_MailCount++;
                            if (null != onItemFound)
                                onItemFound(Constants.m_MailCount);
                        }
                        try
                        {
                            File.Delete(ObjMail.m_strEMLFilePath);
                        }
                        catch
                        {
                        }
                        break;
                    
                }

                ObjMail = null;
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "AddItem", exp);
            }
        }

        /// <summary>
        /// Rebuilds the mail's folder path without its first segment, adding to the path passed in.
        /// For example, "\Root\Inbox\Sub" splits into Root, Inbox and Sub and becomes "\Inbox\Sub".
        /// Empty segments from repeated backslashes are dropped by the split.
        /// </summary>
        private static string GetMailFolderPath(string path, Mail f_ObjMail)
        {
            string[] foldersName = f_ObjMail.m_strFolderPath.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
            for (int nn = 1; nn < foldersName.Length; nn++)
            {
                path = path + "\\" + foldersName[nn];
            }
            return path;
        }

        /// <summary>
        /// Finds a folder by linear search on the folder ID string and returns null when the list
        /// is null or nothing matches.
        /// </summary>
        private Folder GetFolderItem(FolderID f_ObjFolderId)
        {
            try
            {
                if(null == m_LstFolders)
                    MessageConst.m_ExceptionLogger.LogInformation("WritingManager::GetFolderItemm_LstFolders is null");
                else
	            {
		            for (int i = 0; i < m_LstFolders.Count; i++)
		            {
                        if (f_ObjFolderId.m_strFolderID.Equals(m_LstFolders[i].m_objFolderID.m_strFolderID))
		                {
                            return m_LstFolders[i];
		                }
		            }
	            }
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "GetFolderItem", exp);
            }
            
            return null;
        }

        /// <summary>
        /// Returns the input path if no file or directory has that name. Otherwise it tries
        /// "name(0).ext", "name(1).ext" and so on in the same folder until one is free. For
        /// example, if "D:\o\a.eml" and "D:\o\a(0).eml" both exist, the result is "D:\o\a(1).eml".
        /// </summary>
        private string getNewFileSequence(string f_strSrcFilepath)
        {
            int i = 0;
            string strDestFolderPath = System.IO.Path.GetDirectoryName(f_strSrcFilepath);
            string strNewFilepath = f_strSrcFilepath;
            string Ext = System.IO.Path.GetExtension(f_strSrcFilepath);

            try
            {
                while (Directory.Exists(strNewFilepath) || File.Exists(strNewFilepath))
                {
                    // Each try is built again from the original base name, so suffixes do not pile
                    // up as "a(0)(1)".
                    strNewFilepath = System.IO.Path.GetFileNameWithoutExtension(f_strSrcFilepath);
                    strNewFilepath = strNewFilepath + "(" + i + ")";
                    strNewFilepath = strDestFolderPath + "\\" + strNewFilepath + Ext;
                    i++;
                }
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "getNewFileSequence", exp);
            }
            finally
            {
                f_strSrcFilepath = null;
                Ext = null;
            }
            return strNewFilepath;
        }
       
        /// <summary>
        /// Moves the mail's temporary EML file to "&lt;dest&gt;\&lt;folder
        /// path&gt;\&lt;subject&gt;.eml", making the names fit and unique first. The mail's folder
        /// path is overwritten with its cleaned form. The move is retried on disk-full errors for
        /// as long as the user chooses to continue. onItemFound is raised with the current count
        /// even when the move did not happen.
        /// </summary>
        private void ConvertMailToEml(Mail p_ObjMail, string p_strDestPath)
        {
            string strDestPath;
            string strSourcePath;
            string strFileName;
            ExportFileInfo OrigDestFileInfo;
            try
            {
                // Colons are replaced before cleaning so that a drive-style segment becomes part
                // of a folder name instead of being cut.
                p_ObjMail.m_strFolderPath = RemoveInvalidChar(p_ObjMail.m_strFolderPath.Trim('\\').Replace(':', '_'));
                strDestPath = p_strDestPath + @"\" + p_ObjMail.m_strFolderPath.Trim('\\');

                // A folder path over 248 characters is replaced by a flat CDTPL folder under the
                // destination, so every such mail lands there.
                if (strDestPath.Length > 248)
                {
                    strDestPath = p_strDestPath + @"\CDTPL";
                }
                if (!Directory.Exists(strDestPath))
                    Directory.CreateDirectory(strDestPath);
                strSourcePath = p_ObjMail.m_strEMLFilePath;
                if (string.IsNullOrEmpty(p_ObjMail.Subject) || p_ObjMail.Subject.Length==0)
                    p_ObjMail.Subject = "no subject";
                strFileName = RemoveInvalidChar(p_ObjMail.Subject.Replace(':', '_').Replace('\\', '_'));
                strDestPath = strDestPath + "\\" + strFileName + ".eml";
                // When the full file path exceeds 248 characters, the name is shortened by the
                // excess if it is longer than the excess. For example, a 260-character path with a
                // 30-character name keeps 18 characters and comes to 248 again. The path is then
                // rebuilt under the cleaned folder path, not under CDTPL. Otherwise the file is
                // placed directly in the destination root, and the rename is reported only when
                // the root is under 248 characters.
                if (strDestPath.Length > 248)
                {
                    if (strFileName.Length > strDestPath.Length - 248)
                    {
                        strFileName = strFileName.Substring(0, strFileName.Length - (strDestPath.Length - 248));
                        strDestPath = p_strDestPath + "\\" + p_ObjMail.m_strFolderPath.Trim('\\') + "\\" + strFileName + ".eml";
                    }
                    else
                    {
                        if (p_strDestPath.Length < 248)
                        {
                            OrigDestFileInfo = new ExportFileInfo();
                            OrigDestFileInfo.OriginalFileName = strDestPath;
                            strDestPath = p_strDestPath + "\\" + strFileName + ".eml";
                            OrigDestFileInfo.ChangedFileName = strDestPath;
                            if (null != eFileNameChanged)
                                eFileNameChanged(OrigDestFileInfo);
                        }
                        else
                        {
                            strDestPath = p_strDestPath + "\\" + strFileName + ".eml";
                        }
                    }
                }

               
                try
                {
                   if (File.Exists(strDestPath))
                        strDestPath = getNewFileSequence(strDestPath);
                }
                catch (Exception exp)
                {
                    MessageConst.m_ExceptionLogger.LogError("WritingManager", "ConvertMailToEml", exp);
                }

                try
                {
                    
                    // A second and stricter length check at 242 characters, which may move the
                    // file under CDTPL and report the rename itself.
                    strDestPath = GetShortFilePathIfExceedsLongPath(p_strDestPath, strDestPath);

                    if (File.Exists(strDestPath))
                    {
                        strDestPath = getNewFileSequence(strDestPath);
                    }

                    // The move runs only while blDiskFullContinue is true. After a disk-full
                    // error, the prompt handler sets it to true to retry or to false to leave the
                    // loop.
                    while (blDiskFullContinue)
                    {
                        try
                        {
                            System.IO.File.Move(strSourcePath, strDestPath);
                            Constants.m_MailCount++;
                            break;
                        }
                        catch (Exception exp)
                        {
                            // The disk-full case is recognised by matching the exception's message
                            // text. Any other error is rethrown to the surrounding catch, which
                            // logs it and skips the move.
                            if (exp.Message.Contains("There is not enough space on the disk") || exp.Message.Contains("No space left on device") || exp.Message.Contains("Disk full"))
                            {
                                // Mono's move to another drive leaves the part it copied behind
                                File.Delete(strDestPath);
                                f_objWriter_OnExportDriveFull();
                            }
                            else
                                throw;
                        }
                    }
                }
                catch (Exception exp)
                {
                    MessageConst.m_ExceptionLogger.LogError("WritingManager", "ConvertMailToEml", exp);
                }
                if (null != onItemFound)
                    onItemFound(Constants.m_MailCount);
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "ConvertMailToEml", exp);
            }
        }

        /// <summary>
        /// Passes a prepared CreateParams and folder straight to the writer and returns its result.
        /// Returns false, with a log entry, when no writer is loaded or the call throws.
        /// </summary>
        internal bool AddItems(CreateParams p_CreateParams, Folder p_ObjFolder)
        {
            try
            {
                if (null != m_objWriter)
                {
                    return m_objWriter.AddItem(p_ObjFolder, p_CreateParams);
                    
                }
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "AddItems", "Writer object is null...");
                
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "AddItems", exp);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Asks the writer to create a folder; if no writer is loaded the resulting exception is
        /// logged and nothing else happens.
        /// </summary>
        internal void AddFolder(Folder p_ObjFolder)
        {
            try
            {
                m_objWriter.AddFolder(p_ObjFolder);
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", "AddFolder", exp);
            }
        }
              
        //Method for remove invalid characters from user name as pst creation fails
        //if user name contains invalid character
        public static string RemoveInvalidChar(string strString)
        {
            // Label used only in the log entry.
            string strText = "RemoveInvalidChar";
            string strOut = "";
                try
            {
                // Cleans each backslash-separated segment and rejoins them, dropping empty
                // segments. For example, "\\Inbox\\a:b" becomes "Inbox\a_b" where ':' is an
                // invalid file-name character. Which characters are replaced depends on the
                // platform's Path.GetInvalidFileNameChars. A null input makes Split throw, which
                // is logged, and an empty string is returned.
                string[] arr = strString.Split('\\');
                for (int i = 0; i < arr.Length; i++)
                {
                    if (!string.IsNullOrEmpty(arr[i]))
                    {
                        foreach (char chr in Path.GetInvalidFileNameChars())
                        {
                            arr[i] = arr[i].Replace(chr, '_');
                        }
                        strOut = strOut + "\\" + arr[i];
                    }
                }
            }
            catch (Exception exp)
            {
                MessageConst.m_ExceptionLogger.LogError("WritingManager", strText, exp);             
            }

            return strOut.TrimStart('\\');
        }

        /// <summary>
        /// Releases the writer when one is loaded and does nothing otherwise; the field keeps its
        /// reference afterwards.
        /// </summary>
        internal void ReleaseWriter()
        {
            if (null != m_objWriter)
                m_objWriter.Release();
        }

        #endregion

        /// <summary>
        /// Called with the running mail count after an item is processed.
        /// </summary>
        internal delegate void ItemFound(object p_Obj);
        internal delegate void ExportedDrivefull();
        /// <summary>
        /// Carries the original and changed output file names for display.
        /// </summary>
        internal delegate void FileNameChanged(ExportFileInfo p_ObjExportInfo);
    }
}
