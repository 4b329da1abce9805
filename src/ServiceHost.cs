using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace alvatix;

/// <summary>
/// Servis kipi: arayüzsüz konak. Windows servisi olarak da konsoldan da çalışır.
/// </summary>
public static class ServiceHost
{
    /// <summary>
    /// Servis gövdesi: günlük ve yapılandırmayı başlat → konağı kur ve çalıştır.
    /// </summary>
    public static int Run(string[] args)
    {
        try
        {
            // Logging starts first, so a failure later in startup is still recorded by the catch
            // below.
            SecurityHelper.InitializeLogging();
            Log.Information("[Servis] {Name} başlatılıyor", Program.ServiceName);

            alvatix.Config.ConfigVault.Initialize();

            var builder = Host.CreateApplicationBuilder(args);
            // Outside the service control manager this has no effect, so the same host also runs
            // from a console.
            builder.Services.AddWindowsService(o => o.ServiceName = Program.ServiceName);
            builder.Services.AddHostedService<IntegrationWorker>();
            // Çekirdek WPF/STA thread'inde çalışır.

            builder.Build().Run();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "[Servis] Konak başlatılamadı");
            return 1;
        }
        finally
        {
            // Runs on both success and failure, once the host has stopped or failed to start.
            Log.CloseAndFlush();
        }
    }
}

/// <summary>
/// Arka plan kancası: .NET host ömrü = çekirdek ömrü. Çekirdeği STA WPF thread'inde kaldırır.
/// Stop'ta App.Shutdown Dispatcher üzerinden istenir.
/// </summary>
internal sealed class IntegrationWorker : IHostedService
{
    /// <summary>
    /// Asynchronous continuations keep host startup from resuming inline on the STA thread at
    /// TrySetResult, which would hold that thread before _app.Run.
    /// </summary>
    private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private System.Threading.Thread? _wpfThread;
    private App? _app;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Çekirdek thread'inde STA WPF uygulaması + Dispatcher.
        _wpfThread = new System.Threading.Thread(WpfThreadMain)
        {
            Name = "AlvaTix Core (STA)",
            IsBackground = false
        };
        // A foreground thread keeps the process alive until the dispatcher loop ends. The
        // apartment state must be set before Start.
        _wpfThread.SetApartmentState(System.Threading.ApartmentState.STA);
        _wpfThread.Start();
        return _started.Task;
    }

    /// <summary>
    /// WPF çekirdek thread'i: App başlat → App.Shutdown ile Dispatcher döngüsü sonlanır.
    /// </summary>
    private void WpfThreadMain()
    {
        try
        {
            _app = new App();
            _app.InitializeComponent();
            // Signalled before Run, which blocks for the app's lifetime; StartAsync completes once
            // App is built.
            _started.TrySetResult();
            _app.Run();
            Log.Information("[Servis] Çekirdek dispatcher döngüsü sonlandı");
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "[Servis] Çekirdek başlatılamadı");
            // A failure during construction faults StartAsync and the host does not start. After
            // the result is set, a later failure leaves the task unchanged.
            _started.TrySetException(ex);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        Log.Information("[Servis] Durdurma isteği alındı");
        var app = _app;
        if (app != null)
        {
            try
            {
                // App belongs to the STA thread, so Shutdown is queued on its dispatcher instead
                // of called here.
                app.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Servis] Dispatcher kapatma isteği gönderilemedi");
            }
        }

        var thread = _wpfThread;
        if (thread != null && thread.IsAlive)
        {
            // Waits up to 10 seconds without blocking the host thread; the token only keeps the
            // wait from starting.
            await Task.Run(() => thread.Join(TimeSpan.FromSeconds(10)), cancellationToken).ConfigureAwait(false);
        }
        Log.Information("[Servis] Durduruldu");
        alvatix.Audit.AuditLog.Stop();
        Log.CloseAndFlush();
    }
}
