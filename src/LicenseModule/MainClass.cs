/*
 * Creating this class opens an activation window as a modal dialog and does nothing else.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shop.Shared.CommonObjects.ViewModel;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Serialization;
using System.Windows.Forms;

namespace LicenseModule
{
    public class MainClass
    {
        public MainClass()
        {
            View.ActivationWindow af_win = new View.ActivationWindow();
            // ShowDialog blocks, so the constructor returns only after the window closes.
            af_win.ShowDialog();
        }
    }
}
