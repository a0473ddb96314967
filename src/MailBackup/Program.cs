/*
 * Entry point: configures log4net, shows the login view in a new Navigator with a fresh Manager,
 * and runs the message loop on its main form.
 */
using System;
using System.Windows.Forms;
using MailBackup.Common;
using MailBackup.Model;

namespace MailBackup
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            Application.EnableVisualStyles();
            Navigator l_objNavigator = new Navigator();
            l_objNavigator.NavigateToView(ViewNames.SysFrmLoginInfo, new Manager());
            Application.Run(l_objNavigator.m_MainForm);
        }
    }
}
