/*
 * A modal dialog that first gets an API key, either by checking a stored key or by logging in with
 * email and password, and then lets the user pick an existing host or create a new one. One form
 * holds two views: SetMode toggles the login group and the hostname group, and the mode field
 * decides whether the primary button logs in or saves. When a stored key is passed in, the
 * constructor hides everything and OnShown checks the key with the server before it chooses a
 * view. currentApiKey and currentEmail carry the signed-in account through the login, host-list
 * and save steps. Only a successful save sets ApiKey and Hostname and closes the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalnoTec
{
    public class SettingsForm : Form
    {
        /// <summary>
        /// This is the last item in the combo, and choosing it switches to the free-text new-host
        /// row. Matching is by plain string equality, and no host item can match it because every
        /// host item ends with the domain suffix.
        /// </summary>
        private const string NewHostSentinel = "+ Crea nuovo host...";
        /// <summary>
        /// Combo items show the full name, for example "casa" is shown as "casa.evvanex.it". The
        /// suffix is stripped again before a name is handed out, so Hostname holds only the short
        /// label.
        /// </summary>
        private const string DomainSuffix = ".evvanex.it";

        private readonly EvvaNexApiClient apiClient;
        /// <summary>
        /// When this is empty the dialog starts in the login view. Otherwise OnShown checks it with
        /// the server before copying it into currentApiKey.
        /// </summary>
        private readonly string initialApiKey;
        /// <summary>
        /// Used to preselect the matching host once the list loads, and as the starting text of the
        /// new-host box.
        /// </summary>
        private readonly string initialHostname;

        // Login view 
        private TextBox emailBox;
        private TextBox passwordBox;
        /// <summary>
        /// These controls are shown only in the login view, and SetMode flips them as a group. The
        /// forgot-password link stays out of the list because it appears only after a failed login.
        /// </summary>
        private readonly List<Control> loginControls = new List<Control>();
        private LinkLabel forgotPasswordLink;

        // Hostname view
        private LinkLabel changeAccountLink;
        private ComboBox hostnameCombo;
        private Label newHostnameLabel;
        private TextBox newHostnameBox;
        private Label hostPlanLabel;
        /// <summary>
        /// These controls are shown only in the hostname view. The new-host row and the plan label
        /// stay out of the list because their visibility depends on creatingNewHost as well as on
        /// the mode.
        /// </summary>
        private readonly List<Control> hostnameControls = new List<Control>();

        // Shared 
        private Label statusLabel;
        private Label publicIpLabel;
        private LinkLabel propagationLink;
        /// <summary>
        /// Holds the hosts from the last list call. UpdateHostPlanLabel looks up the selected entry
        /// here by name to get its plan and expiry.
        /// </summary>
        private List<HostSummary> loadedHosts = new List<HostSummary>();
        /// <summary>
        /// Null until the background IP lookup succeeds, and set back to null if it fails. It is
        /// passed unchanged to the propagation dialog.
        /// </summary>
        private string detectedPublicIp;
        private Label errorLabel;
        private CheckBox autoStartCheckBox;
        private Button primaryButton;
        private Button cancelButton;

        /// <summary>
        /// Decides what the primary button does, and only SetMode changes it.
        /// </summary>
        private Mode mode;
        /// <summary>
        /// Set once OnShown has checked the stored key or after a login, and cleared by
        /// SwitchToLoginMode. Every host call uses it.
        /// </summary>
        private string currentApiKey;
        private string currentEmail;
        /// <summary>
        /// True while the new-host item is chosen. In that case GetSelectedHostname,
        /// UpdateHostPlanLabel and DoSaveHostnameAsync ignore the combo selection.
        /// </summary>
        private bool creatingNewHost;

        /// <summary>
        /// These are read by the caller after an OK result. Only DoSaveHostnameAsync assigns them,
        /// so after a cancel they stay null.
        /// </summary>
        public string ApiKey { get; private set; }
        public string Hostname { get; private set; }

        /// <summary>
        /// Builds every control at fixed pixel positions. The login and hostname groups share the
        /// same vertical band, which works only because SetMode keeps exactly one group visible.
        /// </summary>
        public SettingsForm(EvvaNexApiClient apiClient, string apiKey, string hostname)
        {
            this.apiClient = apiClient;
            this.initialApiKey = apiKey;
            this.initialHostname = hostname;

            Text = "TalnoTec - Impostazioni";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(340, 372);
            // Rebuilds the form font at 9 points, and the child fonts below reuse this family.
            Font = new Font(Font.FontFamily, 9);

            var titleLabel = new Label
            {
                Text = "EvvaNex",
                Left = 12,
                Top = 12,
                Width = 316,
                Height = 18,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(Font.FontFamily, 10, FontStyle.Bold)
            };

            var siteLink = new LinkLabel
            {
                Text = "www.evvanex.it",
                Left = 12,
                Top = 32,
                Width = 316,
                Height = 18,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                LinkColor = Color.SteelBlue
            };
            siteLink.LinkClicked += (s, e) => System.Diagnostics.Process.Start("https://www.evvanex.it");

            var emailLabel = new Label { Text = "Email:", Left = 12, Top = 80, Width = 300, Height = 16, AutoSize = false };
            emailBox = new TextBox { Left = 12, Top = 98, Width = 310, Height = 22 };

            var passwordLabel = new Label { Text = "Password:", Left = 12, Top = 126, Width = 300, Height = 16, AutoSize = false };
            passwordBox = new TextBox { Left = 12, Top = 144, Width = 310, Height = 22, UseSystemPasswordChar = true };

            var registerLink = new LinkLabel
            {
                Text = "Registrati",
                Left = 12,
                Top = 172,
                Width = 150,
                Height = 16,
                AutoSize = false,
                LinkColor = Color.SteelBlue
            };
            registerLink.LinkClicked += (s, e) => System.Diagnostics.Process.Start("https://www.evvanex.it/register");

            // It shares Top 256 with the auto-start check box. The link shows only in the login
            // view after a failed login, and the check box only in the hostname view, so the two
            // never show together.
            forgotPasswordLink = new LinkLabel
            {
                Text = "Password dimenticata?",
                Left = 12,
                Top = 256,
                Width = 200,
                Height = 16,
                AutoSize = false,
                LinkColor = Color.SteelBlue,
                Visible = false
            };
            forgotPasswordLink.LinkClicked += (s, e) => System.Diagnostics.Process.Start("https://www.evvanex.it/forgot-password");

            loginControls.Add(emailLabel);
            loginControls.Add(emailBox);
            loginControls.Add(passwordLabel);
            loginControls.Add(passwordBox);
            loginControls.Add(registerLink);

            changeAccountLink = new LinkLabel
            {
                Text = "Disconnetti",
                Left = 172,
                Top = 72,
                Width = 150,
                Height = 16,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight
            };
            // Disconnecting only clears the account in memory and returns to the login view, with
            // no server call.
            changeAccountLink.LinkClicked += (s, e) => SwitchToLoginMode();

            var hostnameLabel = new Label { Text = "Hostname:", Left = 12, Top = 94, Width = 300, Height = 16, AutoSize = false };
            // DropDownList stops free typing, so SelectedItem is always one of the strings added
            // later. The combo stays disabled until the host list arrives.
            hostnameCombo = new ComboBox
            {
                Left = 12,
                Top = 112,
                Width = 310,
                Height = 22,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Enabled = false
            };
            // SelectionChangeCommitted fires only for user choices, not for code that sets
            // SelectedIndex or SelectedItem. That is why LoadHostsAndSwitchToHostnameModeAsync
            // calls SetCreatingNewHostMode itself.
            hostnameCombo.SelectionChangeCommitted += (s, e) => {
                SetCreatingNewHostMode(Equals(hostnameCombo.SelectedItem, NewHostSentinel));
                UpdateHostPlanLabel();
            };

            // Sits at the same Top as hostPlanLabel, and SetCreatingNewHostMode shows only one of
            // the two rows.
            newHostnameLabel = new Label
            {
                Text = "Nuovo hostname (es. casa → casa.evvanex.it):",
                Left = 12,
                Top = 148,
                Width = 310,
                Height = 16,
                AutoSize = false,
                Visible = false
            };
            newHostnameBox = new TextBox
            {
                Left = 12,
                Top = 166,
                Width = 310,
                Height = 22,
                Text = hostname ?? "",
                Visible = false
            };

            hostPlanLabel = new Label
            {
                Left = 12,
                Top = 148,
                Width = 310,
                Height = 18,
                AutoSize = false,
                Visible = false,
                ForeColor = Color.DimGray
            };

            hostnameControls.Add(changeAccountLink);
            hostnameControls.Add(hostnameLabel);
            hostnameControls.Add(hostnameCombo);

            // One line shared by progress messages and the signed-in email, and SetMode overwrites
            // it on every view change.
            statusLabel = new Label
            {
                Left = 12,
                Top = 54,
                Width = 316,
                Height = 18,
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.DimGray
            };

            publicIpLabel = new Label
            {
                Left = 12,
                Top = 196,
                Width = 180,
                Height = 18,
                AutoSize = false,
                AutoEllipsis = true,
                ForeColor = Color.DimGray,
                Text = "Rilevamento IP pubblico..."
            };

            propagationLink = new LinkLabel
            {
                Text = "Verifica propagazione",
                Left = 192,
                Top = 196,
                Width = 130,
                Height = 18,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                LinkColor = Color.SteelBlue,
                Visible = false
            };
            // Builds the full name from the short label. It does nothing when no host is chosen or
            // the new-host box is blank, and detectedPublicIp may still be null if the IP lookup
            // has not finished or has failed.
            propagationLink.LinkClicked += (s, e) => {
                string selected = GetSelectedHostname();
                if (string.IsNullOrEmpty(selected)) return;
                using (var form = new PropagationForm(apiClient, selected + DomainSuffix, detectedPublicIp))
                {
                    form.ShowDialog(this);
                }
            };

            errorLabel = new Label
            {
                Left = 12,
                Top = 220,
                Width = 310,
                Height = 32,
                AutoSize = false,
                ForeColor = Color.Firebrick
            };

            // Starts from the current auto-start state, but the setting is written only when the
            // user saves.
            autoStartCheckBox = new CheckBox
            {
                Text = "Avvia automaticamente all'accensione del PC",
                Left = 12,
                Top = 256,
                Width = 310,
                Checked = AutoStart.IsEnabled()
            };

            primaryButton = new Button { Left = 152, Top = 284, Width = 80 };
            primaryButton.Click += OnPrimaryButtonClicked;

            // Because DialogResult is set on the button, clicking it closes the modal dialog with
            // Cancel and needs no handler.
            cancelButton = new Button { Text = "Annulla", Left = 242, Top = 284, Width = 80, DialogResult = DialogResult.Cancel };

            var footer = new Label
            {
                Text = "Sistemi Zennolin",
                Left = 12,
                Top = 318,
                Width = 316,
                Height = 16,
                AutoSize = false,
                Font = new Font(Font.FontFamily, 8.5f),
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleCenter
            };
            var footerLink = new LinkLabel
            {
                Text = "www.zennolin.it",
                Left = 12,
                Top = 334,
                Width = 316,
                Height = 16,
                AutoSize = false,
                Font = new Font(Font.FontFamily, 8.5f),
                LinkColor = Color.SteelBlue,
                TextAlign = ContentAlignment.MiddleCenter
            };
            footerLink.LinkClicked += (s, e) => System.Diagnostics.Process.Start("https://www.zennolin.it");

            // Tiny build version in the corner, so when someone reports an
            // issue we can tell at a glance which build they're running
            // (mirrors the style of footerLink above).
            var versionLabel = new Label
            {
                Text = "v" + AppInfo.Display,
                Left = 12,
                Top = 352,
                Width = 316,
                Height = 14,
                AutoSize = false,
                Font = new Font(Font.FontFamily, 7.5f),
                ForeColor = Color.Silver,
                TextAlign = ContentAlignment.MiddleCenter
            };

            Controls.Add(titleLabel);
            Controls.Add(siteLink);
            Controls.Add(statusLabel);
            foreach (var c in loginControls) Controls.Add(c);
            foreach (var c in hostnameControls) Controls.Add(c);
            Controls.Add(newHostnameLabel);
            Controls.Add(newHostnameBox);
            Controls.Add(hostPlanLabel);
            Controls.Add(forgotPasswordLink);
            Controls.Add(publicIpLabel);
            Controls.Add(propagationLink);
            Controls.Add(errorLabel);
            Controls.Add(autoStartCheckBox);
            Controls.Add(primaryButton);
            Controls.Add(cancelButton);
            Controls.Add(footer);
            Controls.Add(footerLink);
            Controls.Add(versionLabel);

            // Enter triggers the primary button, whether it logs in or saves, and Escape triggers
            // the cancel button.
            AcceptButton = primaryButton;
            CancelButton = cancelButton;

            if (string.IsNullOrEmpty(initialApiKey))
            {
                SetMode(Mode.Login);
            }
            else
            {
                // Prevent a flash of the login form before the background
                // account check (in OnShown) decides which mode to show.
                foreach (var c in loginControls) c.Visible = false;
                foreach (var c in hostnameControls) c.Visible = false;
                autoStartCheckBox.Visible = false;
                propagationLink.Visible = false;
                forgotPasswordLink.Visible = false;
                newHostnameLabel.Visible = false;
                newHostnameBox.Visible = false;
                hostPlanLabel.Visible = false;
                primaryButton.Visible = false;
                SetStatus("Verifica dell'accesso in corso...");
            }
        }

        /// <summary>
        /// The IP lookup is started without waiting, so it runs alongside the account check. A null
        /// account drops the stored key and falls back to the login view.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            LoadPublicIpAsync();
            if (string.IsNullOrEmpty(initialApiKey))
            {
                // The constructor already ran SetMode for this case. Calling it again also clears
                // the account state and focuses the email box.
                SwitchToLoginMode();
                return;
            }

            var account = await apiClient.GetAccountAsync(initialApiKey);
            if (account != null)
            {
                currentApiKey = initialApiKey;
                currentEmail = account.Email;
                // currentEmail must be set before this call, because SetMode writes it into the
                // status line.
                await LoadHostsAndSwitchToHostnameModeAsync();
            }
            else
            {
                SetStatus("");
                SwitchToLoginMode();
            }
        }

        /// <summary>
        /// Every exception is caught, so a failed lookup only changes the label text.
        /// </summary>
        private async void LoadPublicIpAsync()
        {
            try
            {
                string ip = await apiClient.GetPublicIpAsync();
                detectedPublicIp = ip;
                publicIpLabel.Text = "IP pubblico: " + ip;
            }
            catch
            {
                detectedPublicIp = null;
                publicIpLabel.Text = "IP pubblico non rilevato";
            }
        }

        /// <summary>
        /// Returns the short label or null. In new-host mode it reads the trimmed text box, so "
        /// home " gives "home" and blank text gives null.
        /// </summary>
        private string GetSelectedHostname()
        {
            if (creatingNewHost)
            {
                string name = newHostnameBox.Text.Trim();
                return string.IsNullOrEmpty(name) ? null : name;
            }
            if (hostnameCombo.SelectedItem == null || Equals(hostnameCombo.SelectedItem, NewHostSentinel)) return null;
            string s = hostnameCombo.SelectedItem.ToString();
            // The suffix check ignores case, so "Casa.EvvaNex.it" still becomes "Casa".
            return s.EndsWith(DomainSuffix, StringComparison.OrdinalIgnoreCase) ? s.Substring(0, s.Length - DomainSuffix.Length) : s;
        }

        /// <summary>
        /// Clears the key, the email on record and the password box, but keeps the email text box,
        /// so only the password has to be typed again.
        /// </summary>
        private void SwitchToLoginMode()
        {
            currentApiKey = null;
            currentEmail = null;
            passwordBox.Text = "";
            SetMode(Mode.Login);
            emailBox.Focus();
        }

        /// <summary>
        /// Shows one control group, hides the other and clears the error. Going to the hostname
        /// view leaves the new-host row and the plan label alone, so callers set them afterwards
        /// through SetCreatingNewHostMode.
        /// </summary>
        private void SetMode(Mode newMode)
        {
            mode = newMode;
            bool isLogin = mode == Mode.Login;

            foreach (var c in loginControls) c.Visible = isLogin;
            foreach (var c in hostnameControls) c.Visible = !isLogin;

            autoStartCheckBox.Visible = !isLogin;
            propagationLink.Visible = !isLogin;

            // Needed because the constructor hides this button while the stored key is being
            // checked.
            primaryButton.Visible = true;
            if (isLogin)
            {
                newHostnameLabel.Visible = false;
                newHostnameBox.Visible = false;
                hostPlanLabel.Visible = false;
            }
            forgotPasswordLink.Visible = false;
            SetError("");

            primaryButton.Text = isLogin ? "Accedi" : "Salva";
            statusLabel.Text = isLogin ? "" : "Connesso come " + currentEmail;
            statusLabel.ForeColor = Color.DimGray;
        }

        /// <summary>
        /// Switches the view first, so the empty, disabled combo shows while the list loads. It
        /// then adds one item per host, in the same order as loadedHosts, and the new-host item
        /// last.
        /// </summary>
        private async Task LoadHostsAndSwitchToHostnameModeAsync()
        {
            SetMode(Mode.Hostname);
            hostnameCombo.Enabled = false;
            hostnameCombo.Items.Clear();

            loadedHosts = await apiClient.ListHostsAsync(currentApiKey);

            // Cleared again just before refilling, so the combo holds only this call's results.
            hostnameCombo.Items.Clear();
            foreach (var h in loadedHosts) hostnameCombo.Items.Add(h.Name + DomainSuffix);
            hostnameCombo.Items.Add(NewHostSentinel);
            hostnameCombo.Enabled = true;

            // With no hosts the new-host item is the only entry, so the form opens straight into
            // the new-host row.
            if (loadedHosts.Count == 0)
            {
                hostnameCombo.SelectedItem = NewHostSentinel;
                SetCreatingNewHostMode(true);
            }
            else
            {
                // Combo indexes line up with loadedHosts, so a host's list index is its combo
                // index. For example, with hosts [a, b] and a stored "b", idx is 1, while an
                // unknown or null stored name falls back to index 0.
                int idx = loadedHosts.FindIndex(h => h.Name == initialHostname);
                hostnameCombo.SelectedIndex = idx >= 0 ? idx : 0;
                SetCreatingNewHostMode(false);
                UpdateHostPlanLabel();
            }
        }

        /// <summary>
        /// Shows the plan and expiry of the chosen existing host. It leaves the label blank in
        /// new-host mode or when the stripped name is not found in loadedHosts.
        /// </summary>
        private void UpdateHostPlanLabel()
        {
            if (creatingNewHost || hostnameCombo.SelectedItem == null)
            {
                hostPlanLabel.Text = "";
                return;
            }
            // Replace removes every case-sensitive occurrence of the suffix, so a selected
            // "a.suffix" becomes "a".
            string selectedName = hostnameCombo.SelectedItem.ToString().Replace(DomainSuffix, "");
            var match = loadedHosts.Find(h => h.Name == selectedName);
            if (match == null)
            {
                hostPlanLabel.Text = "";
                return;
            }
            string plan = match.IsPremium ? "Premium" : "Free";
            // A null or empty ExpireDate shows the no-expiry text, and any other value goes
            // through FormatExpireDate.
            string expiry = string.IsNullOrEmpty(match.ExpireDate) ? "nessuna scadenza" : "scade il " + FormatExpireDate(match.ExpireDate);
            hostPlanLabel.Text = plan + " · " + expiry;
            hostPlanLabel.ForeColor = match.IsPremium ? Color.SeaGreen : Color.DimGray;
        }

        private static string FormatExpireDate(string isoDate)
        {
            // Parses with the current culture and prints day/month/year. Text that does not parse
            // is shown unchanged.
            return DateTime.TryParse(isoDate, out var d) ? d.ToString("dd/MM/yyyy") : isoDate;
        }

        /// <summary>
        /// Switches between the new-host input row and the plan label, which share one position on
        /// the form.
        /// </summary>
        private void SetCreatingNewHostMode(bool creating)
        {
            creatingNewHost = creating;
            newHostnameLabel.Visible = creating;
            newHostnameBox.Visible = creating;
            // The "Free vs Premium" warning refers to an existing host, so it
            // has no place in the "create a new host" flow — swap the two rows.
            hostPlanLabel.Visible = !creating;
            if (creating) newHostnameBox.Focus();
        }

        /// <summary>
        /// Both buttons and the Disconnect link are disabled while a request is running, which
        /// stops a second submit, stops the dialog closing mid-call and keeps the key from being
        /// cleared under it. The finally block turns them back on even when the call fails.
        /// </summary>
        private async void OnPrimaryButtonClicked(object sender, EventArgs e)
        {
            primaryButton.Enabled = false;
            cancelButton.Enabled = false;
            changeAccountLink.Enabled = false;
            try
            {
                if (mode == Mode.Login)
                    await DoLoginAsync();
                else
                    await DoSaveHostnameAsync();
            }
            finally
            {
                primaryButton.Enabled = true;
                cancelButton.Enabled = true;
                changeAccountLink.Enabled = true;
            }
        }

        /// <summary>
        /// Checks the fields first: an empty email or password shows an error without any server
        /// call. The email is trimmed but the password is used exactly as typed.
        /// </summary>
        private async Task DoLoginAsync()
        {
            string email = emailBox.Text.Trim();
            string password = passwordBox.Text;
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                SetError("Inserisci email e password.");
                return;
            }
            SetError("");
            SetStatus("Accesso in corso...");
            var result = await apiClient.LoginAsync(email, password);
            if (!result.Success)
            {
                SetStatus("");
                SetError(result.Error);
                // The link appears only after a failed login, and the next SetMode hides it again.
                forgotPasswordLink.Visible = true;
                return;
            }
            currentApiKey = result.ApiKey;
            currentEmail = result.Email;
            // On success the password is cleared at once, and the host list is loaded with the new
            // key.
            passwordBox.Text = "";
            await LoadHostsAndSwitchToHostnameModeAsync();
        }

        /// <summary>
        /// In new-host mode the host is first created on the server, and a failed create keeps the
        /// dialog open with the server's error text. Otherwise the short name comes from the combo
        /// item, with the suffix stripped case-insensitively.
        /// </summary>
        private async Task DoSaveHostnameAsync()
        {
            SetError("");
            string hostname;

            if (creatingNewHost)
            {
                string newName = newHostnameBox.Text.Trim();
                if (string.IsNullOrEmpty(newName))
                {
                    SetError("Inserisci un nome per il nuovo host.");
                    return;
                }
                var result = await apiClient.CreateHostAsync(currentApiKey, newName);
                if (!result.Success)
                {
                    SetError(result.Error);
                    return;
                }
                hostname = newName;
            }
            else
            {
                // A null selection shows an error and keeps the dialog open.
                if (hostnameCombo.SelectedItem == null)
                {
                    SetError("Seleziona un hostname o creane uno nuovo.");
                    return;
                }
                string s = hostnameCombo.SelectedItem.ToString();
                hostname = s.EndsWith(DomainSuffix, StringComparison.OrdinalIgnoreCase) ? s.Substring(0, s.Length - DomainSuffix.Length) : s;
            }

            // Auto-start is written only on a successful save, so cancelling leaves it as it was.
            AutoStart.SetEnabled(autoStartCheckBox.Checked);
            ApiKey = currentApiKey;
            Hostname = hostname;
            // ApiKey and Hostname are set just before this, so the caller finds them filled in
            // once the OK result closes the dialog.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void SetStatus(string text) { statusLabel.Text = text; }
        private void SetError(string text) { errorLabel.Text = text; }

        /// <summary>
        /// Login means the primary button logs in, and Hostname means it saves the chosen host.
        /// </summary>
        private enum Mode { Login, Hostname }
    }
}
