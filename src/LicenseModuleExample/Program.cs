using System;

namespace LicenseModuleExample
{
    /// <summary>Example host of the licence module: opens the activation window.</summary>
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the thread that shows windows.
        /// </summary>
        [STAThread]
        static void Main()
        {
            new LicenseModule.MainClass();
        }
    }
}
