using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MailBackup.Tests
{
    /// <summary>Runs a test body on an STA thread, pumping WinForms messages while it waits.</summary>
    static class Gui
    {
        internal static void Run(Action p_Body)
        {
            Exception l_Error = null;
            Thread l_Thread = new Thread(() => { try { p_Body(); } catch (Exception e) { l_Error = e; } });
            l_Thread.SetApartmentState(ApartmentState.STA);
            l_Thread.Start();
            l_Thread.Join();
            if (l_Error != null)
                throw new Exception(l_Error.Message, l_Error);
        }

        internal static void WaitFor(Func<bool> p_Condition, int p_Seconds = 20)
        {
            DateTime l_End = DateTime.Now.AddSeconds(p_Seconds);
            while (!p_Condition())
            {
                Assert.True(DateTime.Now < l_End, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
