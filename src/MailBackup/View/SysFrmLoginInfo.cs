/*
 * Builds the login screen in code and hands its logic to a SysFrmLoginInfoPresenter, which gets
 * this view, the Navigator, the Manager and the shared ViewDTO. Label and button texts are exposed
 * as string properties so the presenter can set them per language. On Load the language combo is
 * set before its change handler is attached, then the remembered user names and any saved
 * credential pair are filled in. Login runs the presenter's checks in order and stops at the first
 * that fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MailBackup.Common;
using MailBackup.Model;
using MailBackup.Presenter;
using TORTEZA.SysMessagingItems;

namespace MailBackup.View
{
    class SysFrmLoginInfo : UserControl
    {
        // Language combo texts as GetComboBoxText names them, with the codes InitializeResource switches on.
        static readonly string[] m_Languages = { "English", "Deutsch", "français", "日本の", "português", "español" };
        /// <summary>
        /// Index-aligned with m_Languages, since the selected combo index picks the code, so both
        /// arrays must keep the same order and length.
        /// </summary>
        static readonly string[] m_LanguageCodes = { "en-US", "de-De", "fr", "ja", "pt-PT", "es-ES" };

        internal Label lblHeader = new Label(), lblUserName = new Label(), lblPassword = new Label(), lblSelectLanguage = new Label(), lblSingleUser = new Label();
        internal Label labelX_EN = new Label(), labelX_PT = new Label(), labelX_Ger = new Label(), labelX_Jp = new Label(), labelX_Fr = new Label(), labelX_Spanish = new Label();
        internal Label label1 = new Label(), lblInvalidCredentials = new Label();
        internal LinkLabel lnkLbl_Apps = new LinkLabel(), lnkLbl_auth = new LinkLabel();
        internal ComboBox cmbUserName = new ComboBox(), cmbLanguage = new ComboBox();
        internal TextBox txtPassword = new TextBox();
        internal CheckBox ckbRememberCredential = new CheckBox();
        internal Button btnLogin = new Button();
        internal SysFrmLoginInfoPresenter m_ObjPresenter;
        ViewDTO m_ObjViewDTO;

        internal SysFrmLoginInfo(Navigator p_ObjNavigator, Manager p_ObjManager, ViewDTO p_ObjViewDTO)
        {
            m_ObjViewDTO = p_ObjViewDTO;
            Panel l_pnlSecurity = new Panel();
            l_pnlSecurity.SetBounds(20, 40, 560, 80);
            // The six per-language labels share the same bounds inside the panel and all start
            // hidden.
            foreach (Label l_lblSecurity in new[] { labelX_EN, labelX_PT, labelX_Ger, labelX_Jp, labelX_Fr, labelX_Spanish })
            {
                l_lblSecurity.SetBounds(0, 0, 560, 50);
                l_lblSecurity.Visible = false;
            }
            lnkLbl_Apps.AutoSize = lnkLbl_auth.AutoSize = true;
            l_pnlSecurity.Controls.AddRange(new Control[] { lnkLbl_Apps, lnkLbl_auth, labelX_EN, labelX_PT, labelX_Ger, labelX_Jp, labelX_Fr, labelX_Spanish });
            lblHeader.Font = new Font(Font.FontFamily, 12, FontStyle.Bold);
            lblHeader.SetBounds(20, 10, 560, 28);
            label1.SetBounds(20, 120, 560, 20);
            lblUserName.SetBounds(20, 150, 150, 20);
            cmbUserName.SetBounds(180, 147, 300, 23);
            lblPassword.SetBounds(20, 180, 150, 20);
            txtPassword.SetBounds(180, 177, 300, 23);
            txtPassword.UseSystemPasswordChar = true;
            ckbRememberCredential.SetBounds(180, 205, 300, 22);
            btnLogin.SetBounds(180, 232, 120, 28);
            lblInvalidCredentials.SetBounds(20, 268, 560, 40);
            lblInvalidCredentials.ForeColor = Color.Red;
            lblSingleUser.SetBounds(20, 310, 560, 20);
            // The single-user note shows only for the SingleUserGoogleApps product; the same check
            // gates the extra authentication step in btnLogin_Click.
            lblSingleUser.Visible = Constants.ProductName == Product.SingleUserGoogleApps;
            lblSelectLanguage.SetBounds(20, 340, 150, 20);
            cmbLanguage.SetBounds(180, 337, 200, 23);
            // DropDownList limits the choice to the six entries, so once an item is selected
            // SelectedIndex is 0 to 5, a valid index into m_LanguageCodes.
            cmbLanguage.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbLanguage.Items.AddRange(m_Languages);
            Controls.AddRange(new Control[] { lblHeader, l_pnlSecurity, label1, lblUserName, cmbUserName, lblPassword, txtPassword, ckbRememberCredential, btnLogin, lblInvalidCredentials, lblSingleUser, lblSelectLanguage, cmbLanguage });
            m_ObjPresenter = new SysFrmLoginInfoPresenter(p_ObjNavigator, p_ObjManager, this, p_ObjViewDTO);
            // Replaces m_LstFolders with the table's Folder values ordered by folder ID using
            // ordinal comparison, independent of culture. For example, IDs "b", "A", "C" come out
            // "A", "C", "b", because ordinal order puts all uppercase letters before lowercase
            // ones. A value that is not a Folder makes Cast throw.
            m_ObjPresenter.OnFolderList += delegate (System.Collections.Hashtable p_HTFolders) { m_ObjViewDTO.m_LstFolders = p_HTFolders.Values.Cast<Folder>().OrderBy(p => p.m_objFolderID.m_strFolderID, StringComparer.Ordinal).ToList(); };
            Load += new EventHandler(SysFrmLoginInfo_Load);
            btnLogin.Click += new EventHandler(btnLogin_Click);
        }

        /// <summary>
        /// Pass-through properties that let the presenter read and set control texts without
        /// reaching the controls themselves.
        /// </summary>
        internal string Lbl_LoginHeaderText { get { return lblHeader.Text; } set { lblHeader.Text = value; } }
        internal string Lbl_UserNameText { get { return lblUserName.Text; } set { lblUserName.Text = value; } }
        internal string Lbl_PasswordText { get { return lblPassword.Text; } set { lblPassword.Text = value; } }
        internal string Ckb_RememberCredentialText { get { return ckbRememberCredential.Text; } set { ckbRememberCredential.Text = value; } }
        internal string BtnLoginText { get { return btnLogin.Text; } set { btnLogin.Text = value; } }
        internal string LblSelectLanguage { get { return lblSelectLanguage.Text; } set { lblSelectLanguage.Text = value; } }
        internal string LblSingleUser { get { return lblSingleUser.Text; } set { lblSingleUser.Text = value; } }

        internal void ShowLoginError(string p_strMessage)
        {
            lblInvalidCredentials.Text = p_strMessage;
        }

        private void SysFrmLoginInfo_Load(object sender, EventArgs e)
        {
            // This runs before the change handler is attached, so selecting the stored language
            // does not trigger ChangeResourceFile. A text not among m_Languages selects nothing.
            cmbLanguage.SelectedItem = m_ObjPresenter.GetComboBoxText();
            m_ObjPresenter.InitializeResource();
            cmbLanguage.SelectedIndexChanged += new EventHandler(cmbLanguage_SelectedIndexChanged);
            List<string> l_lstUsers = m_ObjPresenter.GetUserNames();
            // A null list from the presenter leaves the user-name combo empty.
            if (null != l_lstUsers)
                cmbUserName.Items.AddRange(l_lstUsers.ToArray());
            List<string> l_lstUserPass = m_ObjPresenter.GetUserNamePass();
            // A saved credential must be exactly [user, password]; any other count or null is
            // ignored and the remember box stays unchecked.
            if (null != l_lstUserPass && l_lstUserPass.Count == 2)
            {
                cmbUserName.Text = l_lstUserPass[0];
                txtPassword.Text = l_lstUserPass[1];
                ckbRememberCredential.Checked = true;
            }
        }

        private void cmbLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Maps the combo index to its code, e.g. index 1 "Deutsch" gives "de-De", then has the
            // presenter reload the texts.
            AppSettings.AppLanguage = m_LanguageCodes[cmbLanguage.SelectedIndex];
            m_ObjPresenter.ChangeResourceFile();
        }

        private void btnLogin_Click(object sender, EventArgs e)
        {
            object l_objWorker = null;
            lblInvalidCredentials.Text = string.Empty;
            // The password is stored before any check, so it stays in the ViewDTO even when a
            // check below fails.
            m_ObjViewDTO.m_ObjSysFrmLoginInfoDTO.m_strPassword = txtPassword.Text;
            // The checks run in order and stop at the first false. Single-user authentication
            // comes first, only for SingleUserGoogleApps, then ValidateUser with the remember
            // flag. Last comes CheckRecentHistory: only when it returns false is the backup option
            // view loaded from here.
            if (Constants.ProductName == Product.SingleUserGoogleApps && !m_ObjPresenter.AutheticateSigleUserForBackUp(cmbUserName.Text, txtPassword.Text))
                return;
            if (!m_ObjPresenter.ValidateUser(cmbUserName.Text, txtPassword.Text, ckbRememberCredential.Checked, ref l_objWorker))
                return;
            if (!m_ObjPresenter.CheckRecentHistory(m_ObjViewDTO.m_ObjSysFrmLoginInfoDTO.m_strUserName, m_ObjViewDTO))
                m_ObjPresenter.LoadBackupOptionView();
        }
    }
}
