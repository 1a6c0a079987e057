using System.Net.Http;
using System.Windows;
using System.Windows.Media;

using GarriRio.Cloud;
using GarriRio.GoAnywhere;
using GarriRio.Grafana;
using GarriRio.Skybot;
using GarriRio.Tidal;

using WpfButton = System.Windows.Controls.Button;
using WpfRadioButton = System.Windows.Controls.RadioButton;

namespace GarriRio.Setup;

/// <summary>
/// The simple wizard. Two required fields (key + URL), a required API-target choice,
/// a few optional ones (username/password), Test buttons and Save &amp; connect. After
/// saving it (re)starts the service, so a working connection comes back up automatically.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly Brush Ok = new SolidColorBrush(Color.FromRgb(52, 211, 153));
    private static readonly Brush Bad = new SolidColorBrush(Color.FromRgb(248, 113, 113));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(156, 163, 175));

    /// <summary>The keyed API lives at the site root of this machine, so it must
    /// not be saved as the legacy <c>.../SOLSANEX</c> base.</summary>
    private static readonly string KeyedDefaultUrl = $"https://{Environment.MachineName}";
    private const string LegacyDefaultUrl = "http://localhost/SOLSANEX";

    /// <summary>Debounce for the token-kind check while typing/pasting the key.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _tokenCheck = new()
    {
        Interval = TimeSpan.FromMilliseconds(700),
    };

    /// <summary>
    /// Starts empty so the first key long enough to pass the length check is always probed.
    /// </summary>
    private string _lastCheckedToken = "";
    private bool _loading;
    /// <summary>
    /// The domain is never edited in the form. It is carried from the loaded settings into Gather,
    /// so saving does not reset it.
    /// </summary>
    private string _gaDomain = "Default"; // GoAnywhere project domain — not in the form; preserved across edits.

    public MainWindow()
    {
        InitializeComponent();
        // Stop first so each debounce burst produces a single check, even if the check takes
        // longer than the interval.
        _tokenCheck.Tick += async (_, _) =>
        {
            _tokenCheck.Stop();
            await CheckTokenKindAsync();
        };
        // While saved values are loaded into the form, TokenBox_TextChanged returns early, so
        // opening the window does not ping the cloud.
        _loading = true;
        LoadExisting();
        _loading = false;
    }

    /// <summary>Paste or retype the key → restart the check so the fields can prefill once it's complete.</summary>
    private void TokenBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // Restarting the timer on every keystroke delays the check until input has been idle for
        // 700 ms.
        _tokenCheck.Stop();
        _tokenCheck.Start();
    }

    /// <summary>
    /// Checks the pasted key with the cloud: prefills the cloud URL derived from the key and selects
    /// the product the cloud reports for it.
    /// </summary>
    private async Task CheckTokenKindAsync()
    {
        var token = TokenBox.Text.Trim();
        // Keys shorter than 20 characters are treated as still being typed, and a key identical to
        // the last one checked is not sent to the cloud again. Without this, every debounce tick
        // would trigger a new network probe.
        if (token.Length < 20 || token == _lastCheckedToken)
        {
            return;
        }

        _lastCheckedToken = token;

        // Prefill the cloud endpoint straight from the key, so the operator never copies the URL.
        var derived = PairingToken.CloudUrl(token);
        // A key that yields no URL leaves the typed Cloud URL as it is. The box is only written
        // when the derived value differs.
        if (derived is not null && CloudUrlBox.Text.Trim() != derived)
        {
            CloudUrlBox.Text = derived;
        }

        SetStatus("Checking the token…", Muted);
        // Uses the box contents, which may have just been prefilled from the key above.
        var probe = await ConnectionTester.PingCloudAsync(CloudUrlBox.Text.Trim(), token);
        // The await can outlast further typing. An answer for an older key must not overwrite the
        // status or the target chosen for the current one.
        if (TokenBox.Text.Trim() != token)
        {
            return; // the key changed while we were checking — ignore this answer
        }

        if (probe.Ok && !string.IsNullOrWhiteSpace(probe.Kind))
        {
            ApplyKindFromCloud(probe.Kind);
            SetStatus($"Token recognized: this is a {KindLabel(probe.Kind)} Agent.", Ok);
        }
        else
        {
            SetStatus($"Couldn't check the token yet: {probe.Message}", Muted);
        }
    }

    /// <summary>Display name for a cloud <c>kind</c> (status bars, dialogs, panel titles).</summary>
    private static string KindLabel(string kind) => kind switch
    {
        "skybot" => "Skybot Scheduler",
        "goanywhere" => "GoAnywhere MFT",
        "tidal" => "Tidal Automation",
        "grafana" => "Grafana",
        "controlm" => "Control-M",
        "windows" => "Windows Services",
        _ => "SOLSANEX Scheduler",
    };

    private void LoadExisting()
    {
        var s = ConnectorConfigStore.Load();
        TokenBox.Text = s.PairingToken;
        CloudUrlBox.Text = s.CloudBaseUrl;
        SolsanexUrlBox.Text = s.SolsanexBaseUrl;
        UserBox.Text = s.SolsanexUsername;
        PassBox.Password = s.SolsanexPassword;
        ApiKeyBox.Text = s.SolsanexApiKey;
        SelfSignedBox.IsChecked = s.AllowSelfSignedCertificate;

        CtmUrlBox.Text = s.ControlMBaseUrl;
        CtmUserBox.Text = s.ControlMUsername;
        CtmPassBox.Password = s.ControlMPassword;
        CtmTokenBox.Password = s.ControlMApiToken;
        CtmSelfSignedBox.IsChecked = s.ControlMAllowSelfSigned;
        // The Control-M auth radio defaults to username and password in XAML. It switches to token
        // only when a token was saved.
        if (!string.IsNullOrWhiteSpace(s.ControlMApiToken))
        {
            CtmTokenRadio.IsChecked = true;
        }

        SkybotUrlBox.Text = s.SkybotBaseUrl;
        SkybotTokenBox.Password = s.SkybotApiToken;
        SkybotSelfSignedBox.IsChecked = s.SkybotAllowSelfSigned;

        GfUrlBox.Text = s.GrafanaBaseUrl;
        GfTokenBox.Password = s.GrafanaApiToken;
        GfSelfSignedBox.IsChecked = s.GrafanaAllowSelfSigned;

        GaUrlBox.Text = s.GoAnywhereBaseUrl;
        GaKeyBox.Password = s.GoAnywhereApiKey;
        GaUserBox.Text = s.GoAnywhereUsername;
        GaPassBox.Password = s.GoAnywherePassword;
        GaSelfSignedBox.IsChecked = s.GoAnywhereAllowSelfSigned;
        _gaDomain = s.GoAnywhereDomain;
        // GoAnywhere defaults to API key. It switches to password auth only when no key is stored
        // but a username is.
        if (string.IsNullOrWhiteSpace(s.GoAnywhereApiKey) && !string.IsNullOrWhiteSpace(s.GoAnywhereUsername))
        {
            GaPasswordRadio.IsChecked = true;
        }

        TdUrlBox.Text = s.TidalBaseUrl;
        TdUserBox.Text = s.TidalUsername;
        TdPassBox.Password = s.TidalPassword;
        TdTokenBox.Password = s.TidalToken;
        TdSelfSignedBox.IsChecked = s.TidalAllowSelfSigned;
        if (!string.IsNullOrWhiteSpace(s.TidalToken))
        {
            TdTokenRadio.IsChecked = true;
        }

        // Only one product URL is normally stored, because Gather blanks the others. If several
        // are present, this order decides the target: Grafana, Tidal, GoAnywhere, Skybot, then
        // Control-M. AdapterPreference is consulted only when all product URLs are empty.
        if (!string.IsNullOrWhiteSpace(s.GrafanaBaseUrl))
        {
            GrafanaRadio.IsChecked = true;
        }
        else if (!string.IsNullOrWhiteSpace(s.TidalBaseUrl))
        {
            TidalRadio.IsChecked = true;
        }
        else if (!string.IsNullOrWhiteSpace(s.GoAnywhereBaseUrl))
        {
            GoAnywhereRadio.IsChecked = true;
        }
        else if (!string.IsNullOrWhiteSpace(s.SkybotBaseUrl))
        {
            SkybotRadio.IsChecked = true;
        }
        else if (!string.IsNullOrWhiteSpace(s.ControlMBaseUrl))
        {
            ControlMRadio.IsChecked = true;
        }
        else if (s.AdapterPreference == "None")
        {
            WindowsOnlyRadio.IsChecked = true;
        }
        else if (s.AdapterPreference == "Keyed")
        {
            NewApiRadio.IsChecked = true;
        }
        else
        {
            LegacyRadio.IsChecked = true;
        }

        UpdateApiPanels();
    }

    /// <summary>
    /// The null checks matter because Checked handlers can fire during InitializeComponent, before
    /// every named element has been created.
    /// </summary>
    private bool IsControlM => ControlMRadio?.IsChecked == true;

    private bool IsSkybot => SkybotRadio?.IsChecked == true;

    private bool IsGoAnywhere => GoAnywhereRadio?.IsChecked == true;

    private bool IsTidal => TidalRadio?.IsChecked == true;

    private bool IsGrafana => GrafanaRadio?.IsChecked == true;

    private ConnectorSettings Gather() => new()
    {
        CloudBaseUrl = CloudUrlBox.Text.Trim(),
        PairingToken = TokenBox.Text.Trim(),
        SolsanexBaseUrl = SolsanexUrlBox.Text.Trim(),
        SolsanexUsername = UserBox.Text.Trim(),
        SolsanexPassword = PassBox.Password,
        SolsanexApiKey = ApiKeyBox.Text.Trim(),
        AllowSelfSignedCertificate = SelfSignedBox.IsChecked == true,
        AdapterPreference = WindowsOnlyRadio.IsChecked == true
            || IsControlM
            || IsSkybot
            || IsGoAnywhere
            || IsTidal
            || IsGrafana
                ? "None"
                : NewApiRadio.IsChecked == true ? "Keyed" : "Legacy",
        ControlMBaseUrl = IsControlM ? CtmUrlBox.Text.Trim() : "",
        ControlMUsername = IsControlM && CtmPasswordRadio.IsChecked == true ? CtmUserBox.Text.Trim() : "",
        ControlMPassword = IsControlM && CtmPasswordRadio.IsChecked == true ? CtmPassBox.Password : "",
        ControlMApiToken = IsControlM && CtmTokenRadio.IsChecked == true ? CtmTokenBox.Password.Trim() : "",
        ControlMAllowSelfSigned = IsControlM && CtmSelfSignedBox.IsChecked == true,
        SkybotBaseUrl = IsSkybot ? SkybotUrlBox.Text.Trim() : "",
        SkybotApiToken = IsSkybot ? SkybotTokenBox.Password.Trim() : "",
        SkybotAllowSelfSigned = IsSkybot && SkybotSelfSignedBox.IsChecked == true,
        GrafanaBaseUrl = IsGrafana ? GfUrlBox.Text.Trim() : "",
        GrafanaApiToken = IsGrafana ? GfTokenBox.Password.Trim() : "",
        GrafanaAllowSelfSigned = IsGrafana && GfSelfSignedBox.IsChecked == true,
        GoAnywhereBaseUrl = IsGoAnywhere ? GaUrlBox.Text.Trim() : "",
        GoAnywhereApiKey = IsGoAnywhere && GaKeyRadio.IsChecked == true ? GaKeyBox.Password.Trim() : "",
        GoAnywhereUsername = IsGoAnywhere && GaPasswordRadio.IsChecked == true ? GaUserBox.Text.Trim() : "",
        GoAnywherePassword = IsGoAnywhere && GaPasswordRadio.IsChecked == true ? GaPassBox.Password : "",
        GoAnywhereDomain = _gaDomain,
        GoAnywhereAllowSelfSigned = IsGoAnywhere && GaSelfSignedBox.IsChecked == true,
        TidalBaseUrl = IsTidal ? TdUrlBox.Text.Trim() : "",
        TidalUsername = IsTidal && TdPasswordRadio.IsChecked == true ? TdUserBox.Text.Trim() : "",
        TidalPassword = IsTidal && TdPasswordRadio.IsChecked == true ? TdPassBox.Password : "",
        TidalToken = IsTidal && TdTokenRadio.IsChecked == true ? TdTokenBox.Password.Trim() : "",
        TidalAllowSelfSigned = IsTidal && TdSelfSignedBox.IsChecked == true,
    };

    /// <summary>
    /// Pick the Target automatically from what the key/cloud identified (<c>controlm</c>/<c>skybot</c>/<c>goanywhere</c>/
    /// <c>tidal</c>/<c>grafana</c>/<c>windows</c>/<c>solsanex</c>). Keeps the current choice while no result is known yet.
    /// </summary>
    private void ApplyKindFromCloud(string kind)
    {
        // Called with a null or blank kind when the cloud gave no answer, as from the Test and
        // Save paths.
        if (string.IsNullOrWhiteSpace(kind))
        {
            return; // no result yet — keep whatever the operator chose
        }

        if (kind == "controlm") ControlMRadio.IsChecked = true;
        else if (kind == "skybot") SkybotRadio.IsChecked = true;
        else if (kind == "goanywhere") GoAnywhereRadio.IsChecked = true;
        else if (kind == "tidal") TidalRadio.IsChecked = true;
        else if (kind == "grafana") GrafanaRadio.IsChecked = true;
        else if (kind == "windows") WindowsOnlyRadio.IsChecked = true;
        else if (WindowsOnlyRadio.IsChecked == true || IsControlM || IsSkybot || IsGoAnywhere || IsTidal || IsGrafana)
        {
            NewApiRadio.IsChecked = true; // the default SOLSANEX API (v2)
        }

        // else: a SOLSANEX key — keep the current SOLSANEX API choice
        UpdateApiPanels();
    }

    private void GaAuth_Changed(object sender, RoutedEventArgs e)
    {
        // A radio with IsChecked="True" in XAML raises Checked while the window is still being
        // built, before the panels exist. Return until they do.
        if (GaKeyPanel is null || GaPasswordPanel is null)
        {
            return;
        }

        var key = GaKeyRadio.IsChecked == true;
        GaKeyPanel.Visibility = key ? Visibility.Visible : Visibility.Collapsed;
        GaPasswordPanel.Visibility = key ? Visibility.Collapsed : Visibility.Visible;
    }

    private void TdAuth_Changed(object sender, RoutedEventArgs e)
    {
        if (TdPasswordPanel is null || TdTokenPanel is null)
        {
            return;
        }

        var token = TdTokenRadio.IsChecked == true;
        TdPasswordPanel.Visibility = token ? Visibility.Collapsed : Visibility.Visible;
        TdTokenPanel.Visibility = token ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApiRadio_Changed(object sender, RoutedEventArgs e) => UpdateApiPanels();

    private void CtmAuth_Changed(object sender, RoutedEventArgs e)
    {
        if (CtmPasswordPanel is null || CtmTokenPanel is null)
        {
            return;
        }

        var token = CtmTokenRadio.IsChecked == true;
        CtmPasswordPanel.Visibility = token ? Visibility.Collapsed : Visibility.Visible;
        CtmTokenPanel.Visibility = token ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateApiPanels()
    {
        // Same early return as the auth handlers: ApiRadio_Changed can run during
        // InitializeComponent, before all target panels are created.
        if (LegacyPanel is null || KeyedPanel is null || ControlMPanel is null || SkybotPanel is null
            || GoAnywherePanel is null || TidalPanel is null || GrafanaPanel is null)
        {
            return;
        }

        var controlM = IsControlM;
        var skybot = IsSkybot;
        var goAnywhere = IsGoAnywhere;
        var tidal = IsTidal;
        var grafana = IsGrafana;
        // Here "windowsOnly" means any target other than SOLSANEX. In every such case the SOLSANEX URL,
        // legacy and keyed panels are hidden.
        var windowsOnly = WindowsOnlyRadio?.IsChecked == true || controlM || skybot || goAnywhere || tidal || grafana;
        var keyed = NewApiRadio.IsChecked == true;
        ControlMPanel.Visibility = controlM ? Visibility.Visible : Visibility.Collapsed;
        SkybotPanel.Visibility = skybot ? Visibility.Visible : Visibility.Collapsed;
        GoAnywherePanel.Visibility = goAnywhere ? Visibility.Visible : Visibility.Collapsed;
        TidalPanel.Visibility = tidal ? Visibility.Visible : Visibility.Collapsed;
        GrafanaPanel.Visibility = grafana ? Visibility.Visible : Visibility.Collapsed;
        if (ConnectHeader is not null)
        {
            ConnectHeader.Text = controlM
                ? "Connect to Control-M"
                : skybot
                    ? "Connect to Skybot Scheduler"
                    : goAnywhere
                        ? "Connect to GoAnywhere MFT"
                        : tidal
                            ? "Connect to Tidal Automation"
                            : grafana
                                ? "Connect to Grafana"
                                : "Connect to SOLSANEX";
        }

        // The SOLSANEX-only inputs hide entirely on a Control-M/Skybot/GoAnywhere/Tidal/Grafana/Windows-only Agent.
        if (SolsanexUrlLabel is not null)
        {
            SolsanexUrlLabel.Visibility = windowsOnly ? Visibility.Collapsed : Visibility.Visible;
        }

        if (SolsanexUrlBox is not null)
        {
            SolsanexUrlBox.Visibility = windowsOnly ? Visibility.Collapsed : Visibility.Visible;
        }

        if (SolsanexUrlHint is not null)
        {
            SolsanexUrlHint.Visibility = windowsOnly ? Visibility.Collapsed : Visibility.Visible;
        }

        if (WindowsOnlyHint is not null)
        {
            WindowsOnlyHint.Visibility = windowsOnly && !controlM && !skybot && !goAnywhere && !tidal && !grafana
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        LegacyPanel.Visibility = !windowsOnly && !keyed ? Visibility.Visible : Visibility.Collapsed;
        KeyedPanel.Visibility = !windowsOnly && keyed ? Visibility.Visible : Visibility.Collapsed;

        if (windowsOnly)
        {
            return; // no SOLSANEX URL to normalize
        }

        if (SolsanexUrlHint is not null)
        {
            SolsanexUrlHint.Text = keyed
                ? "Site root, no path — e.g. https://jamshost. Not /SOLSANEX (old API), not /home (web UI)."
                : "Legacy API base path — e.g. http://jamshost/SOLSANEX.";
        }

        if (SolsanexUrlBox is null)
        {
            return;
        }

        // Keep SOLSANEX.Url sane when switching API versions.
        var url = SolsanexUrlBox.Text.Trim();
        if (keyed && url.Equals(LegacyDefaultUrl, StringComparison.OrdinalIgnoreCase))
        {
            SolsanexUrlBox.Text = KeyedDefaultUrl;
        }
        else if (!keyed && url.Equals(KeyedDefaultUrl, StringComparison.OrdinalIgnoreCase))
        {
            SolsanexUrlBox.Text = LegacyDefaultUrl;
        }
    }

    /// <summary>Test the chosen target: SOLSANEX, Control-M, Skybot, GoAnywhere, Tidal, or Grafana.</summary>
    private async Task<(string label, TestResult result)> TestLocalAsync(ConnectorSettings s) => IsControlM
        ? ("Control-M", await ControlMTester.TestAsync(s))
        : IsSkybot
            ? ("Skybot", await SkybotTester.TestAsync(s))
            : IsGoAnywhere
                ? ("GoAnywhere", await GoAnywhereTester.TestAsync(s))
                : IsTidal
                    ? ("Tidal", await TidalTester.TestAsync(s))
                    : IsGrafana
                        ? ("Grafana", await GrafanaTester.TestAsync(s))
                        : ("SOLSANEX", await ConnectionTester.TestSolsanexAsync(s));

    private void SetStatus(string text, Brush brush)
    {
        StatusText.Text = text;
        StatusText.Foreground = brush;
    }

    private void Busy(bool busy)
    {
        // Both buttons are disabled together because the async void handlers would otherwise run
        // overlapping checks, or a save during a test.
        TestButton.IsEnabled = !busy;
        SaveButton.IsEnabled = !busy;
    }

    private async void TestButton_Click(object sender, RoutedEventArgs e)
    {
        Busy(true);
        SetStatus("Testing…", Muted);
        try
        {
            var s = Gather();

            // Cloud leg first — it identifies the product (kind) that fixes the target.
            var cloud = await ConnectionTester.PingCloudAsync(s.CloudBaseUrl, s.PairingToken);

            // Then test the local server by the chosen target.
            ApplyKindFromCloud(cloud.Kind);
            // ApplyKindFromCloud may have switched the target radio, and Gather blanks every field
            // that belongs to a target that is not selected. Gathering again makes the local test
            // use the target the cloud reported.
            s = Gather();
            var (label, local) = await TestLocalAsync(s);

            // The status is green only when both the cloud leg and the local leg succeed.
            SetStatus($"Cloud: {cloud.Message}\n{label}: {local.Message}", cloud.Ok && local.Ok ? Ok : Bad);
        }
        catch (Exception ex)
        {
            // As in Save: a check that throws (a malformed URL, say) ends up in the status line.
            SetStatus($"Failed: {ex.Message}", Bad);
        }
        finally
        {
            Busy(false);
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        Busy(true);
        SetStatus("Validating…", Muted);
        try
        {
            var s = Gather();

            // Cloud check first: the key is the one value the operator MUST get right, so a bad key
            // (or a wrong cloud URL) is caught here, before a save + restart that leaves the service
            // failing. A non-blocking failure (firewall/proxy can block the box's own ping even with a
            // valid key) is advisory and still allows saving.
            var cloud = await ConnectionTester.PingCloudAsync(s.CloudBaseUrl, s.PairingToken);
            // A blocking failure means the key or cloud URL itself is wrong, so nothing is saved.
            // A non-blocking failure falls through to the confirmation prompt below.
            if (!cloud.Ok && cloud.Blocking)
            {
                SetStatus($"Not saved — {cloud.Message}", Bad);
                return;
            }

            ApplyKindFromCloud(cloud.Kind);
            // Re-gather so the settings saved below match the target picked from the cloud's kind,
            // not the one selected when Save was clicked.
            s = Gather();
            // Reached only for a non-blocking cloud failure. Saving then goes ahead only if the
            // operator explicitly answers Yes.
            if (!cloud.Ok && MessageBox.Show(
                    $"Couldn't verify with the cloud:\n{cloud.Message}\n\nThe connector may still work if the token is valid. Save and start anyway?",
                    "Cloud not verified", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                SetStatus($"Not saved — {cloud.Message}", Bad); // same visible result as every failure path
                return;
            }

            var (label, local) = await TestLocalAsync(s);
            if (!local.Ok
                && MessageBox.Show(
                    $"{label} check failed:\n{local.Message}\n\nSave and start anyway?",
                    $"{label} not verified",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                SetStatus($"Not saved — {local.Message}", Bad); // same visible result as every failure path
                return;
            }

            // Settings are written before the service check, so they persist even when the service
            // is not installed yet.
            ConnectorConfigStore.Save(s);

            // Without an installed service there is nothing to restart. The settings are already
            // saved, so the status says so and the method stops here.
            if (!ServiceOps.Exists())
            {
                SetStatus("Saved. The connector service isn't installed yet — run the installer first.", Bad);
                return;
            }

            // Apply right away: (re)start the service so the new settings take effect.
            SetStatus("Saved. Restarting the connector service…", Muted);
            // The restart waits up to 30 seconds. It runs off the UI thread so the window stays
            // responsive during that wait.
            await Task.Run(() => ServiceOps.Restart(TimeSpan.FromSeconds(30)));
            SetStatus("Saved and connector started. You can close this window.", Ok);
        }
        catch (Exception ex)
        {
            // Any exception thrown by the checks, the save or the restart ends up in the status
            // line. The finally block still re-enables the buttons.
            SetStatus($"Failed: {ex.Message}", Bad);
        }
        finally
        {
            Busy(false);
        }
    }
}
