/*
 * Shows a small activation dialog that sends the typed key to a licence server and closes only
 * when the server confirms it. The trimmed key is put in an ActivationViewModel and posted as JSON
 * to the LicenseServerUrl app setting. The same type is read back from the reply, and its Message
 * is shown. DialogResult becomes OK only when the HTTP status is a success and the answer says
 * IsActivated. Every other outcome leaves the dialog open with a status text.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Shop.Shared.CommonObjects.ViewModel;

namespace LicenseModule.View
{
    public class ActivationWindow : Form
    {
        internal TextBox txtActivationKey = new TextBox();
        internal Button btnActivate = new Button();
        internal Label lblStatus = new Label();

        public ActivationWindow()
        {
            Text = "Product activation";
            ClientSize = new System.Drawing.Size(420, 110);
            txtActivationKey.SetBounds(12, 12, 300, 23);
            btnActivate.SetBounds(320, 11, 88, 25);
            btnActivate.Text = "Activate";
            lblStatus.SetBounds(12, 45, 396, 55);
            btnActivate.Click += new EventHandler(btnActivate_Click);
            Controls.AddRange(new Control[] { txtActivationKey, btnActivate, lblStatus });
        }

        private void btnActivate_Click(object sender, EventArgs e)
        {
            // A key of only spaces counts as empty and stops here, before any request is made.
            if (string.IsNullOrEmpty(txtActivationKey.Text.Trim()))
            {
                lblStatus.Text = "Please enter the activation key.";
                return;
            }
            try
            {
                ActivationViewModel l_objRequest = new ActivationViewModel();
                l_objRequest.ActivationKey = txtActivationKey.Text.Trim();
                using (HttpClient l_objClient = new HttpClient())
                {
                    StringContent l_objContent = new StringContent(JsonConvert.SerializeObject(l_objRequest), Encoding.UTF8, "application/json");
                    // .Result waits for the reply on the calling thread, and a failure arrives
                    // wrapped in an AggregateException; that is why the catch shows
                    // GetBaseException's message.
                    HttpResponseMessage l_objResponse = l_objClient.PostAsync(ConfigurationManager.AppSettings["LicenseServerUrl"], l_objContent).Result;
                    // An empty body deserializes to null, and the NullReferenceException on the
                    // next line lands in the catch below.
                    ActivationViewModel l_objAnswer = JsonConvert.DeserializeObject<ActivationViewModel>(l_objResponse.Content.ReadAsStringAsync().Result);
                    lblStatus.Text = l_objAnswer.Message;
                    // Setting DialogResult closes a form shown with ShowDialog, so on any failure
                    // the window stays open for another try.
                    if (l_objResponse.IsSuccessStatusCode && l_objAnswer.IsActivated)
                        DialogResult = DialogResult.OK;
                }
            }
            catch (Exception p_Exception)
            {
                lblStatus.Text = "Activation failed: " + p_Exception.GetBaseException().Message;
            }
        }
    }
}
