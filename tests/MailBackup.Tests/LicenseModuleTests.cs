/*
 * Drives the license activation window the way a user would. Activate queues a body on the shared
 * STA thread. That body hooks Application.Idle and constructs LicenseModule.MainClass. On the
 * first idle event it fills in and clicks the window, reads the status label and dialog result,
 * and closes the window. The facts check that the window opens, that a blank key gets a prompt,
 * and that a refused key shows the refusal with no OK result.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LicenseModule.View;
using Xunit;

namespace MailBackup.Tests
{
    public class LicenseModuleTests
    {
        // Opens the window as the example host does and acts on it once it is idle; returns its status and result.
        static Tuple<string, DialogResult> Activate(string p_strKey)
        {
            Tuple<string, DialogResult> l_Result = null;
            Gui.Run(() =>
            {
                EventHandler l_OnIdle = null;
                l_OnIdle = delegate
                {
                    // Unhooked first so that only the first idle event acts; on later idles Single
                    // would find no window.
                    Application.Idle -= l_OnIdle;
                    ActivationWindow l_Window = Application.OpenForms.OfType<ActivationWindow>().Single();
                    // A null key only opens and closes the window.
                    if (p_strKey != null)
                    {
                        l_Window.txtActivationKey.Text = p_strKey;
                        l_Window.btnActivate.PerformClick();
                    }
                    l_Result = Tuple.Create(l_Window.lblStatus.Text, l_Window.DialogResult);
                    l_Window.Close();
                };
                Application.Idle += l_OnIdle;
                // l_Result is set only if this constructor keeps a message loop running until the
                // window closes.
                new LicenseModule.MainClass();
            });
            return l_Result;
        }

        [Fact]
        public void ExampleOpensActivationWindow()
        {
            Assert.NotNull(Activate(null));
        }

        [Fact]
        public void EmptyKeyShowsMessageWithoutRequest()
        {
            Assert.Equal("Please enter the activation key.", Activate("  ").Item1);
        }

        [Fact]
        public void KeyIsRefusedByLicenceServer()
        {
            Tuple<string, DialogResult> l_Result = Activate("ABCD-1234");
            Assert.Equal("Activation refused: this key is not valid.", l_Result.Item1);
            Assert.NotEqual(DialogResult.OK, l_Result.Item2);
        }
    }
}
