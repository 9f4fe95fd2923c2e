/*
 * Shows a license management dialog for the plugin. The dialog reads the machine code, local
 * license state and server base URL from the plugin's LicenseGate. Each button calls one gate
 * operation, writes its result to the Rhino command line, and then redraws the status panel
 * through RefreshStatus. A language drop-down changes only the dialog's own text. The static
 * helpers mask keys and format dates for that panel. The command fails right away when
 * Plugin.Instance is not set.
 */
using System.Text;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using RhinoLbmPlugin.Licensing;

namespace RhinoLbmPlugin.Commands;

public sealed class FastWindLicenseCommand : Rhino.Commands.Command
{
    public override string EnglishName => "FastWindLicense";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        Plugin? plugin = Plugin.Instance;
        if (plugin is null)
        {
            RhinoApp.WriteLine("Plugin is not initialized.");
            return Result.Failure;
        }

        // The default and abort buttons are hidden buttons with no click handler, so Enter and
        // Escape are bound to controls that run no action. The dialog's own Close button closes
        // it.
        var dialog = new LicenseDialog(plugin)
        {
            DefaultButton = new Button { Visible = false },
            AbortButton = new Button { Visible = false },
        };

        // The dialog is shown semi-modally, owned by the document's Rhino main window, when one is
        // found. Otherwise it is shown as a plain modal.
        Window? ownerWindow = RhinoEtoApp.MainWindowForDocument(doc);
        if (ownerWindow is not null)
        {
            ShowLicenseDialog(dialog, doc, ownerWindow);
        }
        else
        {
            dialog.ShowModal();
        }

        return Result.Success;
    }

    /// <summary>
    /// Keeps the first and last four characters of the trimmed key, so "ABCD1234EFGH" becomes
    /// "ABCD****EFGH". Keys of eight characters or fewer are returned whole.
    /// </summary>
    private static string MaskKey(string key)
    {
        string normalized = key.Trim();
        if (normalized.Length <= 8)
        {
            return normalized;
        }

        return normalized[..4] + "****" + normalized[^4..];
    }

    /// <summary>
    /// Null gives "-". ToUniversalTime shifts values of Local or Unspecified kind as if they were
    /// local time, and leaves Utc values as they are.
    /// </summary>
    private static string FormatDate(DateTime? value)
    {
        return value?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'") ?? "-";
    }

    /// <summary>
    /// Same null handling as FormatDate, but shown in the machine's local time zone with no zone
    /// suffix.
    /// </summary>
    private static string FormatLocalDate(DateTime? value)
    {
        return value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "-";
    }

    private static void ShowLicenseDialog(Dialog dialog, RhinoDoc doc, Window owner)
    {
        dialog.ShowSemiModal(doc, owner);
    }

    private static void SetPlaceholderText(Eto.Forms.TextBox textBox, string placeholderText)
    {
        textBox.PlaceholderText = placeholderText;
    }

    /// <summary>
    /// The dialog builds every control in its constructor with no text. ApplyLocalizedText fills in
    /// all captions, and RefreshStatus fills the inputs and the status panel. The action handlers
    /// and the language handler all end by calling RefreshStatus.
    /// </summary>
    private sealed class LicenseDialog : Dialog
    {
        private readonly Plugin _plugin;
        private readonly Label _languageLabel;
        private readonly DropDown _languageDropDown;
        private readonly Label _machineIdLabel;
        private readonly Label _trialEmailLabel;
        private readonly Label _serverUrlLabel;
        private readonly Label _licenseKeyLabel;
        private readonly Label _localStatusLabel;
        private readonly TextBox _machineCodeBox;
        private readonly TextBox _emailBox;
        private readonly TextBox _serverUrlBox;
        private readonly TextBox _licenseKeyBox;
        private readonly TextArea _statusBox;
        private readonly Button _copyButton;
        private readonly Button _applyTrialButton;
        private readonly Button _applyServerButton;
        private readonly Button _importButton;
        private readonly Button _syncButton;
        private readonly Button _refreshButton;
        private readonly Button _closeButton;
        /// <summary>
        /// Holds only the user's choice; the language actually used is resolved from it each time
        /// through CurrentLanguage.
        /// </summary>
        private UiLanguage _languagePreference;
        /// <summary>
        /// Set while UpdateLanguageOptions rebuilds the drop-down. Clearing the items and setting
        /// SelectedIndex can raise SelectedIndexChanged, and without this flag OnLanguageChanged
        /// would run ApplyLocalizedText again from inside itself.
        /// </summary>
        private bool _isUpdatingLanguageOptions;

        public LicenseDialog(Plugin plugin)
        {
            _plugin = plugin;
            Padding = new Padding(14);
            ClientSize = new Size(760, 560);
            MinimumSize = new Size(700, 520);
            Resizable = true;

            _languageLabel = new Label();

            _languageDropDown = new DropDown();
            _languageDropDown.SelectedIndexChanged += OnLanguageChanged;

            _machineIdLabel = new Label();

            _trialEmailLabel = new Label();

            _serverUrlLabel = new Label();

            _licenseKeyLabel = new Label();

            _localStatusLabel = new Label();

            _machineCodeBox = new TextBox { Text = _plugin.LicenseGate.GetMachineCode(), ReadOnly = true, BackgroundColor = SystemColors.Control };

            _emailBox = new TextBox { Text = string.Empty };

            _serverUrlBox = new TextBox { Text = string.Empty };

            _licenseKeyBox = new TextBox { Text = string.Empty };

            _statusBox = new TextArea
            {
                ReadOnly = true,
                Wrap = false,
                Height = 260,
                Font = new Font(FontFamilies.Monospace, 10f),
            };

            _copyButton = new Button();
            _copyButton.Click += (_, _) => CopyMachineCode();

            _applyTrialButton = new Button();
            _applyTrialButton.Click += (_, _) => ApplyTrial();

            _applyServerButton = new Button();
            _applyServerButton.Click += (_, _) => ApplyServerUrl();

            _importButton = new Button();
            _importButton.Click += (_, _) => ImportLicense();

            _syncButton = new Button();
            _syncButton.Click += (_, _) => SyncWithServer();

            _refreshButton = new Button();
            _refreshButton.Click += (_, _) => RefreshStatus();

            _closeButton = new Button();
            _closeButton.Click += (_, _) => Close();

            // A null in AddSeparateRow is an empty, stretching cell. It keeps controls packed to
            // the left, and in the button row it pushes Close to the right edge.
            var layout = new DynamicLayout { DefaultSpacing = new Size(8, 8), Padding = new Padding(0) };
            layout.AddSeparateRow(_languageLabel, _languageDropDown, null);

            layout.AddRow(_machineIdLabel);
            layout.Add(_machineCodeBox, xscale: true, yscale: false);
            layout.AddSeparateRow(_copyButton, null);

            layout.AddRow(_trialEmailLabel);
            layout.Add(_emailBox, xscale: true, yscale: false);
            layout.AddRow(_serverUrlLabel);
            layout.Add(_serverUrlBox, xscale: true, yscale: false);
            layout.AddSeparateRow(_applyServerButton, null);

            layout.AddRow(_licenseKeyLabel);
            layout.Add(_licenseKeyBox, xscale: true, yscale: false);

            layout.AddSeparateRow(_applyTrialButton, _importButton, _syncButton, _refreshButton, null, _closeButton);

            layout.AddRow(_localStatusLabel);
            layout.Add(_statusBox, xscale: true, yscale: true);

            Content = layout;
            // The captions and drop-down items are set before the first status refresh. That
            // refresh also loads the inputs from the stored state and the server URL.
            ApplyLocalizedText();
            RefreshStatus();
        }

        /// <summary>
        /// Resolved on every read, so a new preference takes effect for the next text that is
        /// built.
        /// </summary>
        private UiLanguage CurrentLanguage => UiText.ResolveLanguage(_languagePreference);

        private void CopyMachineCode()
        {
            // A clipboard failure of any kind is caught and reported to the command line, so it
            // does not escape the click handler.
            try
            {
                Clipboard.Instance.Text = _machineCodeBox.Text ?? string.Empty;
                RhinoApp.WriteLine(UiText.MachineCodeCopied(CurrentLanguage));
            }
            catch
            {
                RhinoApp.WriteLine(UiText.MachineCodeCopyFailed(CurrentLanguage));
            }
        }

        private void ApplyServerUrl()
        {
            string candidate = (_serverUrlBox.Text ?? string.Empty).Trim();
            // When the gate rejects the text, the message shows the gate's normalized form. The
            // refresh keeps the inputs, so the user's typed text stays for editing.
            if (!_plugin.LicenseGate.UpdateServerBaseUrl(candidate, out string normalized))
            {
                RhinoApp.WriteLine(UiText.InvalidServerUrl(CurrentLanguage, normalized));
                RefreshStatus(reloadInputs: false);
                return;
            }

            _serverUrlBox.Text = normalized;
            RhinoApp.WriteLine(UiText.ServerUrlUpdated(CurrentLanguage, normalized));
            RefreshStatus();
        }

        private void ApplyTrial()
        {
            // An empty email stops the request. On every failure path the refresh keeps the
            // inputs, so the user's typed values are not overwritten from the stored state.
            string email = (_emailBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                RhinoApp.WriteLine(UiText.TrialEmailRequired(CurrentLanguage));
                RefreshStatus(reloadInputs: false);
                return;
            }

            // The email goes to SaveTrialEmail before the request, so this call happens even when
            // the request or activation fails later.
            _plugin.LicenseGate.SaveTrialEmail(email);
            // The handler waits here for the asynchronous request to finish before it continues.
            TrialRequestDecision decision = _plugin.LicenseGate
                .RequestTrialAsync(email, CancellationToken.None)
                .GetAwaiter()
                .GetResult();

            if (!decision.IsSuccess)
            {
                RhinoApp.WriteLine(UiText.TrialRequestFailed(CurrentLanguage, decision.Message));
                RefreshStatus(reloadInputs: false);
                return;
            }

            // Success needs two steps: the server must grant the trial, and ActivateFromTrial must
            // then accept it. Each step has its own failure message.
            if (!_plugin.LicenseGate.ActivateFromTrial(decision))
            {
                RhinoApp.WriteLine(UiText.TrialSaveFailed(CurrentLanguage));
                RefreshStatus(reloadInputs: false);
                return;
            }

            // The key box shows the granted key right away. The full refresh at the end then
            // reloads all inputs from the stored local state.
            _licenseKeyBox.Text = decision.LicenseKey;
            RhinoApp.WriteLine(UiText.ConnectedToLicenseServer(CurrentLanguage));
            RhinoApp.WriteLine(UiText.MessageLine(CurrentLanguage, decision.Message));
            RhinoApp.WriteLine(UiText.ExpiresAtUtc(CurrentLanguage, FastWindLicenseCommand.FormatDate(decision.ExpiresAtUtc)));
            RhinoApp.WriteLine(UiText.LocalFile(CurrentLanguage, _plugin.LicenseGate.GetLicenseFilePath()));
            MessageBox.Show(
                this,
                UiText.TrialActivatedDialog(CurrentLanguage, decision.ExpiresAtUtc),
                UiText.LicenseDialogTitle(CurrentLanguage),
                MessageBoxType.Information);
            RefreshStatus();
        }

        private void ImportLicense()
        {
            string key = (_licenseKeyBox.Text ?? string.Empty).Trim();
            // The trimmed text is passed as it is, even when empty, and the gate decides whether
            // it is valid.
            if (!_plugin.LicenseGate.Activate(key))
            {
                RhinoApp.WriteLine(UiText.ImportLicenseFailed(CurrentLanguage));
                RefreshStatus(reloadInputs: false);
                return;
            }

            RhinoApp.WriteLine(UiText.ImportLicenseSucceeded(CurrentLanguage));
            RhinoApp.WriteLine(UiText.LocalFile(CurrentLanguage, _plugin.LicenseGate.GetLicenseFilePath()));
            RefreshStatus();
        }

        private void SyncWithServer()
        {
            // Waits for the sync like ApplyTrial does, and treats a decision that is not IsAllowed
            // as failure.
            LicenseDecision decision = _plugin.LicenseGate
                .SyncWithServerAsync(CancellationToken.None)
                .GetAwaiter()
                .GetResult();

            if (!decision.IsAllowed)
            {
                RhinoApp.WriteLine(UiText.SyncFailed(CurrentLanguage, decision.Message));
                RefreshStatus(reloadInputs: false);
                return;
            }

            RhinoApp.WriteLine(UiText.SyncSucceeded(CurrentLanguage));
            RhinoApp.WriteLine(UiText.StatusLine(CurrentLanguage, decision.Status.ToString()));
            RhinoApp.WriteLine(UiText.MessageLine(CurrentLanguage, decision.Message));
            RhinoApp.WriteLine(UiText.ExpiresAtUtc(CurrentLanguage, FastWindLicenseCommand.FormatDate(decision.ExpiresAtUtc)));
            RefreshStatus();
        }

        /// <summary>
        /// The machine code and the status panel are rebuilt on every call. With reloadInputs
        /// false, the email, server URL and key boxes keep whatever the user has typed. Otherwise
        /// they are overwritten from the stored state and the server URL.
        /// </summary>
        private void RefreshStatus(bool reloadInputs = true)
        {
            _machineCodeBox.Text = _plugin.LicenseGate.GetMachineCode();
            LicenseState? state = _plugin.LicenseGate.GetLocalState();
            // When the gate has no server URL, a fixed default is shown. It appears both in the
            // URL box and in the status text.
            string serverUrl = string.IsNullOrWhiteSpace(_plugin.LicenseGate.GetServerBaseUrl())
                ? "https://licensing.example/"
                : _plugin.LicenseGate.GetServerBaseUrl();
            if (reloadInputs)
            {
                _emailBox.Text = state?.TrialEmail ?? string.Empty;
                _serverUrlBox.Text = serverUrl;
                _licenseKeyBox.Text = state?.LicenseKey ?? string.Empty;
            }

            UiLanguage language = CurrentLanguage;
            var builder = new StringBuilder();
            builder.AppendLine(UiText.StatusMachineId(language, _machineCodeBox.Text ?? string.Empty));
            builder.AppendLine(UiText.StatusServerUrl(language, serverUrl));
            builder.AppendLine(UiText.StatusSummary(language, _plugin.LicenseGate.BuildLocalStatusMessage()));

            // A missing state and a state without a license key both show the no-license line.
            // Otherwise the key is masked, absent dates show "-", and the features line appears
            // only when the features list is not empty.
            if (state is null || string.IsNullOrWhiteSpace(state.LicenseKey))
            {
                builder.AppendLine(UiText.NoLocalLicense(language));
            }
            else
            {
                builder.AppendLine(UiText.StatusLicenseKey(language, FastWindLicenseCommand.MaskKey(state.LicenseKey)));
                builder.AppendLine(UiText.StatusType(language, state.LicenseType?.ToString() ?? "Unknown"));
                builder.AppendLine(UiText.StatusValue(language, state.Status.ToString()));
                builder.AppendLine(UiText.StatusExpiresAtUtc(language, FastWindLicenseCommand.FormatDate(state.ExpiresAtUtc)));
                builder.AppendLine(UiText.StatusExpiresAtLocal(language, FastWindLicenseCommand.FormatLocalDate(state.ExpiresAtUtc)));
                builder.AppendLine(UiText.StatusLastValidation(language, state.LastValidationStatus.ToString()));
                builder.AppendLine(UiText.StatusLastValidatedAtUtc(language, FastWindLicenseCommand.FormatDate(state.LastValidatedAtUtc)));
                builder.AppendLine(UiText.StatusLastMessage(language, state.LastMessage ?? string.Empty));
                if (state.Features.Count > 0)
                {
                    builder.AppendLine(UiText.StatusFeatures(language, string.Join(", ", state.Features)));
                }
            }

            builder.AppendLine(UiText.LocalFile(language, _plugin.LicenseGate.GetLicenseFilePath()));
            _statusBox.Text = builder.ToString();
        }

        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            if (_isUpdatingLanguageOptions)
            {
                return;
            }

            int selectedIndex = _languageDropDown.SelectedIndex;

            // Maps the item position back to a preference, in the order UpdateLanguageOptions adds
            // the items. Index 0, and -1 when nothing is selected, both give RhinoDefault.
            _languagePreference = selectedIndex switch
            {
                1 => UiLanguage.Chinese,
                2 => UiLanguage.English,
                _ => UiLanguage.RhinoDefault,
            };

            ApplyLocalizedText();
            // The refresh keeps the inputs, so changing the language does not discard the user's
            // typed values.
            RefreshStatus(reloadInputs: false);
        }

        private void ApplyLocalizedText()
        {
            UiLanguage language = CurrentLanguage;
            Title = UiText.LicenseDialogTitle(language);
            _languageLabel.Text = UiText.LanguageLabel(language);
            _machineIdLabel.Text = UiText.MachineIdLabel(language);
            _trialEmailLabel.Text = UiText.TrialEmailLabel(language);
            _serverUrlLabel.Text = UiText.ServerUrlLabel(language);

            _licenseKeyLabel.Text = UiText.LicenseKeyLabel(language);
            _localStatusLabel.Text = UiText.LocalStatusLabel(language);
            _copyButton.Text = UiText.CopyButton(language);
            _applyTrialButton.Text = UiText.ApplyTrialButton(language);
            _applyServerButton.Text = UiText.ApplyServerUrlButton(language);
            _importButton.Text = UiText.ImportLicenseButton(language);
            _syncButton.Text = UiText.SyncWithServerButton(language);
            _refreshButton.Text = UiText.RefreshStatusButton(language);
            _closeButton.Text = UiText.CloseButton(language);
            UpdateLanguageOptions(language);
            FastWindLicenseCommand.SetPlaceholderText(_emailBox, UiText.TrialEmailPlaceholder(language));
            FastWindLicenseCommand.SetPlaceholderText(_serverUrlBox, "https://licensing.example/");
        }

        private void UpdateLanguageOptions(UiLanguage language)
        {
            // This is the reverse of the mapping in OnLanguageChanged. The two mappings and the
            // order the items are added must stay in step.
            int selectedIndex = _languagePreference switch
            {
                UiLanguage.Chinese => 1,
                UiLanguage.English => 2,
                _ => 0,
            };

            _isUpdatingLanguageOptions = true;
            _languageDropDown.Items.Clear();
            // The options are re-added with captions in the current language, and the preference's
            // index is then selected again.
            _languageDropDown.Items.Add(UiText.LanguageOptionAuto(language));
            _languageDropDown.Items.Add(UiText.LanguageOptionChinese(language));
            _languageDropDown.Items.Add(UiText.LanguageOptionEnglish(language));
            _languageDropDown.SelectedIndex = selectedIndex;
            _isUpdatingLanguageOptions = false;
        }
    }
}
