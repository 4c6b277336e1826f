/*
 * Polls a licensing server for this machine's activation status and installs an approved license
 * without user action. Start creates one dispatcher timer, whose ticks and one immediate
 * background call run CheckStatusAsync. StartFastPolling and StopFastPolling only retune that
 * timer's interval and a deadline flag. Each check sends the display hardware ID and passes the
 * returned status and message to the UI thread through OnStatusChecked. On approval it hands the
 * license code to LicensingService, then raises OnLicenseAutoActivated with the store name, while
 * the shared _isChecking flag keeps checks from overlapping.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using System.Text.Json;
using BelviTec.Helpers;

namespace BelviTec.Licensing;

public sealed class AutoActivationService
{
    /// <summary>
    /// The private constructor plus this lazy instance make every caller share the same timer,
    /// HttpClient and polling flags.
    /// </summary>
    private static readonly Lazy<AutoActivationService> LazyInstance = new(() => new AutoActivationService());
    public static AutoActivationService Instance => LazyInstance.Value;


    /// <summary>
    /// Reused for every status request; the 15-second timeout makes a stalled server end in the
    /// catch block, which returns false.
    /// </summary>
    private readonly HttpClient _httpClient;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Set for the duration of one CheckStatusAsync call, so a tick or Task.Run call arriving
    /// meanwhile returns false at once instead of sending a second request.
    /// </summary>
    private bool _isChecking = false;

    public event Action<string>? OnLicenseAutoActivated;
    public event Action<string, string>? OnStatusChecked;

    private bool _isFastPolling = false;
    /// <summary>
    /// UTC deadline after which the next check turns fast polling off; it is only read while
    /// _isFastPolling is true.
    /// </summary>
    private DateTime _fastPollingEndTime = DateTime.MinValue;

    private AutoActivationService()
    {
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    public void Start()
    {
        // A second Start is a no-op once the timer exists, so ticks are never doubled and the
        // interval is not reset.
        if (_timer != null) return;

        // A DispatcherTimer ticks on the dispatcher it was created on, hence creation through the
        // application dispatcher; without Application.Current no timer is made, but the immediate
        // check below still runs.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            _timer = new DispatcherTimer();
            // The interval is chosen once from the status at start: 15 minutes when already
            // active, 30 seconds otherwise.
            _timer.Interval = LicensingService.Instance.Status == LicenseStatus.Active
                ? TimeSpan.FromMinutes(15)
                : TimeSpan.FromSeconds(30);
            _timer.Tick += async (s, e) => await CheckStatusAsync();
            _timer.Start();
        });

        // Premier appel immédiat
        _ = Task.Run(async () => await CheckStatusAsync());
    }

    /// <summary>
    /// Sets a 3-second interval until durationMinutes from now, e.g. the default 10 gives a
    /// deadline ten minutes after the call; the next CheckStatusAsync past that deadline ends it.
    /// If Start has not created the timer yet, only the flag, deadline and one immediate check take
    /// effect.
    /// </summary>
    public void StartFastPolling(int durationMinutes = 10)
    {
        _isFastPolling = true;
        _fastPollingEndTime = DateTime.UtcNow.AddMinutes(durationMinutes);
        Application.Current?.Dispatcher.Invoke(() =>
        {
            if (_timer != null) _timer.Interval = TimeSpan.FromSeconds(3);
        });
        _ = Task.Run(async () => await CheckStatusAsync());
    }

    /// <summary>
    /// Resets the interval from the current license status, 2 minutes if active and 15 seconds
    /// otherwise, which are not the intervals Start picks.
    /// </summary>
    public void StopFastPolling()
    {
        _isFastPolling = false;
        Application.Current?.Dispatcher.Invoke(() =>
        {
            if (_timer != null)
            {
                var newStatus = LicensingService.Instance.Status;
                _timer.Interval = newStatus == LicenseStatus.Active
                    ? TimeSpan.FromMinutes(2)
                    : TimeSpan.FromSeconds(15);
            }
        });
    }

    public async Task<bool> CheckStatusAsync()
    {
        // Returns false without a request while another check is in flight; the finally block
        // clears the flag on every exit path.
        if (_isChecking) return false;
        _isChecking = true;

        try
        {
            // Expiry is tested here, so fast polling ends on the first check after the deadline
            // rather than exactly at it.
            if (_isFastPolling && DateTime.UtcNow > _fastPollingEndTime)
            {
                StopFastPolling();
            }

            string hwid = HardwareIdTool.GenerateDisplayHwid();
            // Trailing slashes are removed from a configured server URL so the path joins with
            // exactly one slash; the hardware ID is escaped as a query value.
            string url = (SettingsService.Current.LicensingServerUrl?.TrimEnd('/') ?? "https://licensing.example") + "/api/evreza/licences/status?hwid=" + Uri.EscapeDataString(hwid);
            
            var response = await _httpClient.GetAsync(url);
            // A non-success HTTP code ends the check before OnStatusChecked is raised.
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var jsonString = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(jsonString);
            var root = doc.RootElement;

            // A missing or null status or message becomes an empty string, which reaches the UI as
            // is and matches neither APPROVED nor REJECTED.
            string status = root.TryGetProperty("status", out var statusEl) ? statusEl.GetString() ?? "" : "";
            string msg = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? "" : "";

            // Diffuser l'état vers l'UI
            Application.Current?.Dispatcher.Invoke(() =>
            {
                OnStatusChecked?.Invoke(status, msg);
            });

            if (status == "APPROVED")
            {
                string licenseCode = root.TryGetProperty("licenseCode", out var codeEl) ? codeEl.GetString() ?? "" : "";
                string storeName = root.TryGetProperty("storeName", out var storeEl) ? storeEl.GetString() ?? "" : "";

                if (!string.IsNullOrEmpty(licenseCode))
                {
                    // Vérifier si la licence est déjà active et si la nouvelle licence est différente
                    var currentStatus = LicensingService.Instance.Status;
                    var newSignature = LicensingService.TryParseLicenseContainer(licenseCode)?.Signature;
                    var currentSignature = LicensingService.Instance.State.ActiveLicense?.Signature;
                    // Two licenses count as the same only when the new signature parsed and is
                    // non-empty, so an unparsable code is never taken as already installed.
                    bool isSameLicense = !string.IsNullOrEmpty(newSignature) && newSignature == currentSignature;

                    // Under fraud detection only a different license installs; when not active any
                    // license installs; when active only a parsed, different signature installs.
                    // For example, active with an equal signature leaves shouldInstall false and
                    // nothing changes.
                    bool shouldInstall = false;
                    if (currentStatus == LicenseStatus.FraudDetected)
                    {
                        shouldInstall = !isSameLicense;
                    }
                    else if (currentStatus != LicenseStatus.Active)
                    {
                        shouldInstall = true;
                    }
                    else if (!isSameLicense && !string.IsNullOrEmpty(newSignature))
                    {
                        shouldInstall = true;
                    }

                    if (shouldInstall)
                    {
                        // On failure the error text is dropped and the method falls through to
                        // return false, so the next tick tries again.
                        if (LicensingService.Instance.ActivateLicense(licenseCode, out string errorMsg))
                        {
                            StopFastPolling();
                            Application.Current?.Dispatcher.Invoke(() =>
                            {
                                OnLicenseAutoActivated?.Invoke(storeName);
                            });
                            return true;
                        }
                    }
                }
            }
            else if (status == "REJECTED")
            {
                // A rejection ends fast polling but leaves the normal timer schedule running.
                StopFastPolling();
            }

            return false;
        }
        catch
        {
            // Network, timeout and JSON parse errors all end as false, the same result as a
            // non-approved answer.
            return false;
        }
        finally
        {
            _isChecking = false;
        }
    }
}
