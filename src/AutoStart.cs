/*
 * Turns launch at user sign-in on or off by writing or removing one named value under the current
 * user's Run registry key, and reports whether that value exists.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalnoTec
{
    /// <summary>
    /// Avvio automatico all'accesso dell'utente, tramite la chiave Run di HKEY_CURRENT_USER.
    /// </summary>
    public static class AutoStart
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "TalnoTec";

        public static bool IsEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                // A missing Run key counts as disabled, the same as a missing value.
                return key != null && key.GetValue(ValueName) != null;
            }
        }

        public static void SetEnabled(bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (enabled)
                {
                    // Quoting the path keeps a path with spaces as one command.
                    key.SetValue(ValueName, "\"" + Application.ExecutablePath + "\"");
                }
                else
                {
                    // Passing false makes removing an absent value a no-op instead of an
                    // exception.
                    key.DeleteValue(ValueName, false);
                }
            }
        }
    }
}
