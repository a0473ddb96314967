/*
 * Drives the login screen of the mail backup tool. It fills the form's captions and link positions
 * from localized resources for the current product and language, validates the typed credentials,
 * and tests them against the configured IMAP server over a TLS stream using tagged commands. After
 * a successful test it starts a BackgroundWorker that asks Manager to read the mailbox. Every
 * folder Manager reports through OnFolderFound is collected in a Hashtable, which is handed to
 * OnFolderList subscribers when the worker finishes. Remembered credentials go through
 * StringCipher.Protect into a single-row SQLite Login table, which GetUserNames and
 * GetUserNamePass read back. The presenter also resolves the startup language from marker files,
 * offers a second login check through the Chilkat IMAP component, and switches views through
 * Navigator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Chilkat;
using TORTEZA.SysMessagingItems;
using MailBackup.Common;
using MailBackup.Model;
using MailBackup.View;
using SYSLocalLibrary;
namespace MailBackup.Presenter
{
    class SysFrmLoginInfoPresenter
    {
        Navigator m_ObjNavigator;
        Manager m_ObjManager;
        ViewDTO m_ObjViewDTO;
        SysFrmLoginInfo m_ObjLoginInfoView;
        /// <summary>
        /// Folders gathered during a background mailbox read, keyed by each folder's m_objFolderID;
        /// the same table instance is what OnFolderList subscribers receive.
        /// </summary>
        Hashtable m_HTFolderID;
        /// <summary>
        /// Set by DomainMapper when IDN conversion of the domain fails; IsValidEmail resets it
        /// before its regex replacement and reads it right after, so the two methods work as a pair
        /// around this shared flag.
        /// </summary>
        private bool invalid = false;
        string m_TokenResponsePath;
        /// <summary>
        /// Assigned from SqlLiteDataBase.GetInstance by ValidateUser, GetUserNames and
        /// GetUserNamePass; CheckRecentHistory uses it without assigning it, so one of those must
        /// have run first.
        /// </summary>
        SqlLiteDataBase m_SqlLiteDataBase = null;
        /// <summary>
        /// Host chosen by CheckForAuthentication; AuthenticateASClient passes it to
        /// AuthenticateAsClient as the expected server name, so it must be set before the TLS
        /// handshake.
        /// </summary>
        internal string m_hostName = null;
        internal delegate void FolderList(Hashtable p_Obj);
        /// <summary>
        /// Raised after each background mailbox read with m_HTFolderID as its argument.
        /// </summary>
        internal event FolderList OnFolderList;
        internal bool m_Proceed = false;
        /// <summary>
        /// Upper bound for the attempt number passed to AuthenticateASClient; a number above 3
        /// returns false without any handshake.
        /// </summary>
        int MAX_ATTEMP_TO_AUTHENTICATE_CLIENT = 3;
        internal System.Threading.ManualResetEvent m_ManResetEve = null;
        /// <summary>
        /// Static, so one delegate instance is created lazily and reused by every presenter when it
        /// is installed on ServicePointManager.ServerCertificateValidationCallback.
        /// </summary>
        private static RemoteCertificateValidationCallback m_RemoteCertificateValidationCallback;



        /// <summary>
        /// Constructor for Presenter
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal SysFrmLoginInfoPresenter(Navigator p_ObjNavigator, Manager p_ObjManager, SysFrmLoginInfo p_ObjLoginInfoView, ViewDTO p_ObjViewDTO)
        {
            this.m_ObjNavigator = p_ObjNavigator;
            this.m_ObjManager = p_ObjManager;
            this.m_ObjLoginInfoView = p_ObjLoginInfoView;
            this.m_ObjViewDTO = p_ObjViewDTO;
            this.m_HTFolderID = new Hashtable();
            // A fresh History record is placed in the shared DTO each time a login presenter is
            // built.
            this.m_ObjViewDTO.m_ObjCurrentRecord = new History();
            // Subscribing here, before ValidateUser can start any mailbox read, ensures folders
            // reported during the read land in m_HTFolderID.
            this.RegisterManagerEvents();
        }

        /// <summary>
        /// Monitor folder assignment using manager interface
        /// </summary>
        /// <param name="p_ItemObj">Object recieved from manager</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void m_ObjManager_OnFolderFound(object p_ItemObj)
        {
            Folder l_ObjFolder = null;

            try
            {
                // The cast throws for an item that is not a Folder, and Hashtable.Add throws
                // ArgumentException for a folder ID already present; both are only logged, so the
                // first folder with a given ID is kept and later duplicates are dropped.
                l_ObjFolder = (Folder)p_ItemObj;
                m_HTFolderID.Add(l_ObjFolder.m_objFolderID, l_ObjFolder);
            }
            catch (Exception p_Exception)
            {
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "m_ObjManager_OnFolderFound", p_Exception.Message);
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "m_ObjManager_OnFolderFound", p_Exception.StackTrace);
            }
        }

        /// <summary>
        /// Runs when the background mailbox read ends, including when ReadMailBox swallowed an
        /// error, so subscribers receive whatever folders were gathered up to that point, possibly
        /// none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void f_objBackWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // The null check skips raising when nothing subscribed; the Hashtable is passed by
                // reference, not copied.
                if (OnFolderList != null)
                    OnFolderList(m_HTFolderID);
            }
            catch (Exception p_Exp)
            {
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "f_objBackWorker_RunWorkerCompleted", p_Exp.Message);
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "f_objBackWorker_RunWorkerCompleted", p_Exp.StackTrace);
            }
        }

        /// <summary>
        /// Body of the worker thread; ReadMailBox already catches its own exceptions, so this outer
        /// handler only covers failures outside that call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void f_objBackWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                this.ReadMailBox();
            }
            catch (Exception p_Exp)
            {
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "f_objBackWorker_DoWork", p_Exp.Message);
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "f_objBackWorker_DoWork", p_Exp.StackTrace);
            }
        }

        /// <summary>
        /// Register 
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RegisterManagerEvents()
        {
            try
            {
                // Each presenter adds its own handler once, in its constructor.
                m_ObjManager.OnFolderFound += new Manager.FolderFound(m_ObjManager_OnFolderFound);
            }
            catch (Exception p_Exception)
            {
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "RegisterManagerEvents", p_Exception.Message);
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "RegisterManagerEvents", p_Exception.StackTrace);
            }
        }

        /// <summary>
        /// Passes the shared ViewDTO, whose login DTO holds the user name stored by ValidateUser,
        /// to Manager for the actual mailbox read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadMailBox()
        {
            try
            {
                m_ObjManager.ReadUserMailBox(m_ObjViewDTO);
            }
            catch (Exception p_Exp)
            {
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "ReadMailBox", p_Exp.Message);
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "ReadMailBox", p_Exp.StackTrace);
            }
        }

        /// <summary>
        /// This method sets field values with the language previously choosen.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void InitializeResource()
        {
            try
            {
                // Every caption is looked up with AppSettings.AppLanguage, so the language must
                // already be set, e.g. by GetComboBoxText, before this runs.
                ClassResourceManager p_objResourceManager = Common.Common.GetResourceManager();

                // Only the header text depends on the product here; for a product not listed the
                // header keeps its previous text.
                if (Constants.ProductName == Product.GmailBackup)
                {
                    m_ObjLoginInfoView.Lbl_LoginHeaderText = p_objResourceManager.GetString("LOGIN_GMAIL_TITLE", AppSettings.AppLanguage);
                }

                else if (Constants.ProductName == Product.SingleUserGoogleApps)
                {
                    m_ObjLoginInfoView.Lbl_LoginHeaderText = p_objResourceManager.GetString("LOGIN_SINGLE_USER_GOOGLE_APPS_BACKUP_TITLE", AppSettings.AppLanguage);
                }

                else if (Constants.ProductName == Product.YahooBackup)
                {
                    m_ObjLoginInfoView.Lbl_LoginHeaderText = p_objResourceManager.GetString("LOGIN_YAHOO_TITLE", AppSettings.AppLanguage);
                }

                else if (Constants.ProductName == Product.HotMailBackup)
                {
                    m_ObjLoginInfoView.Lbl_LoginHeaderText = p_objResourceManager.GetString("LOGIN_HOTMAIL_TITLE", AppSettings.AppLanguage);
                }
                else if (Constants.ProductName == Product.ZohoBackup)
                {
                    m_ObjLoginInfoView.Lbl_LoginHeaderText = p_objResourceManager.GetString("LOGIN_ZOHO_TITLE", AppSettings.AppLanguage);
                }

                // These captions are set for every product and language.
                m_ObjLoginInfoView.Lbl_UserNameText = p_objResourceManager.GetString("LOGININFO_LBL_USERNAME", AppSettings.AppLanguage);
                m_ObjLoginInfoView.Lbl_PasswordText = p_objResourceManager.GetString("LOGININFO_LBL_PASSWORD", AppSettings.AppLanguage);
                m_ObjLoginInfoView.Ckb_RememberCredentialText = p_objResourceManager.GetString("LOGININFO_CKB_REMEMBERCREDENDIAL", AppSettings.AppLanguage);
                m_ObjLoginInfoView.BtnLoginText = p_objResourceManager.GetString("LOGIN_LOGIN_BTN_TEXT", AppSettings.AppLanguage);
                m_ObjLoginInfoView.LblSelectLanguage = p_objResourceManager.GetString("SELECT_LANGUAGE", AppSettings.AppLanguage);
                m_ObjLoginInfoView.LblSingleUser = p_objResourceManager.GetString("MESSAGE_SINGLE_USER_GOOGLE_APPS", AppSettings.AppLanguage);

                // Only Yahoo and Zoho change link visibility here; other products keep whatever
                // visibility the form already has.
                if (Product.YahooBackup == Constants.ProductName)
                {
                    m_ObjLoginInfoView.lnkLbl_Apps.Visible = true;
                    m_ObjLoginInfoView.lnkLbl_auth.Visible = false;
                }
                else if (Product.ZohoBackup == Constants.ProductName)
                {
                    m_ObjLoginInfoView.lnkLbl_Apps.Visible = true;
                    m_ObjLoginInfoView.lnkLbl_auth.Visible = true;
                }

                // Each case shows the one notice label for that language, hides the others, sets
                // the link captions, and places the links at coordinates fitted to that language's
                // notice text and the product. Matching is exact and case-sensitive, so a value
                // such as "de-de" or "es" matches no case and leaves every label as it was.
                switch (AppSettings.AppLanguage)
                {
                    case "de-De":
                        m_ObjLoginInfoView.labelX_EN.Visible = false;
                        m_ObjLoginInfoView.labelX_PT.Visible = false;
                        m_ObjLoginInfoView.labelX_Ger.Visible = true;
                        m_ObjLoginInfoView.labelX_Jp.Visible = false;
                        m_ObjLoginInfoView.labelX_Fr.Visible = false;
                        m_ObjLoginInfoView.labelX_Spanish.Visible = false;
                        m_ObjLoginInfoView.lnkLbl_auth.Text = "Klick hier";
                        m_ObjLoginInfoView.lnkLbl_Apps.Text = "Klick hier";

                        // For Yahoo only the apps link is moved; Gmail and Zoho also fill the
                        // notice label from the resource file, and Zoho adds the multi-domain hint
                        // in label1.
                        if (Product.YahooBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(115, 64);
                        }
                        else if (Product.GmailBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.labelX_Ger.Text = p_objResourceManager.GetString("MSG_SECURITY_SETTING", AppSettings.AppLanguage);
                            m_ObjLoginInfoView.lnkLbl_auth.Location = new System.Drawing.Point(287, 49);
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(355, 64);
                        }
                        else if (Constants.ProductName == Product.ZohoBackup)
                        {
                            m_ObjLoginInfoView.labelX_Ger.Text = p_objResourceManager.GetString("MSG_SECURITY_SETTING_ZOHO", AppSettings.AppLanguage);
                            m_ObjLoginInfoView.lnkLbl_auth.Location = new System.Drawing.Point(310, 49);
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(145, 64);
                            m_ObjLoginInfoView.label1.Text = p_objResourceManager.GetString("MESSAGE_FOR_MULTIDOMAIN", AppSettings.AppLanguage);
                        }

                        break;

                    case "en-US":
                        m_ObjLoginInfoView.labelX_EN.Visible = true;
                        m_ObjLoginInfoView.labelX_PT.Visible = false;
                        m_ObjLoginInfoView.labelX_Ger.Visible = false;
                        m_ObjLoginInfoView.labelX_Jp.Visible = false;
                        m_ObjLoginInfoView.labelX_Fr.Visible = false;
                        m_ObjLoginInfoView.labelX_Spanish.Visible = false;
                        m_ObjLoginInfoView.lnkLbl_auth.Text = "Click here";
                        m_ObjLoginInfoView.lnkLbl_Apps.Text = "Click here";

                        if (Product.YahooBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(469, 32);
                        }
                        else if (Product.GmailBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.labelX_EN.Text = p_objResourceManager.GetString("MSG_SECURITY_SETTING", AppSettings.AppLanguage);
                            m_ObjLoginInfoView.lnkLbl_auth.Location = new System.Drawing.Point(223, 32);
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(247, 50);
                        }
                        else if (Constants.ProductName == Product.ZohoBackup)
                        {
                            m_ObjLoginInfoView.labelX_EN.Text = p_objResourceManager.GetString("MSG_SECURITY_SETTING_ZOHO", AppSettings.AppLanguage);
                            m_ObjLoginInfoView.lnkLbl_auth.Location = new System.Drawing.Point(230, 32);
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(110, 50);
                            m_ObjLoginInfoView.label1.Text = p_objResourceManager.GetString("MESSAGE_FOR_MULTIDOMAIN", AppSettings.AppLanguage);
                        }


                        break;

                    case "fr":
                        m_ObjLoginInfoView.labelX_EN.Visible = false;
                        m_ObjLoginInfoView.labelX_PT.Visible = false;
                        m_ObjLoginInfoView.labelX_Ger.Visible = false;
                        m_ObjLoginInfoView.labelX_Jp.Visible = false;
                        m_ObjLoginInfoView.labelX_Fr.Visible = true;
                        m_ObjLoginInfoView.labelX_Spanish.Visible = false;
                        m_ObjLoginInfoView.lnkLbl_auth.Text = "cliquez ici";
                        m_ObjLoginInfoView.lnkLbl_Apps.Text = "cliquez ici";

                        if (Product.YahooBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(70, 64);
                        }
                        else if (Product.GmailBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.labelX_Fr.Text = p_objResourceManager.GetString("MSG_SECURITY_SETTING", AppSettings.AppLanguage);
                            m_ObjLoginInfoView.lnkLbl_auth.Location = new System.Drawing.Point(265, 49);
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(350, 64);
                        }
                        else if (Product.ZohoBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.labelX_Fr.Text = p_objResourceManager.GetString("MSG_SECURITY_SETTING_ZOHO", AppSettings.AppLanguage);
                            m_ObjLoginInfoView.lnkLbl_auth.Location = new System.Drawing.Point(290, 49);
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(110, 64);
                            m_ObjLoginInfoView.label1.Text = p_objResourceManager.GetString("MESSAGE_FOR_MULTIDOMAIN", AppSettings.AppLanguage);
                        }
                        break;

                    case "ja":
                        m_ObjLoginInfoView.labelX_EN.Visible = false;
                        m_ObjLoginInfoView.labelX_PT.Visible = false;
                        m_ObjLoginInfoView.labelX_Ger.Visible = false;
                        m_ObjLoginInfoView.labelX_Jp.Visible = true;
                        m_ObjLoginInfoView.labelX_Fr.Visible = false;
                        m_ObjLoginInfoView.labelX_Spanish.Visible = false;

                        // Unlike the other languages, Japanese link captions are set inside the
                        // product branches, so for products other than Yahoo, Gmail and Zoho the
                        // link text is left unchanged.
                        if (Product.YahooBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.lnkLbl_auth.Text = "クリック";
                            m_ObjLoginInfoView.lnkLbl_Apps.Text = "クリック";
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(460, 33);
                        }
                        else if (Product.GmailBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.lnkLbl_auth.Text= "ここをクリック";
                            m_ObjLoginInfoView.lnkLbl_Apps.Text = "ここをクリック";

                            m_ObjLoginInfoView.labelX_Jp.Text = p_objResourceManager.GetString("MSG_SECURITY_SETTING", AppSettings.AppLanguage);

                            m_ObjLoginInfoView.lnkLbl_auth.Location = new System.Drawing.Point(135, 32);
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(260, 50);
                        }
                        else if (Constants.ProductName == Product.ZohoBackup)
                        {
                            m_ObjLoginInfoView.lnkLbl_auth.Text = "ここをクリック";
                            m_ObjLoginInfoView.lnkLbl_Apps.Text = "ここをクリック"; 
                            m_ObjLoginInfoView.label1.Text = p_objResourceManager.GetString("MESSAGE_FOR_MULTIDOMAIN", AppSettings.AppLanguage);
                            m_ObjLoginInfoView.labelX_Jp.Text = p_objResourceManager.GetString("MSG_SECURITY_SETTING_ZOHO", AppSettings.AppLanguage);
                            m_ObjLoginInfoView.lnkLbl_auth.Location = new System.Drawing.Point(205, 32);
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(160, 50);
                        }

                        break;

                    case "pt-PT":
                        m_ObjLoginInfoView.labelX_EN.Visible = false;
                        m_ObjLoginInfoView.labelX_PT.Visible = true;
                        m_ObjLoginInfoView.labelX_Ger.Visible = false;
                        m_ObjLoginInfoView.labelX_Jp.Visible = false;
                        m_ObjLoginInfoView.labelX_Fr.Visible = false;
                        m_ObjLoginInfoView.labelX_Spanish.Visible = false;
                        m_ObjLoginInfoView.lnkLbl_auth.Text = "Clique aqui";
                        m_ObjLoginInfoView.lnkLbl_Apps.Text = "Clique aqui";

                        if (Product.YahooBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(79, 65);
                        }
                        else if (Product.GmailBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.labelX_PT.Text = p_objResourceManager.GetString("MSG_SECURITY_SETTING", AppSettings.AppLanguage);

                            m_ObjLoginInfoView.lnkLbl_auth.Location = new System.Drawing.Point(230, 49);
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(355, 64);
                        }
                        else if (Product.ZohoBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.label1.Text = p_objResourceManager.GetString("MESSAGE_FOR_MULTIDOMAIN", AppSettings.AppLanguage);
                            m_ObjLoginInfoView.labelX_PT.Text = p_objResourceManager.GetString("MSG_SECURITY_SETTING_ZOHO", AppSettings.AppLanguage);
                            m_ObjLoginInfoView.lnkLbl_auth.Location = new System.Drawing.Point(265, 49);
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(110, 64);
                        }
                        break;
                    case "es-ES":
                        m_ObjLoginInfoView.labelX_EN.Visible = false;
                        m_ObjLoginInfoView.labelX_PT.Visible = false;
                        m_ObjLoginInfoView.labelX_Ger.Visible = false;
                        m_ObjLoginInfoView.labelX_Jp.Visible = false;
                        m_ObjLoginInfoView.labelX_Fr.Visible = false;
                        m_ObjLoginInfoView.labelX_Spanish.Visible = true;
                        m_ObjLoginInfoView.lnkLbl_auth.Text = "haga clic aquí";
                        m_ObjLoginInfoView.lnkLbl_Apps.Text = "haga clic aquí";

                        if (Product.YahooBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(105, 64);
                        }
                        else if (Product.GmailBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.labelX_Spanish.Text = p_objResourceManager.GetString("MSG_SECURITY_SETTING", AppSettings.AppLanguage);
                            m_ObjLoginInfoView.lnkLbl_auth.Location = new System.Drawing.Point(270, 49);
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(355, 64);
                        }
                        else if (Product.ZohoBackup == Constants.ProductName)
                        {
                            m_ObjLoginInfoView.label1.Text = p_objResourceManager.GetString("MESSAGE_FOR_MULTIDOMAIN", AppSettings.AppLanguage);
                            m_ObjLoginInfoView.labelX_Spanish.Text = p_objResourceManager.GetString("MSG_SECURITY_SETTING_ZOHO", AppSettings.AppLanguage);
                            m_ObjLoginInfoView.lnkLbl_auth.Location = new System.Drawing.Point(270, 49);
                            m_ObjLoginInfoView.lnkLbl_Apps.Location = new System.Drawing.Point(130, 64);
                        }

                        break;
                }

                // Clears any error text left from an earlier attempt, since this method also runs
                // again after a language change.
                m_ObjLoginInfoView.lblInvalidCredentials.Text = "";
            }
            catch (Exception l_Exception)
            {
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "InitializeResource", l_Exception);
            }
        }

        /// <summary>
        /// This method sets the Resource File to load Backup Option View 
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void LoadBackupOptionView()
        {
            try
            {
                // Switches to the backup option view and passes the same Manager instance along.
                m_ObjNavigator.NavigateToView(ViewNames.SysFrmBackupOption, m_ObjManager);
            }
            catch (Exception p_Exception)
            {
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "LoadBackupOptionView", p_Exception);
            }
        }

        /// <summary>
        /// This method validates user name and password for Backup and saves in view object if
        /// user name and password are valid.
        /// </summary>
        /// <param name="p_strUserName">User name of the user to validate</param>
        /// <param name="p_strPassword">Password of the user to validate</param>
        /// <returns>Returns true if user name and password are valid else false.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool ValidateUser(string p_strUserName, string p_strPassword, bool p_RememberMe, ref object p_BGWorker)
        {
            // Checks run from cheapest to costliest: empty fields, spaces, a DNS probe, domain
            // rules, and only then the network login. Each failure shows its own message and
            // returns false.
            bool l_AuthenticateBool = false;
            bool l_UserValidationStatus = false;

            try
            {
                // A null user name makes ToString throw; the exception is caught below and the
                // method returns false without showing a message.
                if (string.IsNullOrEmpty(p_strUserName.ToString()) || string.IsNullOrEmpty(p_strPassword))
                {
                    this.m_ObjLoginInfoView.ShowLoginError(Common.Common.MESSAGE_ENTER_CREDENTIALS);
                    return false;
                }

                // Any space is rejected, because the user name is later placed unquoted in the
                // IMAP LOGIN command.
                if (p_strUserName.Contains(" "))
                {
                    this.m_ObjLoginInfoView.ShowLoginError("Invalid user name.");
                    return false;
                }

                // InternetConnectionCheck only tests name resolution, so this stops offline
                // machines before any TCP connection is tried.
                if (!InternetConnectionCheck())
                {
                    this.m_ObjLoginInfoView.ShowLoginError(Common.Common.MESSAGE_NO_INTERNET_CONNECTION);
                    return false;
                }

                // A name without '@' gets Constants.Domain appended, e.g. "jsmith" becomes
                // "jsmith" followed by that domain. The result is stored in the DTO even if the
                // domain rule below rejects it.
                p_strUserName = DomainCheck(p_strUserName);
                this.m_ObjViewDTO.m_ObjSysFrmLoginInfoDTO.m_strUserName = p_strUserName;

                // Domain rules are plain substring tests, so "@yahoo." admits any Yahoo top-level
                // domain; Zoho and single-user products have no domain rule here.
                if (Product.YahooBackup == Constants.ProductName)
                {
                    if (!p_strUserName.Contains("@yahoo.") && !p_strUserName.Contains("@yahoo.net") && !p_strUserName.Contains("@ymail.com"))
                    {
                        this.m_ObjLoginInfoView.ShowLoginError(Common.Common.MESSAGE_NOT_SUPPORTED_DOMAIN);
                        return false;
                    }
                }
                else if (Product.GmailBackup == Constants.ProductName)
                {
                    if (!(p_strUserName.Contains("@gmail.com")))
                    {
                        this.m_ObjLoginInfoView.ShowLoginError(Common.Common.MESSAGE_NOT_SUPPORTED_DOMAIN);
                        return false;
                    }
                }
                else if (Product.HotMailBackup == Constants.ProductName)
                {
                    if (!p_strUserName.Contains("@live.com") && !p_strUserName.Contains("@hotmail.com") && !p_strUserName.Contains("@outlook"))
                    {
                        this.m_ObjLoginInfoView.ShowLoginError(Common.Common.MESSAGE_NOT_SUPPORTED_DOMAIN);
                        return false;
                    }
                }

                // Opens and closes its own connection and shows its own error messages, which is
                // why the else branch below shows none.
                l_UserValidationStatus = CheckForAuthentication(p_strUserName, p_strPassword);

                if (l_UserValidationStatus)
                {
                    l_AuthenticateBool = true;
                    // The mailbox is read on a worker thread, so ValidateUser returns true at once
                    // and the folder list arrives later through OnFolderList.
                    BackgroundWorker f_objBackWorker = new BackgroundWorker();
                    f_objBackWorker.WorkerReportsProgress = true;
                    f_objBackWorker.WorkerSupportsCancellation = true;
                    f_objBackWorker.DoWork += new DoWorkEventHandler(f_objBackWorker_DoWork);
                    f_objBackWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(f_objBackWorker_RunWorkerCompleted);
                    if (!f_objBackWorker.IsBusy)
                    {
                        f_objBackWorker.RunWorkerAsync();
                    }

                    if (p_RememberMe)
                    {
                        // Creates the Login table if needed and then empties it, so at most one
                        // remembered account exists after the insert.
                        m_SqlLiteDataBase = SqlLiteDataBase.GetInstance();
                        m_SqlLiteDataBase.ExecuteQuery(m_SqlLiteDataBase.m_CreateLoginTable, m_SqlLiteDataBase.m_oSQLiteConnection);
                        m_SqlLiteDataBase.ExecuteQuery(m_SqlLiteDataBase.m_DeleteFromLogin, m_SqlLiteDataBase.m_oSQLiteConnection);
                        string l_UserName = StringCipher.Protect(p_strUserName);
                        string l_Password = StringCipher.Protect(p_strPassword);
                        // Single quotes are doubled before the values are spliced into the SQL
                        // text, e.g. a protected value a'b appears as 'a''b' inside the statement.
                        m_SqlLiteDataBase.ExecuteQuery("insert into Login(Username,Password) values('" + l_UserName.Replace("'", "''") + "','" + l_Password.Replace("'", "''") + "')", m_SqlLiteDataBase.m_oSQLiteConnection);
                    }
                }
                else
                {
                    l_AuthenticateBool = false;
                }
            }
            catch (Exception p_Exception)
            {
                // Any exception lands here, including one from the credential store after a
                // successful login; l_AuthenticateBool keeps the value it had, so a store failure
                // still returns true.
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "ValidateUser", p_Exception);
            }

            return l_AuthenticateBool;
        }

        /// <summary>
        /// This method checks by connecting to internet on specified port 
        /// whether username and password are valid.
        /// </summary>
        /// <param name="p_strUserName">User name of the user</param>
        /// <param name="p_strPass">Password of the user</param>
        /// <returns>
        /// Returns true if username and password is valid else false.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckForAuthentication(string p_strUserName, string p_strPass)
        {
            bool l_ResultBool = false;
            bool l_LoginBool = false;
            bool l_IsUserEmailIDValid = false;
            ReceiveResponseParams l_LoginParams = null;
            TcpClient l_objTCPClient = null;
            SslStream l_objSslStream = null;
            try
            {
                // Null inputs, an address rejected by IsValidEmail, a failed handshake and a
                // rejected LOGIN each show an error and return false. Connection failures throw
                // into the catch, which shows the unable-to-connect message and returns
                // l_LoginBool, still false.
                if (p_strUserName != null && p_strPass != null)
                {
                    l_IsUserEmailIDValid = IsValidEmail(p_strUserName);

                    if (l_IsUserEmailIDValid)
                    {
                        string l_strHost = AppSettings.ImapServerName;

                        // For Zoho, addresses outside the @zoho.com domain use a fixed alternate
                        // host instead of AppSettings.ImapServerName.
                        if ((Constants.ProductName == Product.ZohoBackup) && (!p_strUserName.Contains("@zoho.com")))
                            l_strHost = "imappro.zoho.com";

                        // A non-numeric port setting throws FormatException here, which the catch
                        // reports as unable to connect.
                        int l_intPort = Convert.ToInt32(AppSettings.PortNumber);
                        l_objTCPClient = new TcpClient(l_strHost, l_intPort);
                        // Stored before AuthenticateAndLogin because AuthenticateASClient reads it
                        // as the target host for the TLS handshake.
                        m_hostName = l_strHost;
                        l_objSslStream = new SslStream(l_objTCPClient.GetStream());
                        // Each Read blocks at most 120000 ms; a timeout raises an IOException
                        // inside GetDownloadedString, which marks the result as failed.
                        l_objSslStream.ReadTimeout = 120000; // 2MINS
                        l_ResultBool = AuthenticateAndLogin(ref l_objSslStream);
                        if (l_ResultBool)
                        {
                            // A fresh params object per command keeps the greeting's flags and
                            // text out of the LOGIN response.
                            l_LoginParams = new ReceiveResponseParams();

                            // An empty command makes receiveResponse skip the write and only read
                            // the server greeting, which must be consumed before LOGIN is sent.
                            l_LoginParams.command = "";
                            l_LoginParams.ssl = l_objSslStream;
                            l_LoginParams.bAppendDataTofile = false;
                            receiveResponse(l_LoginParams, l_objTCPClient);
                            l_LoginParams = null;

                            l_LoginParams = new ReceiveResponseParams();
                            // IMAP quoted-string escaping: backslashes are doubled first and
                            // quotes escaped second, so the backslashes added for quotes are not
                            // doubled again. For example, a"b\c is sent as "a\"b\\c". The tag $ is
                            // what GetDownloadedString and chkForSuccessfulResponse look for.
                            l_LoginParams.command = "$ LOGIN " + p_strUserName + " " + "\"" + p_strPass.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" + "\r\n";
                            l_LoginParams.ssl = l_objSslStream;
                            l_LoginParams.bAppendDataTofile = false;
                            string l_LoginResponse = receiveResponse(l_LoginParams, l_objTCPClient);
                            // Any response text containing the tagged OK counts as a successful
                            // login.
                            l_LoginBool = chkForSuccessfulResponse(l_LoginResponse);
                            if (!l_LoginBool)
                            {
                                MessageConst.m_ExceptionLogger.LogInformation("SysFrmLoginInfoPresenter CheckForAuthentication Login Failed ");
                                m_ObjLoginInfoView.ShowLoginError(Common.Common.MESSAGE_INVALID_CREDENTIALS);
                                return false;
                            }
                            else
                            {
                                MessageConst.m_ExceptionLogger.LogInformation("SysFrmLoginInfoPresenter CheckForAuthentication Login successfully");
                            }
                        }
                        else
                        {
                            MessageConst.m_ExceptionLogger.LogInformation("SysFrmLoginInfoPresenter CheckForAuthentication Login Failed ");
                            m_ObjLoginInfoView.ShowLoginError(Common.Common.MESSAGE_UNABLE_TO_CONNECT);
                            return false;
                        }
                    }
                    else
                    {
                        MessageConst.m_ExceptionLogger.LogInformation("SysFrmLoginInfoPresenter CheckForAuthentication Login Failed ");
                        m_ObjLoginInfoView.ShowLoginError(Common.Common.MESSAGE_INVALID_CREDENTIALS);
                        return false;
                    }

                }
                else
                {
                    MessageConst.m_ExceptionLogger.LogInformation("SysFrmLoginInfoPresenter CheckForAuthentication Login Failed ");
                    m_ObjLoginInfoView.ShowLoginError(Common.Common.MESSAGE_INVALID_CREDENTIALS);
                    return false;
                }
            }
            catch (Exception p_Exception)
            {
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "CheckForAuthentication", p_Exception);
                m_ObjLoginInfoView.ShowLoginError(Common.Common.MESSAGE_UNABLE_TO_CONNECT);
            }
            finally
            {
                // The stream and the client are closed on every path, including the early returns
                // and the catch.
                if (null != l_objSslStream)
                    l_objSslStream.Close();
                if (null != l_objTCPClient)
                    l_objTCPClient.Close();
            }
            return l_LoginBool;
        }


        /// <summary>
        /// Accepts a response that contains "$ OK" or the word "Success" anywhere. For example, "$
        /// OK LOGIN completed" gives true, while "$ NO [AUTHENTICATIONFAILED]" or a null or empty
        /// string gives false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool chkForSuccessfulResponse(string response)
        {
            if (!string.IsNullOrEmpty(response))
            {
                if (response.Contains("$ OK") || response.Contains("Success") || response.Contains("$ OK AUTHENTICATE"))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// This metod Authenticate the Client on the secure stream.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AuthenticateAndLogin(ref SslStream ssl)
        {
            // Always passes attempt number 1, so with MAX_ATTEMP_TO_AUTHENTICATE_CLIENT at 3 the
            // handshake is tried once. A failure is logged inside AuthenticateASClient and comes
            // back as false.
            string l_functionName = "[ AuthenticateAndLogin ] ";
            bool l_bResult = false;
            try
            {
                l_bResult = AuthenticateASClient(ref ssl, 1);
            }
            catch (Exception p_ex)
            {
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", l_functionName, p_ex);
            }
            return l_bResult;
        }

        /// <summary>
        /// This method receives the response from the corresponding Email Server Account.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string receiveResponse(ReceiveResponseParams responseParams, TcpClient p_tcpClient)
        {
            string l_StrFunctionName = "[ receiveResponse ]";

            byte[] l_arrDataBytes;

            try
            {
                // A non-empty command is written as ASCII first. If the socket is gone or the
                // stream is not writable, result is set false and null is returned without
                // reading.
                if (responseParams.command != "")
                {
                    if (p_tcpClient.Connected && responseParams.ssl.CanWrite)
                    {
                        l_arrDataBytes = Encoding.ASCII.GetBytes(responseParams.command);
                        if (responseParams.ssl.CanWrite)
                            responseParams.ssl.Write(l_arrDataBytes, 0, l_arrDataBytes.Length);
                    }

                    else
                    {
                        MessageConst.m_ExceptionLogger.LogInformation("tcp connection is not available so set  responseParams.result  is false.");
                        responseParams.result = false;
                        return null;
                    }
                }
                // Pushes any buffered command bytes out before reading starts.
                responseParams.ssl.Flush();

                // chkforOK_MSG records whether a command was sent: true for LOGIN, false for the
                // greeting read.
                if (responseParams.command != "")
                    responseParams.chkforOK_MSG = true;
                else
                    responseParams.chkforOK_MSG = false;

                GetDownloadedString(responseParams);
            }
            catch (Exception p_ex)
            {
                responseParams.result = false;
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", l_StrFunctionName, p_ex);
            }

            l_arrDataBytes = null;
            // Returns whatever GetDownloadedString stored; after an exception during the read this
            // is the value DownloadingString already held.
            return responseParams.DownloadingString;
        }

        /// <summary>
        /// This method receives the response from the corresponding Email Server account.
        /// </summary>
        /// <param name="param"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetDownloadedString(ReceiveResponseParams param)
        {
            string l_StrFunctionName = "[ GetDownloadedString1 ] ";
            byte[] l_arrDataBytes;

            string replyString = null;
            int bytesReceived = -1;
            int sMax = 0;
            StringBuilder l_ResponseContent = new StringBuilder();
            try
            {
                InternetConnectionCheck();
                // Each Read may fill up to 1,024,000 bytes; the same buffer is reused and cleared
                // after every chunk.
                sMax = 1024000;
                l_arrDataBytes = new byte[sMax];

                // Reads chunk by chunk until a marker appears. A chunk with "$ OK " ends a tagged
                // command, and for the LIST command a LIST completed line also ends it. An error
                // marker sets result false and stops. A chunk with "* OK", such as a greeting,
                // stops after one read. Any other chunk keeps the loop reading, and a zero-byte
                // read, meaning the peer closed the stream, ends it.
                while (param.ssl.CanRead)
                {
                    if (param.ssl.CanRead)
                    {
                        // A DNS probe precedes every read, so losing name resolution ends the loop
                        // with whatever text was gathered.
                        if (!InternetConnectionCheck())
                        {
                            break;
                        }
                        bytesReceived = param.ssl.Read(l_arrDataBytes, 0, sMax);
                    }

                    if (bytesReceived > 0)
                    {
                        replyString = System.Text.Encoding.ASCII.GetString(l_arrDataBytes, 0, bytesReceived);
                        l_ResponseContent.Append(replyString);

                        // Markers are tested on the latest chunk only, not on the text accumulated
                        // in l_ResponseContent.
                        if (replyString.Contains("$ OK ") || (param.command.Equals("$ LIST \"\" \"*\"\r\n") && (replyString.Contains("$ OK LIST completed") || replyString.Contains("OK LIST completed\r\n"))))
                        {
                            break;
                        }
                        else if (!replyString.Contains("* OK"))
                        {
                            // ToLower lets the "$ no" test catch a tagged NO reply in any case.
                            // For example, "$ NO LOGIN failed" stops the loop with result false,
                            // and the text is still stored for the caller.
                            if (replyString.Contains("$ BAD Invalid Arguments") || replyString.Contains("$ BAD ") || replyString.ToLower().Contains("$ no"))
                            {
                                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "replyString ::  ", replyString);
                                param.result = false;
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                    Array.Clear(l_arrDataBytes, 0, l_arrDataBytes.Length);
                }
                // Stored only when the loop ends normally; on an exception DownloadingString is
                // left untouched and RetryDownloading is set instead.
                param.DownloadingString = l_ResponseContent.ToString();
            }
            catch (Exception p_ex)
            {
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", l_StrFunctionName, p_ex);
                l_arrDataBytes = null;
                param.result = false;
                param.RetryDownloading = true;
            }
            finally
            {
                l_ResponseContent = null;
                l_arrDataBytes = null;
                replyString = null;
            }
        }

        /// <summary>
        /// This method Authenticates a Client.
        /// </summary>
        /// <param name="sslStream"></param>
        /// <param name="AttemptToAuthenticateCnt"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AuthenticateASClient(ref SslStream sslStream, int AttemptToAuthenticateCnt)
        {
            bool bResult = false;
            try
            {
                // The delegate is created once and installed globally; ValidateServerCertificate
                // accepts a certificate only when there are no policy errors.
                if (m_RemoteCertificateValidationCallback == null)
                    m_RemoteCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                ServicePointManager.ServerCertificateValidationCallback = m_RemoteCertificateValidationCallback;
                if (AttemptToAuthenticateCnt <= MAX_ATTEMP_TO_AUTHENTICATE_CLIENT)
                {
                    // Performs the TLS client handshake with m_hostName as the server name. Any
                    // failure throws and is logged, leaving bResult false.
                    sslStream.AuthenticateAsClient(m_hostName);
                    bResult = true;
                }
            }
            catch (Exception p_ex)
            {
                MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "AuthenticateASClient", p_ex);
            }
            return bResult;
        }

        /// <summary>
        /// Check whether the recently backup history exists or not
        /// </summary>
        /// <param name="p_Username">User name</param>
        /// <param name="p_ViewDto">View object</param>
        /// <returns>Returns whether the recently backup history exists or not</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool CheckRecentHistory(string p_Username, ViewDTO p_ViewDto)
        {
            try
            {
                // Creates the History table if missing, so the select below does not fail on a
                // fresh database.
                m_SqlLiteDataBase.ExecuteQuery(m_SqlLiteDataBase.m_CreateHistoryTable, m_SqlLiteDataBase.m_oSQLiteConnection);
                // The user name is lowercased and its single quotes doubled before being spliced
                // in, e.g. O'Neil@x becomes o''neil@x. Because SQLite's = compares
                // case-sensitively by default, only rows whose Username is stored in lowercase
                // match.
                List<History> l_HistoryList = m_SqlLiteDataBase.GetRecentHistory("select * from History where Username ='" + p_Username.ToLower().Replace("'", "''") + "'");
                // With at least one row the history view is shown and true is returned; with none,
                // or on error, the caller gets false.
                if (l_HistoryList.Count > 0)
                {
                    p_ViewDto.m_HistoryDto = l_HistoryList;
                    m_ObjNavigator.NavigateToView(ViewNames.SysFrmBackupHistory, m_ObjManager);
                    return true;
                }
        }
        catch (Exception p_Exception)
        {
            MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "CheckRecentHistory", p_Exception);
        }
        return false;
    }

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string DomainCheck(string p_strUserName)
		{
			try
			{
				// Only names with no '@' at all are completed, so "a@b" comes back unchanged. A
				// null name throws, is logged and comes back as null.
				if (!p_strUserName.Contains("@"))
				{
					p_strUserName = p_strUserName + Common.Constants.Domain;
				}
			}


			catch (Exception p_Exception)
			{
				MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "DomainCheck", p_Exception);
			}
			return p_strUserName;
		}

    /// <summary>
    /// To check whether there is any internet connection
    /// </summary>
    /// <returns>If yes returns true or else it returns false</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InternetConnectionCheck()
    {
        try
        {
            // A successful DNS lookup of a fixed public host name counts as connectivity. The
            // lookup can block for the resolver's timeout, and it also runs before every read in
            // GetDownloadedString.
            System.Net.Dns.GetHostEntry("www.google.com");
            return true;
        }
        catch (Exception p_Exception)
        {
            MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "InternetConnectionCheck()", p_Exception);
            return false;
        }
    }

    /// <summary>
    /// Converts the converting the host of proper format
    /// </summary>
    /// <param name="match">Check the [content instance obtained as result of a regular expression match ]</param>
    /// <returns>Return the host in proper format</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string DomainMapper(Match match)
    {
        // Called by Regex.Replace in IsValidEmail, with group 1 holding "@" and group 2 the
        // domain. The domain is converted to its ASCII form, e.g. "bücher.example" becomes
        // "xn--bcher-kva.example". An ArgumentException from IdnMapping only sets invalid and
        // keeps the original text.
        IdnMapping idn = new IdnMapping();
        string domainName = match.Groups[2].Value;
        try
        {
            domainName = idn.GetAscii(domainName);
        }
        catch (ArgumentException)
        {
            invalid = true;
        }
        return match.Groups[1].Value + domainName;
    }

    /// <summary>
    /// Used for checking email is valid or not
    /// </summary>
    /// <param name="strIn">email for checking</param>
    /// <returns>Returns true if email is valid</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsValidEmail(string strIn)
    {
        // Resetting the shared flag first stops a failure left from an earlier call from rejecting
        // this address.
        invalid = false;
        if (String.IsNullOrEmpty(strIn))
            return false;

        // Use IdnMapping class to convert Unicode domain names.
        try
        {
            // Rewrites the domain part to ASCII before matching, so internationalized domains can
            // pass the ASCII-only pattern below; any exception here counts as invalid.
            strIn = Regex.Replace(strIn, @"(@)(.+)$", this.DomainMapper, RegexOptions.None);
        }
        catch
        {
            return false;
        }

        if (invalid)
            return false;
        
            // Return true if strIn is in valid e-mail format.
        try
        {
            return Regex.IsMatch(strIn, @"^(?("")(""[^""]+?""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" + @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9]{2,24}))$",
                RegexOptions.IgnoreCase);
        }
        catch(Exception)
        {
            return false;
        }
           
    }
    
    /// <summary>
    /// This method checks by authentication single user backup to know whether username and password are valid.
    /// </summary>
    /// <param name="Username">User name of the user</param>
    /// <param name="Password">Password of the user</param>
    /// <returns>
    /// Returns true if username and password is valid else false.
    /// </returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AutheticateSigleUserForBackUp(string Username, string Password)
    {
        bool l_bValidEmailID = false;
        bool l_bConnect = false;
        Imap imap = null;
        try
        {
            // Uses the Chilkat IMAP component instead of the raw stream path, with SSL on the
            // configured port.
            imap = new Imap();
            imap.ClearSessionLog();
            imap.Ssl = true;
            imap.Port = Convert.ToInt32(AppSettings.PortNumber);
            imap.PeekMode = true;
            imap.UnlockComponent("CHILKAT_UNLOCK_CODE");

            string l_strHost = AppSettings.ImapServerName;

            // Same host rule as CheckForAuthentication, so both checks talk to the same server for
            // a given address.
            if ((Constants.ProductName == Product.ZohoBackup) && (!Username.Contains("@zoho.com")))
                l_strHost = "imappro.zoho.com";

            l_bConnect = imap.Connect(l_strHost);
            if (l_bConnect)
            {
                if (Username != null && Password != null)
                {
                    l_bValidEmailID = IsValidEmail(Username);
                    if (l_bValidEmailID)
                    {
                        l_bConnect = false;
                        // l_bConnect is reset and then reassigned from Login inside the condition;
                        // a successful login returns true at once, and the finally block still
                        // disconnects.
                        if (l_bConnect = imap.Login(Username, Password))
                        {
                            return true;
                        }
                        // The server's last response is searched for a specific help reference,
                        // which selects the less-secure-apps message instead of the generic
                        // invalid-credentials one.
                        if (imap.LastResponse.Contains("http://support.google.com/mail/accounts/bin/answer.py?answer"))
                        {
                            m_ObjLoginInfoView.ShowLoginError(MailBackup.Common.Common.NO_LESS_SECURE_APPS);
                        }
                        else
                        {
                            m_ObjLoginInfoView.ShowLoginError(Common.Common.MESSAGE_INVALID_CREDENTIALS);
                        }
                        return false;
                    }
                    else
                    {
                        m_ObjLoginInfoView.ShowLoginError(Common.Common.MESSAGE_INVALID_CREDENTIALS);
                        return false;
                    }
                }
            }
            else
            {
                m_ObjLoginInfoView.ShowLoginError(Common.Common.MESSAGE_UNABLE_TO_CONNECT);
                return false;
            }
        }
        catch (Exception p_Exception)
        {
            MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "AutheticateSigleUserForBackUp", p_Exception);
            return false;
        }
        finally
        {
            // Runs on every return once the component was created, including the early ones, so
            // the IMAP session is disconnected before the method exits.
            if (imap != null)
                imap.Disconnect();
            imap = null;
        }
        return l_bConnect;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal List<string> GetUserNames()
    {
        List<string> l_Userlist = null;

        try
        {
            m_SqlLiteDataBase = SqlLiteDataBase.GetInstance();
            // File existence is checked before the connection is opened, and the Login table is
            // only queried when the file was already there. Otherwise, and on any error, null is
            // returned, so callers must handle a null list.
            String l_strDatabasePath = Path.GetDirectoryName(Application.ExecutablePath) + "\\SqlDataBase.db";
            bool l_FileExists = false;
            if (File.Exists(l_strDatabasePath))
            {
                l_FileExists = true;
            }
            // Both the open and the query use this connection, built from the explicit path next
            // to the executable.
            SQLiteConnection conn = m_SqlLiteDataBase.GetConnection(l_strDatabasePath);
            m_SqlLiteDataBase.OpenConnection(conn);
            if (l_FileExists == true)
            {
                l_Userlist = m_SqlLiteDataBase.GetUserNames("select * from Login", conn);
            }
        }
        catch (Exception p_Exception)
        {
            MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "GetDataTable", p_Exception);
        }

        return l_Userlist;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal List<string> GetUserNamePass()
    {
        List<string> l_Userlist = null;

        try
        {
            m_SqlLiteDataBase = SqlLiteDataBase.GetInstance();
            // Unlike GetUserNames, this uses Common.Constants.DatabasePath and creates the Login
            // table first, so the select runs against an existing table even on a fresh database.
            // A failure returns null.
            SQLiteConnection conn = m_SqlLiteDataBase.GetConnection(Common.Constants.DatabasePath);
            m_SqlLiteDataBase.OpenConnection(conn);
            m_SqlLiteDataBase.ExecuteQuery(m_SqlLiteDataBase.m_CreateLoginTable, conn);
            l_Userlist = m_SqlLiteDataBase.GetUserNamePass("select * from Login");
        }
        catch (Exception p_Exception)
        {
            MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "GetUserNamePass", p_Exception);
        }
        return l_Userlist;
    }


    #region Resource Change

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ChangeResourceFile()
    {
        // The login form is relabelled first, then the main form through Navigator, and the
        // language is saved last, so a failure in either relabel skips saving the setting.
        try
        {
            //Initialize Main Form Resources
            InitializeResource();

            m_ObjNavigator.ChangeMainFormResources();

            Settings.SetSettingValue("AppLanguage", AppSettings.AppLanguage);
        }
        catch (Exception p_Exception)
        {
            MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "ChangeResourceFile", p_Exception);
        }
    }
    #endregion

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal string GetComboBoxText()
    {
        try
        {
            // A marker file next to the executing assembly overrides the saved language once. The
            // first file found, checked in the order en, gr, ja, pt, sp, fr, sets AppLanguage and
            // is deleted, so it applies to one start only.
            string l_StrCurrDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (File.Exists(l_StrCurrDir + "\\en.txt"))
            {
                AppSettings.AppLanguage = "en-US";
                File.Delete(l_StrCurrDir + "\\en.txt");
            }
            else if (File.Exists(l_StrCurrDir + "\\gr.txt"))
            {
                AppSettings.AppLanguage = "de-De";
                File.Delete(l_StrCurrDir + "\\gr.txt");
            }
            else if (File.Exists(l_StrCurrDir + "\\ja.txt"))
            {
                AppSettings.AppLanguage = "ja";
                File.Delete(l_StrCurrDir + "\\ja.txt");
            }
            else if (File.Exists(l_StrCurrDir + "\\pt.txt"))
            {
                AppSettings.AppLanguage = "pt-PT";
                File.Delete(l_StrCurrDir + "\\pt.txt");
            }
            else if (File.Exists(l_StrCurrDir + "\\sp.txt"))
            {
                AppSettings.AppLanguage = "es-ES";
                File.Delete(l_StrCurrDir + "\\sp.txt");
            }
            else if (File.Exists(l_StrCurrDir + "\\fr.txt"))
            {
                AppSettings.AppLanguage = "fr";
                File.Delete(l_StrCurrDir + "\\fr.txt");
            }
            // Maps the language code to its display name case-insensitively, e.g. "de-De" gives
            // "Deutsch". en-US, any unlisted code and any exception, including one from a null
            // language, fall through to "English".
            switch (AppSettings.AppLanguage.ToLower())
            {
                case "fr":
                    return "français";
                case "de-de":
                    return "Deutsch";
                case "ja":
                    return "日本の";
                case "pt-pt":
                    return "português";
                case "es-es":
                    return "español";
            }
        }
        catch (Exception p_Exception)
        {
            MessageConst.m_ExceptionLogger.LogError("SysFrmLoginInfoPresenter", "GetComboBoxText", p_Exception);
        }
        return "English";
    }

    /// <summary>
    /// Returns true only when sslPolicyErrors is None, so a name mismatch, a missing certificate or
    /// a chain error rejects the server.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValidateServerCertificate(Object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == SslPolicyErrors.None;
    }
}
}
