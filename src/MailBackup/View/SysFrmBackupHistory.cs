/*
 * Fills a single-select details list from ViewDTO.m_HistoryDto, one row per History, and keeps
 * each History object in its row's Tag. New backup goes straight to the option view. Resume
 * selected first stores the selected row's History in m_ObjResumeRecord, which the option view
 * reads to prefill its fields.
 */
using System;
using System.Windows.Forms;
using MailBackup.Common;
using MailBackup.Model;

namespace MailBackup.View
{
    /// <summary>Lists the user's earlier backups; goes on to a new backup, or resumes the selected one.</summary>
    class SysFrmBackupHistory : UserControl
    {
        internal ListView lvHistory = new ListView();
        internal Button btnNewBackup = new Button(), btnResume = new Button();

        internal SysFrmBackupHistory(Navigator p_ObjNavigator, Manager p_ObjManager, ViewDTO p_ObjViewDTO)
        {
            lvHistory.SetBounds(20, 20, 560, 280);
            lvHistory.View = System.Windows.Forms.View.Details;
            lvHistory.FullRowSelect = true;
            lvHistory.MultiSelect = false;
            foreach (string l_strColumn in new[] { "Date", "Export type", "Destination", "Mails" })
                lvHistory.Columns.Add(l_strColumn, 135);
            // m_HistoryDto must be set before this view is built: a null list throws here, and an
            // empty one leaves the list blank.
            foreach (History l_objHistory in p_ObjViewDTO.m_HistoryDto)
                lvHistory.Items.Add(new ListViewItem(new[] { l_objHistory.m_strBackupDate, l_objHistory.m_strExportType, l_objHistory.m_strDestination, l_objHistory.m_nMailCount.ToString() })).Tag = l_objHistory;
            btnNewBackup.SetBounds(20, 310, 150, 28);
            btnNewBackup.Text = "New backup";
            btnResume.SetBounds(180, 310, 150, 28);
            btnResume.Text = "Resume selected";
            btnNewBackup.Click += delegate { p_ObjNavigator.NavigateToView(ViewNames.SysFrmBackupOption, p_ObjManager); };
            btnResume.Click += delegate
            {
                // MultiSelect is off, so SelectedItems[0] is the only selection; with no row
                // selected the click does nothing.
                if (lvHistory.SelectedItems.Count == 0)
                    return;
                p_ObjViewDTO.m_ObjResumeRecord = (History)lvHistory.SelectedItems[0].Tag;
                p_ObjNavigator.NavigateToView(ViewNames.SysFrmBackupOption, p_ObjManager);
            };
            Controls.AddRange(new Control[] { lvHistory, btnNewBackup, btnResume });
        }
    }
}
