/*
 * Shows a fixed dialog that resolves one host name through three resolvers at once and reports,
 * for each one, the addresses returned and whether they include the expected IP. The constructor
 * lays out two static lines and three result labels that start with a pending message. OnShown
 * starts the three lookups on the shared API client and waits for all of them. It then fills each
 * label through ShowResult, which picks the text and colour from the error, the address count and
 * the comparison with the expected IP.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalnoTec
{
    /// <summary>
    /// Interroga Google, Cloudflare e la pagina di check DNS di EvvaNex e mostra, per ciascuno,
    /// gli indirizzi restituiti per l'host e se contengono l'IP atteso.
    /// </summary>
    public class PropagationForm : Form
    {
        private readonly EvvaNexApiClient apiClient;
        private readonly string fqdn;
        /// <summary>
        /// May be null or empty when no public IP was found; ShowResult then lists the addresses
        /// without judging them.
        /// </summary>
        private readonly string expectedIp;

        private Label googleLabel;
        private Label cloudflareLabel;
        private Label primaryLabel;

        public PropagationForm(EvvaNexApiClient apiClient, string fqdn, string expectedIp)
        {
            this.apiClient = apiClient;
            this.fqdn = fqdn;
            this.expectedIp = expectedIp;

            Text = "TalnoTec - Verifica propagazione";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(380, 190);
            Font = new Font(Font.FontFamily, 9);

            var hostLabel = new Label
            {
                Text = "Host: " + fqdn,
                Left = 12,
                Top = 12,
                Width = 356,
                Height = 18,
                AutoSize = false,
                AutoEllipsis = true,
                Font = new Font(Font.FontFamily, 9, FontStyle.Bold)
            };

            var expectedLabel = new Label
            {
                Text = string.IsNullOrEmpty(expectedIp) ? "IP pubblico non rilevato" : "IP atteso: " + expectedIp,
                Left = 12,
                Top = 34,
                Width = 356,
                Height = 18,
                AutoSize = false,
                ForeColor = Color.DimGray
            };

            // Result rows sit 28 pixels apart, at 64, 92 and 120, below the host and expected-IP
            // lines.
            googleLabel = CreateResultLabel(64);
            cloudflareLabel = CreateResultLabel(92);
            primaryLabel = CreateResultLabel(120);

            // The Cancel result closes the dialog when it is shown modally; the same button is
            // also the accept and cancel button, so Enter and Escape close it as well.
            var closeButton = new Button { Text = "Chiudi", Left = 288, Top = 154, Width = 80, DialogResult = DialogResult.Cancel };

            Controls.Add(hostLabel);
            Controls.Add(expectedLabel);
            Controls.Add(googleLabel);
            Controls.Add(cloudflareLabel);
            Controls.Add(primaryLabel);
            Controls.Add(closeButton);

            AcceptButton = closeButton;
            CancelButton = closeButton;
        }

        private static Label CreateResultLabel(int top)
        {
            return new Label
            {
                Text = "Verifica in corso...",
                Left = 12,
                Top = top,
                Width = 356,
                Height = 24,
                AutoSize = false,
                AutoEllipsis = true
            };
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // The three requests start before any await, so they run concurrently, and WhenAll
            // waits for the slowest before any label changes.
            Task<DnsLookupResult> google = apiClient.ResolveViaDohAsync(EvvaNexApiClient.GoogleDoh, fqdn);
            Task<DnsLookupResult> cloudflare = apiClient.ResolveViaDohAsync(EvvaNexApiClient.CloudflareDoh, fqdn);
            Task<DnsLookupResult> primary = apiClient.ResolveViaPrimaryAsync(fqdn);
            await Task.WhenAll(google, cloudflare, primary);

            // The user can close the dialog while lookups are pending; in that case the results
            // are dropped instead of being written to disposed labels.
            if (IsDisposed) return;
            // Result does not block here because WhenAll has already completed every task.
            ShowResult(googleLabel, "Google", google.Result);
            ShowResult(cloudflareLabel, "Cloudflare", cloudflare.Result);
            ShowResult(primaryLabel, "EvvaNex", primary.Result);
        }

        /// <summary>
        /// The checks run in order: an error outranks any addresses, then an empty list, then the
        /// comparison with the expected IP.
        /// </summary>
        private void ShowResult(Label label, string resolver, DnsLookupResult result)
        {
            if (result.Error != null)
            {
                label.Text = resolver + ": errore - " + result.Error;
                label.ForeColor = Color.Firebrick;
            }
            else if (result.Addresses.Count == 0)
            {
                label.Text = resolver + ": nessun record";
                label.ForeColor = Color.Firebrick;
            }
            else
            {
                string addresses = string.Join(", ", result.Addresses);
                if (string.IsNullOrEmpty(expectedIp))
                {
                    label.Text = resolver + ": " + addresses;
                    label.ForeColor = Color.DimGray;
                }
                else if (result.Addresses.Contains(expectedIp))
                {
                    label.Text = resolver + ": " + addresses + " - propagato";
                    label.ForeColor = Color.SeaGreen;
                }
                else
                {
                    // A non-empty list without the expected IP is orange, distinct from the red
                    // used for errors and empty answers.
                    label.Text = resolver + ": " + addresses + " - diverso dall'IP atteso";
                    label.ForeColor = Color.DarkOrange;
                }
            }
        }
    }
}
