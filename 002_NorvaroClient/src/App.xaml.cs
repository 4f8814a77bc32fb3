/*
 * Handles a launch of the WPF client. An install or uninstall argument runs that command and ends
 * the app without opening a window. Otherwise a session-wide named mutex allows one instance. A
 * second instance exits, showing a notice unless it got the background argument. The first
 * instance opens MainWindow, passing the background flag, and Application_Exit releases the mutex
 * only when this process holds it.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using Norvaro.Client.Installation;

namespace Norvaro.Client;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current login session, so separate sessions can
    /// each run one instance.
    /// </summary>
    private const string InstanceMutexName = @"Local\ZalnoVel.Norvaro.Client";
    private Mutex? _instanceMutex;

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // These commands run before the mutex is requested, so they still work while another
        // instance is running.
        if (ClientInstallationManager.HasArgument(ClientInstallationManager.InstallArgument) ||
            ClientInstallationManager.HasArgument(ClientInstallationManager.UninstallArgument))
        {
            RunInstallationCommand();
            return;
        }

        // With initiallyOwned true, this thread owns the mutex only when createdNew is true; an
        // existing mutex is opened without ownership.
        _instanceMutex = new Mutex(true, InstanceMutexName, out var createdNew);

        if (!createdNew)
        {
            // A launch with the background argument exits silently; any other duplicate launch
            // shows the notice.
            if (!ClientInstallationManager.HasArgument(ClientInstallationManager.BackgroundArgument))
            {
                MessageBox.Show(
                    "O NORVARO Client já está em execução. Procure o ícone na bandeja do Windows.",
                    "NORVARO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // The handle is not owned here, so it is disposed without ReleaseMutex; setting it to
            // null makes Application_Exit skip the release.
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown();
            return;
        }

        var startInBackground = ClientInstallationManager.HasArgument(ClientInstallationManager.BackgroundArgument);
        var mainWindow = new MainWindow(startInBackground);
        MainWindow = mainWindow;
        mainWindow.Show();
    }

    private static void RunInstallationCommand()
    {
        var silentMode = ClientInstallationManager.HasArgument(ClientInstallationManager.SilentArgument);

        // Only IO, access and invalid-operation failures are caught here; any other exception
        // propagates out of startup.
        try
        {
            if (ClientInstallationManager.HasArgument(ClientInstallationManager.InstallArgument))
            {
                ClientInstallationManager.Install();
                if (!silentMode)
                {
                    MessageBox.Show(
                        "NORVARO Client instalado. Ele iniciará automaticamente após o login no Windows.",
                        "NORVARO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            else
            {
                ClientInstallationManager.Uninstall();
                if (!silentMode)
                {
                    MessageBox.Show(
                        "A inicialização automática do NORVARO Client foi removida.",
                        "NORVARO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A non-zero exit code lets a caller detect failure even when silent mode suppresses
            // the message box.
            Environment.ExitCode = 1;
            if (!silentMode)
            {
                MessageBox.Show(
                    ex.Message,
                    "NORVARO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        // This runs after both success and a handled failure; the method is static, so it reaches
        // the app through Current.
        Current.Shutdown();
    }

    private void Application_Exit(object sender, ExitEventArgs e)
    {
        if (_instanceMutex is null)
        {
            return;
        }

        // ReleaseMutex must run on the owning thread; Exit is raised on the same UI thread where
        // Startup acquired the mutex.
        _instanceMutex.ReleaseMutex();
        _instanceMutex.Dispose();
    }
}
