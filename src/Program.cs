/*
 * Starts the app: forces TLS 1.2 for web requests, then runs the message loop on a tray context,
 * which is disposed when the loop ends.
 */
using System;
using System.Windows.Forms;
using System.Net;

namespace TalnoTec
{
    static class Program
    {
        #region Methods
        #region Private
        [STAThread]
        static void Main()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Must run before any control is created to take effect.
            Application.EnableVisualStyles();

            using (var ctx = new TrayApplicationContext())
            {
                Application.Run(ctx);
            }
        }
        #endregion
        #endregion
    }
}
