/*
 * Signs a store in to the cloud licensing server or registers a new one, then sets up the local
 * install to match. Login posts the store name and password, reads the tenant back, then checks
 * for a cloud backup. If a backup archive exists it is restored and the app restarts. Only a
 * confirmed absence of any backup lets it purge local data, write the cloud settings, create a
 * local super-admin and start the server and sync loop. Registration runs the same setup right
 * after the tenant is created. Either path sets IsAuthenticated and closes the window; any other
 * outcome shows an error and leaves local data as it was.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using BelviTec.Helpers;
using BelviTec.Models;
using BelviTec.Networking;

namespace BelviTec.Views
{
    public partial class CloudAuthWindow : Window
    {
        /// <summary>
        /// Set to true only by the two paths that finish setup and close the window. The restore
        /// path restarts the process instead, so it stays false there.
        /// </summary>
        public bool IsAuthenticated { get; private set; } = false;

        public CloudAuthWindow()
        {
            InitializeComponent();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // With a visible main window the dialog only closes. Otherwise the whole application
            // shuts down.
            if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                this.Close();
            }
            else
            {
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Uses nested early returns. Every exit, including the error returns inside the try,
        /// passes through the finally that re-enables the button.
        /// </summary>
        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            txtLoginError.Visibility = Visibility.Collapsed;
            txtLoginStatus.Visibility = Visibility.Collapsed;

            string? storeNameInput = txtStoreName.Text.Trim();
            string? pass = txtPassword.Password;

            // The store name is trimmed but the password is kept as typed, so a password of only
            // spaces still passes this check.
            if (string.IsNullOrEmpty(storeNameInput) || string.IsNullOrEmpty(pass))
            {
                txtLoginError.Text = "Veuillez renseigner le nom de la boutique et le mot de passe.";
                txtLoginError.Visibility = Visibility.Visible;
                return;
            }

            // Keeps a second login from starting while this one is in flight. The finally block
            // restores the button text and state.
            btnLogin.IsEnabled = false;
            btnLogin.Content = "CONNEXION EN COURS...";

            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(25);
                    string? serverUrl = BelviTec.Helpers.SettingsService.Current.LicensingServerUrl?.TrimEnd('/') ?? "https://licensing.example";
                    string url = $"{serverUrl}/api/evreza/auth/store-login";

                    // The anonymous type serializes with these exact property names, nameOrCode
                    // and password.
                    var payload = new { nameOrCode = storeNameInput, password = pass };
                    string jsonPayload = JsonSerializer.Serialize(payload);
                    var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync(url, content);
                    string responseString = await response.Content.ReadAsStringAsync();

                    // The body is parsed before the status check so that failures can still report
                    // the server's "error" text. A body that isn't JSON throws here and lands in
                    // the outer catch.
                    using (var doc = JsonDocument.Parse(responseString))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            string errorMsg = "Erreur de connexion au serveur Cloud.";
                            if (doc.RootElement.TryGetProperty("error", out var errEl))
                            {
                                errorMsg = errEl.GetString() ?? errorMsg;
                            }
                            txtLoginError.Text = errorMsg;
                            txtLoginError.Visibility = Visibility.Visible;
                            return;
                        }

                        // "success" must be present and true. A value that isn't a boolean makes
                        // GetBoolean throw, which the outer catch handles.
                        if (doc.RootElement.TryGetProperty("success", out var successEl) && successEl.GetBoolean())
                        {
                            // "tenant" and its "id" are required, and GetProperty throws if either
                            // is missing. The fields below are optional: name falls back to the
                            // typed input, ownerName to the store name, and the rest to empty
                            // strings.
                            var tenantEl = doc.RootElement.GetProperty("tenant");
                            string tenantId = tenantEl.GetProperty("id").GetString() ?? "";
                            string storeName = tenantEl.TryGetProperty("name", out var nameEl) ? (nameEl.GetString() ?? storeNameInput) : storeNameInput;
                            string ownerName = tenantEl.TryGetProperty("ownerName", out var ownerEl) ? (ownerEl.GetString() ?? storeName) : storeName;
                            string ownerEmail = tenantEl.TryGetProperty("ownerEmail", out var oEmailEl) ? (oEmailEl.GetString() ?? "") : "";
                            string ownerPhone = tenantEl.TryGetProperty("ownerPhone", out var oPhoneEl) ? (oPhoneEl.GetString() ?? "") : "";
                            string city = tenantEl.TryGetProperty("city", out var cityEl) ? (cityEl.GetString() ?? "") : "";
                            string connectionCode = tenantEl.TryGetProperty("connectionCode", out var connCodeEl) ? (connCodeEl.GetString() ?? "") : "";

                            if (string.IsNullOrWhiteSpace(connectionCode))
                            {
                                // Derived code is the first 8 characters of the tenant id,
                                // upper-cased. For example "a1b2c3d4-ef..." gives "A1B2C3D4".
                                // Shorter ids are upper-cased whole, and an empty id gives an
                                // empty code.
                                connectionCode = tenantId.Length >= 8 ? tenantId.Substring(0, 8).ToUpper() : tenantId.ToUpper();
                            }

                            // Vérifier si une sauvegarde Cloud existe avant de purger les données locales
                            txtLoginStatus.Text = "Recherche de la sauvegarde Cloud...";
                            txtLoginStatus.Visibility = Visibility.Visible;

                            // Three outcomes are possible: restored (restart), confirmed absent
                            // (set up an empty store), or neither (stop). Local data is purged
                            // only in the second case.
                            bool backupRestored = false;
                            bool backupConfirmedAbsent = false;
                            // The tenant id is escaped because it goes into the query string.
                            string downloadUrl = $"{serverUrl}/api/evreza/backup?storeId={Uri.EscapeDataString(tenantId)}";
                            using (var downloadClient = new HttpClient())
                            {
                                // A separate client gives the archive download up to ten minutes,
                                // against 25 seconds for the login call.
                                downloadClient.Timeout = TimeSpan.FromMinutes(10);
                                using var backupReq = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
                                // The same tenant id goes in both the tenant and store headers.
                                backupReq.Headers.TryAddWithoutValidation("X-Tenant-Id", tenantId);
                                backupReq.Headers.TryAddWithoutValidation("X-Store-Id", tenantId);
                                // After the fallback above, the code is blank only if the tenant
                                // id was empty, so the API-key header is normally sent.
                                if (!string.IsNullOrWhiteSpace(connectionCode))
                                {
                                    backupReq.Headers.TryAddWithoutValidation("X-Api-Key", connectionCode);
                                }
                                HttpResponseMessage getResponse;
                                try
                                {
                                    // ResponseHeadersRead returns once the headers arrive. The
                                    // body is then streamed to disk instead of being buffered in
                                    // memory. Timeouts also end up in the catch below.
                                    getResponse = await downloadClient.SendAsync(backupReq, HttpCompletionOption.ResponseHeadersRead);
                                }
                                catch (Exception netEx)
                                {
                                    // Échec réseau : on n'a AUCUNE certitude sur l'existence d'une sauvegarde, on ne purge rien.
                                    txtLoginError.Text = "Impossible de vérifier la sauvegarde Cloud (connexion interrompue ou lente) : " + netEx.Message + "\nAucune donnée locale n'a été effacée. Veuillez réessayer.";
                                    txtLoginError.Visibility = Visibility.Visible;
                                    txtLoginStatus.Visibility = Visibility.Collapsed;
                                    return;
                                }

                                // Disposes the backup response on every branch below, including
                                // the early returns.
                                using (getResponse)
                                {
                                    // A 404 is the only status taken as proof that no backup
                                    // exists.
                                    if (getResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                                    {
                                        backupConfirmedAbsent = true;
                                    }
                                    else if (getResponse.IsSuccessStatusCode)
                                    {
                                        // Uses the media type without parameters, or an empty
                                        // string when there is no Content-Type.
                                        // "application/octet-stream" and "application/zip" both
                                        // match the check below.
                                        string contentType = getResponse.Content.Headers.ContentType?.MediaType ?? "";
                                        // Seule une archive .dukabak permet la restauration totale.
                                        if (contentType.Contains("octet-stream") || contentType.Contains("zip"))
                                        {
                                            txtLoginStatus.Text = "Téléchargement de la sauvegarde Cloud en cours...";
                                            // Name format "N" gives 32 hex digits without dashes,
                                            // so each attempt writes to its own temp file.
                                            string tempFilePath = Path.Combine(Path.GetTempPath(), $"restore_{Guid.NewGuid():N}.dukabak");
                                            try
                                            {
                                                // The using blocks close the file before its size is
                                                // checked and before it is handed to the restore.
                                                using (Stream contentStream = await getResponse.Content.ReadAsStreamAsync())
                                                using (var fs = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                                                {
                                                    await contentStream.CopyToAsync(fs);
                                                }

                                                var fi = new FileInfo(tempFilePath);
                                                // A missing or zero-byte download counts as no
                                                // backup and leads to the fresh-store setup, not to
                                                // an error.
                                                if (fi.Exists && fi.Length > 0)
                                                {
                                                    txtLoginStatus.Text = "Restauration des données de la boutique...";
                                                    // Returns false when the archive can't be restored.
                                                    // Any exception it throws skips the flags and goes
                                                    // to the outer catch after the finally below.
                                                    backupRestored = SoftwareResetService.RestoreBackupArchive(tempFilePath, tenantId, storeName, pass, connectionCode);
                                                    if (!backupRestored)
                                                    {
                                                        // Restauration bloquée : on NE purge RIEN et on n'ouvre pas de session,
                                                        // sinon une boutique vide viendrait écraser la sauvegarde cloud au prochain push.
                                                        txtLoginError.Text = "La sauvegarde Cloud téléchargée n'a pas pu être restaurée (archive corrompue ou accès disque refusé). Aucune donnée locale n'a été effacée.";
                                                        txtLoginError.Visibility = Visibility.Visible;
                                                        txtLoginStatus.Visibility = Visibility.Collapsed;
                                                        return;
                                                    }
                                                }
                                                else
                                                {
                                                    backupConfirmedAbsent = true;
                                                }
                                            }
                                            finally
                                            {
                                                // Runs after success, the early return above or an
                                                // exception, so the temp archive is always removed.
                                                // A failed delete is ignored so it can't replace the
                                                // real outcome.
                                                try
                                                {
                                                    if (File.Exists(tempFilePath)) File.Delete(tempFilePath);
                                                }
                                                catch { }
                                            }
                                        }
                                        else
                                        {
                                            // Réponse inattendue (ex. JSON d'erreur renvoyé en HTTP 200) : pas de vraie sauvegarde confirmée.
                                            backupConfirmedAbsent = true;
                                        }
                                    }
                                    else
                                    {
                                        // Erreur serveur : on NE sait PAS si une sauvegarde existe.
                                        txtLoginError.Text = $"Erreur serveur lors de la vérification de la sauvegarde Cloud (HTTP {(int)getResponse.StatusCode}). Veuillez réessayer.";
                                        txtLoginError.Visibility = Visibility.Visible;
                                        txtLoginStatus.Visibility = Visibility.Collapsed;
                                        return;
                                    }
                                }
                            }

                            if (backupRestored)
                            {
                                // Shows a blocking dialog, so the restart happens only after the
                                // user dismisses it.
                                MessageBox.Show($"La sauvegarde Cloud de la boutique \"{storeName}\" a été restaurée avec succès !\n\nToutes les données et comptes de la boutique sont synchronisés.\nLe logiciel va maintenant redémarrer.", "Restauration Réussie", MessageBoxButton.OK, MessageBoxImage.Information);

                                // Redémarrage complet pour recharger toute la base de données fraîchement restaurée
                                System.Diagnostics.Process.Start(Environment.ProcessPath!);
                                // The new instance is launched from the same executable path
                                // before this one shuts down. IsAuthenticated is not set on this
                                // path.
                                Application.Current.Shutdown();
                                return;
                            }

                            // A guard for any path that reaches here with neither flag set, so the
                            // purge below can't run on an unknown backup state.
                            if (!backupConfirmedAbsent)
                            {
                                // Aucune réponse réseau exploitable : on ne présume surtout pas de l'absence de sauvegarde.
                                txtLoginError.Text = "Impossible de confirmer l'état de la sauvegarde Cloud. Opération annulée par sécurité.";
                                txtLoginError.Visibility = Visibility.Visible;
                                return;
                            }

                            // Absence de sauvegarde confirmée : on configure comme nouvelle boutique vierge
                            txtLoginStatus.Text = "Configuration de la boutique terminée.";

                            // Purge des données locales pour n'avoir que la boutique cloud propre !
                            SoftwareResetService.PurgeAllStoreData(keepAdminUser: false);

                            // Sauvegarder dans les settings les paramètres cloud
                            var settings = BelviTec.Helpers.SettingsService.Current;
                            // The password is kept in settings next to the tenant id and code.
                            // LastLoggedInUsername is set to the store name, which is also the new
                            // admin's user name.
                            settings.CloudTenantId = tenantId;
                            settings.CloudConnectionCode = connectionCode;
                            settings.CloudPassword = pass;
                            settings.StoreName = storeName;
                            // A blank city, phone or email from the server leaves the current
                            // setting as it is.
                            if (!string.IsNullOrWhiteSpace(city)) settings.StoreAddress = city;
                            if (!string.IsNullOrWhiteSpace(ownerPhone)) settings.StorePhone = ownerPhone;
                            if (!string.IsNullOrWhiteSpace(ownerEmail)) settings.StoreEmail = ownerEmail;
                            settings.LastLoggedInUsername = storeName;
                            // Settings are saved before the user insert, so a failing insert still
                            // leaves the cloud settings on disk.
                            BelviTec.Helpers.SettingsService.Save();

                            // Créer l'administrateur local avec le MDP cloud
                            lock (DatabaseContext.SyncLock)
                            {
                                // The account is named after the store and its PinCode is the
                                // cloud password. Logging in locally therefore uses the same pair
                                // just typed. All permission flags are on.
                                var adminUser = new User
                                {
                                    UserName = storeName,
                                    FullName = ownerName,
                                    Role = "SUPER ADMIN",
                                    PinCode = pass,
                                    Email = ownerEmail,
                                    Phone = ownerPhone,
                                    CanSell = true,
                                    CanAddSearchProducts = true,
                                    CanModifyProducts = true,
                                    IsAdmin = true,
                                    IsActive = true
                                };
                                // The insert runs under the shared SyncLock so it doesn't
                                // interleave with other database users.
                                DatabaseContext.Instance.Db.Insert(adminUser);
                            }

                            // Start server and sync
                            try { BelviTecServer.Instance.Start(); } catch { }
                            try { CloudSyncService.Instance.StartSyncLoop(); } catch { }

                            // Callers read IsAuthenticated after the window closes to learn that
                            // setup finished.
                            IsAuthenticated = true;
                            this.Close();
                            return;
                        }
                        else
                        {
                            // Reached on a 2xx response whose "success" is missing or false. The
                            // server's "error" text is shown when it has one.
                            string errorMsg = "Échec de connexion à la boutique.";
                            if (doc.RootElement.TryGetProperty("error", out var errEl))
                            {
                                errorMsg = errEl.GetString() ?? errorMsg;
                            }
                            txtLoginError.Text = errorMsg;
                            txtLoginError.Visibility = Visibility.Visible;
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches network errors and timeouts from the login call, JSON parse errors,
                // missing required properties, and exceptions from the restore, purge or settings
                // code.
                txtLoginError.Text = "Erreur de connexion : " + ex.Message;
                txtLoginError.Visibility = Visibility.Visible;
                return;
            }
            finally
            {
                // Also runs after Close or Shutdown above, where resetting the button has no
                // visible effect.
                btnLogin.IsEnabled = true;
                btnLogin.Content = "SE CONNECTER";
            }
        }

        /// <summary>
        /// Creates a new tenant on the server from the form. On success it runs the same local
        /// setup as login, without any backup lookup, then closes after a short pause.
        /// </summary>
        private async void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            txtRegError.Visibility = Visibility.Collapsed;
            txtRegSuccess.Visibility = Visibility.Collapsed;

            string storeName = txtRegStoreName.Text.Trim();
            string address = txtRegAddress.Text.Trim();
            string contact = txtRegContact.Text.Trim();
            string pass = txtRegPassword.Password;

            // All four fields are required. The password is not trimmed.
            if (string.IsNullOrEmpty(storeName) || string.IsNullOrEmpty(address) || string.IsNullOrEmpty(contact) || string.IsNullOrEmpty(pass))
            {
                txtRegError.Text = "Tous les champs sont requis (Nom, Adresse, Contact, Mot de passe).";
                txtRegError.Visibility = Visibility.Visible;
                return;
            }

            btnRegister.IsEnabled = false;
            btnRegister.Content = "CRÉATION EN COURS...";

            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    
                    string email = contact.Contains("@") ? contact : "";
                    string phone = contact;

                    // Splits the address on '/' or ','. Parts are trimmed and empty ones dropped.
                    // "TG / Lomé" gives country "TG" and city "Lomé". "Lomé" alone keeps the "TG"
                    // default with city "Lomé". Separators only, such as ",,", give no parts, so
                    // city stays the raw address.
                    string[] addrParts = address.Split(new[] { '/', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    string country = "TG";
                    string city = address;
                    if (addrParts.Length >= 2)
                    {
                        country = addrParts[0];
                        city = addrParts[1];
                    }
                    else if (addrParts.Length == 1)
                    {
                        city = addrParts[0];
                    }

                    // The store name also serves as the owner name. The country is upper-cased
                    // only when it is at most 3 characters long. "tg" becomes "TG", while "Togo"
                    // (4 characters) falls back to "TG".
                    var payload = new
                    {
                        name = storeName,
                        ownerName = storeName,
                        ownerPhone = phone,
                        ownerEmail = email,
                        city = !string.IsNullOrWhiteSpace(city) ? city : address,
                        country = (!string.IsNullOrWhiteSpace(country) && country.Length <= 3) ? country.ToUpper() : "TG",
                        password = pass
                    };

                    string jsonPayload = JsonSerializer.Serialize(payload);
                    var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                    string serverUrl = BelviTec.Helpers.SettingsService.Current.LicensingServerUrl?.TrimEnd('/') ?? "https://licensing.example";
                    string url = $"{serverUrl}/api/evreza/admin/tenants";

                    var response = await client.PostAsync(url, content);
                    string responseString = await response.Content.ReadAsStringAsync();

                    // The body is parsed only on a 2xx status. Every other result, including a
                    // "success" that is false or missing, falls through to the generic error
                    // below.
                    if (response.IsSuccessStatusCode)
                    {
                        using var doc = JsonDocument.Parse(responseString);
                        if (doc.RootElement.TryGetProperty("success", out var successEl) && successEl.GetBoolean())
                        {
                            var tenantEl = doc.RootElement.GetProperty("tenant");
                            string tenantId = tenantEl.GetProperty("id").GetString() ?? "";
                            string connectionCode;
                            // A connection code that is present but blank is treated like a
                            // missing one and derived from the tenant id, as in login.
                            if (tenantEl.TryGetProperty("connectionCode", out var connCodeEl) && !string.IsNullOrWhiteSpace(connCodeEl.GetString()))
                            {
                                connectionCode = connCodeEl.GetString()!;
                            }
                            else
                            {
                                connectionCode = tenantId.Length >= 8 ? tenantId.Substring(0, 8).ToUpper() : tenantId.ToUpper();
                            }

                            // Purge des données locales pour n'avoir que la boutique cloud propre !
                            SoftwareResetService.PurgeAllStoreData(keepAdminUser: false);

                            // Sauvegarder dans les settings
                            var settings = BelviTec.Helpers.SettingsService.Current;
                            settings.CloudTenantId = tenantId;
                            settings.CloudConnectionCode = connectionCode;
                            settings.CloudPassword = pass;
                            settings.StoreName = storeName;
                            // Unlike login, this stores the raw address and contact text exactly
                            // as typed.
                            settings.StoreAddress = address;
                            settings.StorePhone = contact;
                            settings.StoreEmail = email;
                            settings.LastLoggedInUsername = storeName;
                            BelviTec.Helpers.SettingsService.Save();

                            // Créer l'admin local immédiatement
                            lock (DatabaseContext.SyncLock)
                            {
                                // The same super-admin shape as in login, with the store name used
                                // as the full name too.
                                var adminUser = new User
                                {
                                    UserName = storeName,
                                    FullName = storeName,
                                    Role = "SUPER ADMIN",
                                    PinCode = pass,
                                    Email = email,
                                    Phone = phone,
                                    CanSell = true,
                                    CanAddSearchProducts = true,
                                    CanModifyProducts = true,
                                    IsAdmin = true,
                                    IsActive = true
                                };
                                DatabaseContext.Instance.Db.Insert(adminUser);
                            }

                            // Start server and sync
                            try { BelviTecServer.Instance.Start(); } catch { }
                            try { CloudSyncService.Instance.StartSyncLoop(); } catch { }

                            txtRegSuccess.Text = $"Boutique \"{storeName}\" créée avec succès !";
                            txtRegSuccess.Visibility = Visibility.Visible;

                            // Leaves the success message on screen for 1.5 seconds before the
                            // window closes. The button stays disabled during the wait.
                            await System.Threading.Tasks.Task.Delay(1500);
                            IsAuthenticated = true;
                            this.Close();
                            return;
                        }
                    }

                    // Covers non-2xx statuses and 2xx bodies without a true "success". The
                    // server's own error text is not read here.
                    txtRegError.Text = "Le serveur n'a pas pu créer la boutique. Vérifiez la connexion.";
                    txtRegError.Visibility = Visibility.Visible;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Catches timeouts (10 seconds here), network errors, invalid JSON, a missing
                // tenant id, and exceptions from the local setup steps.
                txtRegError.Text = "Erreur de réseau : " + ex.Message;
                txtRegError.Visibility = Visibility.Visible;
                return;
            }
            finally
            {
                btnRegister.IsEnabled = true;
                btnRegister.Content = "CRÉER LA BOUTIQUE";
            }
        }
    }
}
