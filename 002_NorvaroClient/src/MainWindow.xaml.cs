using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Norvaro.Shared.Networking;
using Norvaro.Shared.Sessions;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Norvaro.Client;

/// <summary>
/// The tray client's window: it keeps one session open on the server, shows its public code, and
/// lets the user allow or refuse each technician who asks for access with it.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);
    private static readonly string ClientVersion =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

    private readonly NorvaroApiClient _api = new(NorvaroEndpointConfiguration.ResolveServerUrl());
    private readonly ObservableCollection<ConnectionRequestSummary> _requests = [];
    private readonly DispatcherTimer _timer = new() { Interval = HeartbeatInterval };
    private readonly Forms.NotifyIcon _trayIcon;
    private CreateSessionResponse? _session;
    private bool _ticking;
    private bool _exiting;

    public MainWindow(bool startInBackground)
    {
        InitializeComponent();
        ServerText.Text = $"Servidor: {_api.ServerAddress}";
        RequestList.ItemsSource = _requests;

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Abrir", null, (_, _) => ShowFromTray());
        menu.Items.Add("Sair", null, async (_, _) => await ExitAsync());
        _trayIcon = new Forms.NotifyIcon
        {
            Icon = Drawing.SystemIcons.Application,
            Text = "NORVARO Client",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();

        // A background start stays in the tray: the window that App shows is hidden once loaded.
        if (startInBackground)
        {
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
        }
        Loaded += async (_, _) =>
        {
            if (startInBackground) Hide();
            await TickAsync();
            _timer.Start();
        };
        _timer.Tick += async (_, _) => await TickAsync();
    }

    /// <summary>
    /// Closing the window only hides it; "Sair" in the tray menu ends the program.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Opens a session when there is none, then sends the heartbeat and lists what is pending. A
    /// failed call is shown and tried again on the next tick.
    /// </summary>
    private async Task TickAsync()
    {
        if (_ticking || _exiting) return;
        _ticking = true;
        try
        {
            if (_session is null)
            {
                _session = await _api.CreateSessionAsync(Environment.MachineName, ClientVersion);
                CodeText.Text = _session.PublicCode;
            }

            var heartbeat = await _api.HeartbeatAsync(_session.SessionId, _session.ClientToken);
            IReadOnlyList<ConnectionRequestSummary> pending = heartbeat.PendingRequests > 0
                ? (await _api.GetPendingRequestsAsync(_session.SessionId, _session.ClientToken)).Requests
                : [];
            var arrived = pending.Any(request => _requests.All(shown => shown.RequestId != request.RequestId));
            _requests.Clear();
            foreach (var request in pending)
                _requests.Add(request);
            if (arrived) ShowFromTray();

            StatusText.Text = "Aguardando solicitações de acesso.";
        }
        catch (NorvaroApiException exception)
            when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.NotFound)
        {
            // The server no longer knows this session: the next tick opens a new one.
            _session = null;
            _requests.Clear();
            CodeText.Text = "—";
            StatusText.Text = exception.Message;
        }
        catch (Exception exception) when (IsCallFailure(exception))
        {
            StatusText.Text = exception.Message;
        }
        finally
        {
            _ticking = false;
        }
    }

    private async void Allow_Click(object sender, RoutedEventArgs e) => await DecideAsync(sender, approved: true);

    private async void Refuse_Click(object sender, RoutedEventArgs e) => await DecideAsync(sender, approved: false);

    private async Task DecideAsync(object sender, bool approved)
    {
        if (_session is null || ((FrameworkElement)sender).DataContext is not ConnectionRequestSummary request) return;
        try
        {
            await _api.DecideRequestAsync(_session.SessionId, request.RequestId, _session.ClientToken, approved);
            _requests.Remove(request);
            StatusText.Text = approved
                ? $"Acesso permitido para {request.TechnicianName}."
                : $"Acesso recusado para {request.TechnicianName}.";
        }
        catch (Exception exception) when (IsCallFailure(exception))
        {
            StatusText.Text = exception.Message;
        }
    }

    private void ShowFromTray()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private async Task ExitAsync()
    {
        _exiting = true;
        _timer.Stop();
        if (_session is not null)
        {
            try
            {
                await _api.CloseSessionAsync(_session.SessionId, _session.ClientToken);
            }
            catch (Exception exception) when (IsCallFailure(exception))
            {
                // The server lets a session it no longer hears from expire.
            }
        }

        _trayIcon.Dispose();
        _api.Dispose();
        Application.Current.Shutdown();
    }

    private static bool IsCallFailure(Exception exception)
        => exception is NorvaroApiException or HttpRequestException or TaskCanceledException or InvalidOperationException;
}
