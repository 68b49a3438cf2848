/*
 * Main window that drives sign-in, VPN connect and disconnect, network recovery and
 * per-app/per-site routing rules. The constructor loads routing settings and starts a two-second
 * timer that polls the tunnel, and tunnel status changes redraw the window. After loading it
 * restores the saved session and checks for updates. The `_actionBusy` flag keeps connect, restore
 * and update preparation from overlapping and also locks routing edits while it is set. Every
 * routing edit goes through TryRoutingChange, which rolls back to a snapshot if the edit or the
 * save throws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace QuareVex.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Session token from CredentialStore or from login; null means signed out, and Connect_Click
    /// does nothing without it.
    /// </summary>
    private string? _token;
    private Profile? _profile;
    /// <summary>
    /// The same protocol value is used both to fetch the configuration and to start the tunnel, so
    /// the two always match.
    /// </summary>
    private const VpnProtocol Protocol = VpnProtocol.Whitelist;
    private readonly ApiClient _api = new();
    private readonly TunnelManager _tunnel = new();
    /// <summary>
    /// Each tick asks the tunnel to refresh; the results reach the window through
    /// `_tunnel.Changed`, not from the tick itself.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Working copy of the routing rules; TryRoutingChange replaces the whole object with its
    /// snapshot when a change fails.
    /// </summary>
    private RoutingSettings _routingSettings = new();
    /// <summary>
    /// Set only when loading fails at startup. While it is set, connecting throws it and
    /// RenderRouting shows it. Only a successful PersistRouting clears it.
    /// </summary>
    private string? _routingLoadError;
    /// <summary>
    /// True while a connect, disconnect, restore or update preparation is running; it blocks
    /// re-entry and disables routing editing.
    /// </summary>
    private bool _actionBusy;

    /// <summary>
    /// While false, closing the window hides it instead; PrepareForUpdateAsync sets it once the
    /// network is in an editable state.
    /// </summary>
    public bool AllowClose { get; set; }

    public MainWindow()
    {
        InitializeComponent();
        // Reads the informational version and drops any build suffix after '+', so "1.2.0+abc"
        // shows as "1.2.0"; a fixed string is used when the attribute is absent.
        AppVersionText.Text = "QuareVex " + (System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion ?? "0.3.1").Split('+')[0] + " · Windows x64";
        // A load failure does not stop startup: the default settings stay in place and the message
        // is kept for display.
        try { _routingSettings = RoutingSettings.Load(); } catch (Exception error) { _routingLoadError = error.Message; }
        // Rendering is marshaled onto the window's dispatcher with Invoke, so the handler may be
        // raised from any thread without touching controls off the UI thread.
        _tunnel.Changed += status => Dispatcher.Invoke(() =>
        {
            RenderTunnel(status);
            RenderRouting();
        });
        _statusTimer.Tick += (_, _) => _tunnel.RefreshStatus();
        _statusTimer.Start();
        Closed += (_, _) => _statusTimer.Stop();
        // Initial render, so the window shows a state before any tunnel event or timer tick
        // arrives.
        RenderRouting();
        RenderTunnel(_tunnel.Status);
        // The session is restored before the update check, and the check runs non-interactively.
        Loaded += async (_, _) =>
        {
            await RestoreSessionAsync();
            await UpdateManager.CheckAsync(this, false);
        };
        Closing += (_, args) =>
        {
            if (AllowClose) return;
            args.Cancel = true;
            Hide();
        };
    }

    /// <summary>
    /// Only an Unauthorized response discards the stored token. Any other failure keeps it, so a
    /// later launch can retry, and shows the reason on the login panel.
    /// </summary>
    private async Task RestoreSessionAsync()
    {
        _token = CredentialStore.Read();
        if (string.IsNullOrWhiteSpace(_token))
        {
            return;
        }
        try
        {
            _profile = await _api.GetProfileAsync(_token);
            ShowApplication();
        }
        catch (ApiException error) when (error.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            CredentialStore.Delete();
            _token = null;
        }
        catch (Exception error)
        {
            LoginError.Text = "Не удалось восстановить сессию: " + Friendly(error);
        }
    }

    /// <summary>
    /// The button is disabled for the duration of the check so that repeated clicks cannot start
    /// overlapping checks.
    /// </summary>
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        try
        {
            await UpdateManager.CheckAsync(this, interactive: true);
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Throws while an action or the tunnel is busy, and exceptions propagate to the caller. It
    /// disconnects when routing is locked, then checks again and only then allows the window to
    /// really close.
    /// </summary>
    internal async Task PrepareForUpdateAsync()
    {
        if (_actionBusy || _tunnel.Status.Busy)
        {
            throw new InvalidOperationException("Дождитесь завершения подключения перед обновлением.");
        }

        _actionBusy = true;
        try
        {
            if (!_tunnel.CanEditRouting)
            {
                await _tunnel.DisconnectAsync();
            }
            // Disconnecting may still leave routing locked, for example when the network needs
            // recovery, which is why the condition is checked a second time.
            if (!_tunnel.CanEditRouting)
            {
                throw new InvalidOperationException("Сначала восстановите сеть QuareVex.");
            }
            AllowClose = true;
        }
        finally
        {
            _actionBusy = false;
        }
    }

    /// <summary>
    /// The token is stored before the profile is fetched, so if that fetch fails the token is
    /// already saved while the error is shown. The password is cleared only on full success.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        LoginError.Text = "";
        LoginButton.IsEnabled = false;
        LoginButton.Content = "Входим…";
        try
        {
            var session = await _api.LoginAsync(
                LoginBox.Text.Trim(),
                PasswordBox.Password,
                InstallIdentity.Get());
            _token = session.Token;
            CredentialStore.Write(session.Token);
            _profile = await _api.GetProfileAsync(session.Token);
            PasswordBox.Clear();
            ShowApplication();
        }
        catch (Exception error)
        {
            LoginError.Text = Friendly(error);
        }
        finally
        {
            LoginButton.IsEnabled = true;
            LoginButton.Content = "Войти";
        }
    }

    /// <summary>
    /// Does nothing without a profile; otherwise it swaps the login panel for the app panel and
    /// always opens the Connection page.
    /// </summary>
    private void ShowApplication()
    {
        if (_profile is null) return;
        LoginPanel.Visibility = Visibility.Collapsed;
        AppPanel.Visibility = Visibility.Visible;
        SidebarUser.Text = _profile.Login;
        SidebarSubscription.Text = SubscriptionText(_profile);
        ProfileLogin.Text = _profile.Login;
        ProfileSubscription.Text = SubscriptionText(_profile);
        ProfileDevices.Text = $"{_profile.DeviceCount} из {_profile.DeviceLimit}";
        Navigate("Connection");
    }

    /// <summary>
    /// Toggles the tunnel. When connected it disconnects; otherwise it checks the routing load
    /// state, the rules and the subscription, then fetches a configuration and connects.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (_token is null || _actionBusy) return;
        // The flag is set and rendered first so that the routing editor locks before any awaited
        // work starts.
        _actionBusy = true; RenderRouting();
        ConnectButton.IsEnabled = false;
        try
        {
            if (_tunnel.Status.Connected)
            {
                await _tunnel.DisconnectAsync();
                // Returning here still runs the finally block, which clears the busy flag.
                return;
            }
            if (_routingLoadError is not null) throw new InvalidOperationException(_routingLoadError);
            var routing = _routingSettings.Snapshot();
            // Applications are required only in selective mode; validation and connection both use
            // the snapshot, not the live settings object.
            routing.Validate(requireApplications: routing.Selective);
            // The subscription is checked locally before any configuration is requested from the
            // server.
            if (_profile is null || !SubscriptionIsActive(_profile))
            {
                throw new InvalidOperationException("Подписка закончилась. Продлите её в профиле.");
            }
            var configuration = await _api.GetVpnConfigAsync(_token, Protocol);
            await _tunnel.ConnectAsync(Protocol, configuration, routing);
        }
        catch (Exception error)
        {
            // The error is shown in red until the next RenderTunnel call replaces the text with
            // the tunnel's own message.
            ConnectionStatus.Text = Friendly(error);
            ConnectionStatus.Foreground = new SolidColorBrush(Color.FromRgb(208, 78, 85));
        }
        finally
        {
            _actionBusy = false;
            // The button stays disabled while the tunnel is busy or needs recovery, whatever the
            // outcome above.
            ConnectButton.IsEnabled = !_tunnel.Status.Busy && !_tunnel.Status.NeedsRecovery;
            RenderRouting();
        }
    }

    /// <summary>
    /// Restore failures are shown in a message box rather than in the status line, and the busy
    /// flag is cleared whether the restore succeeds or fails.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_actionBusy) return;
        _actionBusy = true;
        ConnectButton.IsEnabled = false;
        RenderRouting();
        try
        {
            await _tunnel.RestoreNetworkAsync();
        }
        catch (Exception error)
        {
            MessageBox.Show(Friendly(error), "QuareVex", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _actionBusy = false;
            ConnectButton.IsEnabled = !_tunnel.Status.Busy && !_tunnel.Status.NeedsRecovery;
            RenderRouting();
        }
    }

    private void RenderTunnel(TunnelStatus status)
    {
        // Busy takes precedence over Connected, so a connected tunnel that is busy shows the
        // waiting label.
        ConnectButton.Content = status.Busy ? "Подождите…" : status.Connected ? "Отключить" : "Подключить";
        ConnectButton.Background = new SolidColorBrush(status.Connected
            ? Color.FromRgb(240, 253, 244)
            : Color.FromRgb(239, 246, 255));
        ConnectButton.BorderBrush = new SolidColorBrush(status.Connected
            ? Color.FromRgb(34, 197, 94)
            : Color.FromRgb(37, 99, 235));
        ConnectionStatus.Text = status.Message;
        // Mirrors the enable rule used in the click handlers, plus the window's own busy flag.
        ConnectButton.IsEnabled = !_actionBusy && !status.Busy && !status.NeedsRecovery;
        ConnectionStatus.Foreground = new SolidColorBrush(status.Connected
            ? Color.FromRgb(21, 128, 61)
            : Color.FromRgb(100, 116, 139));
    }

    private void Navigation_Click(object sender, RoutedEventArgs e)
    {
        // Each navigation button's Tag holds the page name; a missing Tag would throw here.
        Navigate(((FrameworkElement)sender).Tag.ToString()!);
    }

    /// <summary>
    /// An unrecognized name hides every page, and focus falls back to the Connection button.
    /// </summary>
    private void Navigate(string page)
    {
        ConnectionPage.Visibility = page == "Connection" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        ProfilePage.Visibility = page == "Profile" ? Visibility.Visible : Visibility.Collapsed;
        RoutingPage.Visibility = page == "Routing" ? Visibility.Visible : Visibility.Collapsed;
        SetNavigationState(NavConnection, page == "Connection");
        SetNavigationState(NavSettings, page == "Settings");
        SetNavigationState(NavProfile, page == "Profile");
        SetNavigationState(NavRouting, page == "Routing");
        (page == "Routing" ? NavRouting : page == "Settings" ? NavSettings : page == "Profile" ? NavProfile : NavConnection).Focus();
        // The scroll reset is queued at Background priority, so it runs after higher-priority work
        // such as layout of the newly shown page.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, PageScroll.ScrollToTop);
    }

    private static void SetNavigationState(Button button, bool active)
    {
        button.Background = new SolidColorBrush(active
            ? Color.FromRgb(239, 246, 255)
            : Colors.Transparent);
        button.Foreground = new SolidColorBrush(active
            ? Color.FromRgb(29, 78, 216)
            : Color.FromRgb(100, 116, 139));
        button.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
    }

    /// <summary>
    /// Logging out is refused while connected. A failed server logout is ignored, so the local
    /// credential and session are always cleared.
    /// </summary>
    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (_tunnel.Status.Connected)
        {
            MessageBox.Show("Сначала отключите VPN.", "QuareVex",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try { if (_token is not null) await _api.LogoutAsync(_token); } catch { }
        CredentialStore.Delete();
        _token = null;
        _profile = null;
        AppPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
    }

    private void Telegram_Click(object sender, RoutedEventArgs e) =>
        Open("https://t.me/ExampleVpnSupport");
    private void Vk_Click(object sender, RoutedEventArgs e) =>
        Open("https://vk.com/im?sel=-100000000");

    private void OpenDashboard_Click(object sender, RoutedEventArgs e) =>
        Open("https://launcher.example/new-ui/profile");

    /// <summary>
    /// UseShellExecute lets the shell open the URL with its default handler instead of treating it
    /// as an executable.
    /// </summary>
    private static void Open(string url) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// An unparsable ActiveUntil counts as an expired subscription.
    /// </summary>
    private static bool SubscriptionIsActive(Profile profile)
    {
        return DateTimeOffset.TryParse(profile.ActiveUntil, out var date)
            && date > DateTimeOffset.UtcNow;
    }

    private static string SubscriptionText(Profile profile)
    {
        if (!DateTimeOffset.TryParse(profile.ActiveUntil, out var date))
        {
            return "Подписка не найдена";
        }
        // Date shown as day.month.year; "Закончилась" is shown once the date is not later than
        // now.
        return date > DateTimeOffset.UtcNow
            ? $"Активна до {date:dd.MM.yyyy}"
            : $"Закончилась {date:dd.MM.yyyy}";
    }

    /// <summary>
    /// Rebuilds every routing control from `_routingSettings`. Fresh arrays are assigned as item
    /// sources, so the lists always re-bind. The message shows the load error first, then the
    /// locked notice, then the autosave hint.
    /// </summary>
    private void RenderRouting()
    {
        AllTrafficMode.IsChecked = !_routingSettings.Selective;
        SelectedTrafficMode.IsChecked = _routingSettings.Selective;

        var editable = !_actionBusy && _tunnel.CanEditRouting;
        RoutingEditor.IsEnabled = editable;
        SelectiveRulesEditor.IsEnabled = _routingSettings.Selective;
        RoutingApplications.ItemsSource = _routingSettings.Applications.ToArray();
        RoutingDomains.ItemsSource = _routingSettings.Domains.ToArray();
        ApplicationCount.Text = $"Выбрано: {_routingSettings.Applications.Count}";
        DomainCount.Text = $"Выбрано: {_routingSettings.Domains.Count}";
        ApplicationsEmpty.Visibility = _routingSettings.Applications.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        DomainsEmpty.Visibility = _routingSettings.Domains.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        RoutingApplications.Visibility = _routingSettings.Applications.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;
        RoutingDomains.Visibility = _routingSettings.Domains.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;
        TrafficSummary.Text = _routingSettings.Selective
            ? "VPN только для выбранного"
            : "Весь трафик через VPN";
        TrafficDetail.Text = _routingSettings.Selective
            ? $"Приложений: {_routingSettings.Applications.Count} · сайтов: {_routingSettings.Domains.Count}. Настроить →"
            : "Все приложения и сайты. Изменить режим →";
        RoutingMessage.Text = _routingLoadError ?? (!_tunnel.CanEditRouting || _actionBusy
            ? "Чтобы изменить правила, сначала отключите VPN и при необходимости восстановите сеть QuareVex."
            : "Сохраняется автоматически. Новые правила начнут действовать при следующем подключении.");
    }

    private bool CanChangeRouting() => !_actionBusy && _tunnel.CanEditRouting;

    /// <summary>
    /// Save may throw, in which case the load error is not cleared and TryRoutingChange rolls the
    /// settings back.
    /// </summary>
    private void PersistRouting()
    {
        _routingSettings.Save();
        _routingLoadError = null;
        RenderRouting();
    }

    private void RoutingMode_Click(object sender, RoutedEventArgs e)
    {
        if (!CanChangeRouting()) return;
        // Reads the radio button's state after the click has changed it.
        var selective = SelectedTrafficMode.IsChecked == true;
        TryRoutingChange(() =>
        {
            _routingSettings.Selective = selective;
            PersistRouting();
        });
    }

    private void AddRoutingApplication_Click(object sender, RoutedEventArgs e)
    {
        if (!CanChangeRouting()) return;
        var dialog = new OpenFileDialog
        {
            Title = "Выберите приложение или браузер",
            Filter = "Приложения Windows (*.exe)|*.exe",
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        TryRoutingChange(() =>
        {
            foreach (var path in dialog.FileNames)
            {
                // Paths are normalized first and then compared case-insensitively, so picking the
                // same executable twice adds it once.
                var normalized = RoutingSettings.NormalizeApplication(path, true);
                if (!_routingSettings.Applications.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                {
                    _routingSettings.Applications.Add(normalized);
                }
            }
            PersistRouting();
        });
    }

    private void RemoveRoutingApplication_Click(object sender, RoutedEventArgs e)
    {
        if (!CanChangeRouting() || RoutingApplications.SelectedItem is not string path) return;
        TryRoutingChange(() =>
        {
            _routingSettings.Applications.Remove(path);
            PersistRouting();
        });
    }

    private void AddRoutingDomain_Click(object sender, RoutedEventArgs e)
    {
        if (!CanChangeRouting()) return;
        TryRoutingChange(() =>
        {
            // Normalization may throw on bad input; the text box is cleared only after a
            // successful save, so the text stays for correction.
            var domain = RoutingSettings.NormalizeDomain(RoutingDomainInput.Text);
            if (!_routingSettings.Domains.Contains(domain, StringComparer.OrdinalIgnoreCase))
            {
                _routingSettings.Domains.Add(domain);
            }
            PersistRouting();
            RoutingDomainInput.Clear();
        });
    }

    private void RoutingDomainInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Enter reuses the add handler; Handled stops the key from being processed further.
        AddRoutingDomain_Click(sender, e);
    }

    private void RemoveRoutingDomain_Click(object sender, RoutedEventArgs e)
    {
        if (!CanChangeRouting() || RoutingDomains.SelectedItem is not string domain) return;
        TryRoutingChange(() =>
        {
            _routingSettings.Domains.Remove(domain);
            PersistRouting();
        });
    }

    private void SaveRouting_Click(object sender, RoutedEventArgs e)
    {
        if (!CanChangeRouting()) return;
        TryRoutingChange(PersistRouting);
    }

    /// <summary>
    /// Takes a snapshot before the change. On any exception it swaps the whole settings object
    /// back, re-renders and shows the message, so the in-memory rules never keep a half-applied
    /// edit.
    /// </summary>
    private void TryRoutingChange(Action action)
    {
        var previous = _routingSettings.Snapshot();
        try
        {
            action();
        }
        catch (Exception error)
        {
            _routingSettings = previous;
            RenderRouting();
            MessageBox.Show(this, error.Message, "Правила VPN",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static string Friendly(Exception error)
    {
        return ErrorMessages.Friendly(error);
    }
}
