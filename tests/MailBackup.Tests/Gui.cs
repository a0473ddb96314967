/*
 * Runs every test body in turn on one background STA thread. Run queues a wrapped body, blocks
 * until it ends and rethrows any exception from it wrapped in a new one. WaitFor polls a condition
 * from inside a body, pumping WinForms messages between checks. The assembly attribute stops xUnit
 * from running tests in parallel.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MailBackup.Tests
{
    /// <summary>Runs test bodies on one STA thread (Mono's WinForms marshals to the first thread that uses it), pumping messages while they wait.</summary>
    static class Gui
    {
        static readonly BlockingCollection<Action> m_Bodies = new BlockingCollection<Action>();

        static Gui()
        {
            log4net.Config.XmlConfigurator.Configure();
            // The consumer runs bodies one at a time in queue order; as a background thread it
            // does not keep the test process alive.
            Thread l_Thread = new Thread(() => { foreach (Action l_Body in m_Bodies.GetConsumingEnumerable()) l_Body(); });
            l_Thread.IsBackground = true;
            l_Thread.SetApartmentState(ApartmentState.STA);
            l_Thread.Start();
        }

        internal static void Run(Action p_Body)
        {
            Exception l_Error = null;
            using (ManualResetEventSlim l_Done = new ManualResetEventSlim())
            {
                // The exception is caught inside the queued action, so the consumer thread
                // survives it, and l_Done is set either way.
                m_Bodies.Add(() => { try { p_Body(); } catch (Exception e) { l_Error = e; } l_Done.Set(); });
                l_Done.Wait();
            }
            if (l_Error != null)
                throw new Exception(l_Error.Message, l_Error);
        }

        internal static void WaitFor(Func<bool> p_Condition, int p_Seconds = 20)
        {
            DateTime l_End = DateTime.Now.AddSeconds(p_Seconds);
            while (!p_Condition())
            {
                // The test fails after the deadline; with 20 seconds and 20 ms sleeps that is at
                // most about a thousand checks.
                Assert.True(DateTime.Now < l_End, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
