/*
 * Keeps one main form and swaps the view inside it. NavigateToView builds the view for a ViewNames
 * value and hands it this Navigator, the Manager and the single shared ViewDTO. It then disposes
 * the current child controls and docks the new view to fill the form. Because each view gets the
 * same ViewDTO, what one view stores there is read by the next.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MailBackup.Common;
using MailBackup.Model;
using MailBackup.View;

namespace MailBackup
{
    /// <summary>Owns the main window and shows one view at a time in it.</summary>
    class Navigator
    {
        internal Form m_MainForm = new Form();
        internal ViewDTO m_ObjViewDTO = new ViewDTO();

        internal Navigator()
        {
            m_MainForm.ClientSize = new Size(600, 380);
            m_MainForm.StartPosition = FormStartPosition.CenterScreen;
            ChangeMainFormResources();
        }

        internal void NavigateToView(ViewNames p_ViewName, Manager p_ObjManager)
        {
            Control l_objView = null;
            // Only the three names below are handled; any other value leaves l_objView null, and
            // the Dock line then throws NullReferenceException.
            switch (p_ViewName)
            {
                case ViewNames.SysFrmLoginInfo:
                    l_objView = new SysFrmLoginInfo(this, p_ObjManager, m_ObjViewDTO);
                    break;
                case ViewNames.SysFrmBackupHistory:
                    l_objView = new SysFrmBackupHistory(this, p_ObjManager, m_ObjViewDTO);
                    break;
                case ViewNames.SysFrmBackupOption:
                    l_objView = new SysFrmBackupOption(this, p_ObjManager, m_ObjViewDTO);
                    break;
            }
            l_objView.Dock = DockStyle.Fill;
            // the view left behind takes no more input
            foreach (Control l_objOldView in m_MainForm.Controls.Cast<Control>().ToArray())
                l_objOldView.Dispose();
            m_MainForm.Controls.Clear();
            m_MainForm.Controls.Add(l_objView);
        }

        internal void ChangeMainFormResources()
        {
            m_MainForm.Text = AppSettings.ProductTitle;
        }
    }
}
