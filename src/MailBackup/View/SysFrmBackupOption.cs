/*
 * Collects an export type and a destination folder and runs the backup on a BackgroundWorker. When
 * ViewDTO.m_ObjResumeRecord is set, both fields start from that record instead of EML and an empty
 * path. Start passes the chosen ExportType as the worker argument, and DoWork calls
 * Manager.StartBackup. The completion handler re-enables Start and shows either the returned count
 * or the error.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using MailBackup.Common;
using MailBackup.Model;

namespace MailBackup.View
{
    /// <summary>Export type, destination folder and Start; shows the running mail count.</summary>
    class SysFrmBackupOption : UserControl
    {
        internal ComboBox cmbExportType = new ComboBox();
        internal TextBox txtDestination = new TextBox();
        internal Button btnBrowse = new Button(), btnStart = new Button();
        internal Label lblCount = new Label(), lblInfo = new Label();
        internal BackgroundWorker m_objBackupWorker = new BackgroundWorker();

        internal SysFrmBackupOption(Navigator p_ObjNavigator, Manager p_ObjManager, ViewDTO p_ObjViewDTO)
        {
            cmbExportType.SetBounds(20, 20, 200, 23);
            cmbExportType.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (ExportType l_ExportType in Enum.GetValues(typeof(ExportType)))
                cmbExportType.Items.Add(l_ExportType);
            cmbExportType.SelectedItem = ExportType.EML;
            txtDestination.SetBounds(20, 55, 450, 23);
            btnBrowse.SetBounds(480, 54, 100, 25);
            btnBrowse.Text = "Browse...";
            btnStart.SetBounds(20, 90, 120, 28);
            btnStart.Text = "Start";
            lblCount.SetBounds(20, 130, 560, 40);
            lblInfo.SetBounds(20, 175, 560, 120);
            if (null != p_ObjViewDTO.m_ObjResumeRecord)
            {
                // Enum.Parse throws ArgumentException if the stored export type text is not an
                // ExportType name, so the view cannot be built from such a record.
                cmbExportType.SelectedItem = Enum.Parse(typeof(ExportType), p_ObjViewDTO.m_ObjResumeRecord.m_strExportType);
                txtDestination.Text = p_ObjViewDTO.m_ObjResumeRecord.m_strDestination;
            }
            btnBrowse.Click += delegate
            {
                using (FolderBrowserDialog l_objDialog = new FolderBrowserDialog())
                    if (l_objDialog.ShowDialog() == DialogResult.OK)
                        txtDestination.Text = l_objDialog.SelectedPath;
            };
            // BeginInvoke queues each label update on this control's UI thread, so these handlers
            // work when Manager raises them from the worker thread.
            p_ObjManager.OnItemFound += delegate (object p_Count) { BeginInvoke((MethodInvoker)delegate { lblCount.Text = "Mails backed up: " + p_Count; }); };
            p_ObjManager.OnDriveFull += delegate { BeginInvoke((MethodInvoker)delegate { lblInfo.Text = "Backup stopped: the destination drive is full."; }); };
            p_ObjManager.OnFileNameChanged += delegate (TORTEZA.Writer.ExportFileInfo p_objInfo) { BeginInvoke((MethodInvoker)delegate { lblInfo.Text += p_objInfo.OriginalFileName + " saved as " + p_objInfo.ChangedFileName + "\r\n"; }); };
            // e.Argument is the ExportType boxed by RunWorkerAsync in the Start handler;
            // StartBackup's return value goes into e.Result for the completion handler.
            m_objBackupWorker.DoWork += delegate (object sender, DoWorkEventArgs e) { e.Result = p_ObjManager.StartBackup(p_ObjViewDTO, (ExportType)e.Argument, txtDestination.Text); };
            m_objBackupWorker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                btnStart.Enabled = true;
                // When DoWork threw, e.Error is set and reading e.Result would itself throw, so
                // the error branch shows only the exception message.
                lblCount.Text = e.Error == null ? (Constants.StopExportOnDriveFull ? "Backup stopped: " : "Backup finished: ") + e.Result + " mails." : "Backup failed: " + e.Error.Message;
            };
            btnStart.Click += delegate
            {
                // An empty destination or a run still in progress makes the click do nothing; the
                // IsBusy check also keeps RunWorkerAsync from throwing InvalidOperationException.
                if (string.IsNullOrEmpty(txtDestination.Text) || m_objBackupWorker.IsBusy)
                    return;
                // Start stays disabled until RunWorkerCompleted turns it back on. lblInfo is
                // emptied so the renamed-file lines appended by OnFileNameChanged cover only this
                // run.
                btnStart.Enabled = false;
                lblInfo.Text = string.Empty;
                m_objBackupWorker.RunWorkerAsync(cmbExportType.SelectedItem);
            };
            Controls.AddRange(new Control[] { cmbExportType, txtDestination, btnBrowse, btnStart, lblCount, lblInfo });
        }
    }
}
