using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;

namespace BelviTec.Licensing
{
    /// <summary>
    /// Service de licensing en forme de Singleton thread-safe.
    /// Vérifie les conditions d'activation, de durée, de période de grâce, de validation matérielle 
    /// et de détection de fraude (retour de date d'horloge système via UTC).
    /// Sans licence valide, le nombre d'agents, l'accès aux étiquettes et la plage des rapports sont restreints.
    /// </summary>
    public sealed class LicensingService
    {
        /// <summary>
        /// The public key used to verify every license signature. Activation and each status read
        /// both check against it.
        /// </summary>
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>uLSjg2B3zQac7Y/l4yVD2ZgespdN1NdlD7DI/TZUuxeOsOHnZ6uXn+1tX+1XAftml4oWnColZHLd9nY9rSvHfF7Xbdu/5Vb3mBQzHyszuXzZlbyWcibcRGuLPAmcSr5BI4DpRWMaMr68i8LsAq10QbmMnMXwS9JQOLoFbKgj2KjpWjw0V1nyNFnt7mDNra9h9pWcZ4+ZTx5Mv7ZQOk30gk6ytDpW43qruF3WQe+iCMDzw1dsi85I95bvotIHyi7lNBUhY8ChVUJ6Qzu2GN12+9S6dra0hS8MuZkwXs6Him8AlOKTr7JAYdo8rp5y5dRyhYmuuJjJSmz8g5ko5OcCxQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe initialisation, so the constructor, including its
        /// disk read, runs once.
        /// </summary>
        private static readonly Lazy<LicensingService> LazyInstance = new Lazy<LicensingService>(() => new LicensingService());
        public static LicensingService Instance => LazyInstance.Value;

        private LicenseState _state = new LicenseState();
        private readonly string _stateFilePath;
        private readonly string _hwid;

        /// <summary>
        /// État actuel du chronomètre et d'utilisation.
        /// </summary>
        public LicenseState State => _state;

        /// <summary>
        /// UUID matériel de cet appareil.
        /// </summary>
        public string Hwid => _hwid;

        private LicensingService()
        {
            string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelviTec");
            // CreateDirectory does nothing if the folder already exists, and it must run before
            // any state file is read or written.
            Directory.CreateDirectory(appDataFolder);
            _stateFilePath = Path.Combine(appDataFolder, "license.state");
            _hwid = HardwareIdTool.GenerateDisplayHwid();
            // The HWID must be set before LoadState, because decrypting the state depends on it.
            LoadState();
        }

        /// <summary>
        /// Statut métier de l'état de licence courant.
        /// </summary>
        public LicenseStatus Status
        {
            get
            {
                // 1. Vérifier d'abord fraude
                if (_state.IsFraudDetected)
                    return LicenseStatus.FraudDetected;

                // 2. Si aucun fichier actif
                if (_state.ActiveLicense == null)
                    return LicenseStatus.Unactivated;

                try
                {
                    LicenseData? data = GetActiveLicenseData();
                    if (data == null)
                        return LicenseStatus.Unactivated;

                    // 3. Vérifier tolérance matérielle de l'appareil
                    if (!ValidateHardwareTolerance(data))
                        return LicenseStatus.Unactivated;

                    // Without a stored ActivationDate, the license is treated as starting now, so
                    // it reads as Active whenever DurationDays is zero or more.
                    DateTime activation = _state.ActivationDate ?? DateTime.UtcNow;
                    // Example: activation on 1 March with DurationDays 30 and GraceDays 7 gives
                    // expiry on 31 March and the end of grace on 7 April. Both boundaries are
                    // inclusive because of the <= comparisons.
                    DateTime expiry = activation.AddDays(data.DurationDays);
                    DateTime graceEnd = expiry.AddDays(data.GraceDays);

                    // 4. Vérifier expiration standard
                    if (DateTime.UtcNow <= expiry)
                        return LicenseStatus.Active;

                    // 5. Vérifier période de grâce
                    if (DateTime.UtcNow <= graceEnd)
                        return LicenseStatus.InGracePeriod;

                    // 6. Cycle complet expiré
                    return LicenseStatus.Expired;
                }
                catch
                {
                    return LicenseStatus.Unactivated;
                }
            }
        }

        /// <summary>
        /// Retourne true si l'utilisateur est autorisé à créer, modifier ou enregistrer des écritures dans l'application,
        /// c'est-à-dire si la licence est active ou en période de grâce.
        /// </summary>
        public bool IsWriteAllowed
        {
            get
            {
                LicenseStatus status = Status;
                return status == LicenseStatus.Active || status == LicenseStatus.InGracePeriod;
            }
        }

        /// <summary>
        /// Retourne l'objet de licence actif valide si présent.
        /// </summary>
        public LicenseData? ActiveLicense => GetActiveLicenseData();

        /// <summary>
        /// Obtient la limite effective du nombre d'agents actifs.
        /// </summary>
        public int MaxAgentsLimit
        {
            get
            {
                LicenseStatus status = Status;
                // The restricted tiers apply to Unactivated, Expired and FraudDetected.
                // InGracePeriod keeps full limits.
                if (ActiveLicense == null || status == LicenseStatus.Expired || status == LicenseStatus.FraudDetected || status == LicenseStatus.Unactivated)
                {
                    // Without a usable license, at most 3 agents are allowed.
                    return 3;
                }
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Obtient si l'accès aux options et préférences d'étiquettes (Labels) est accordé.
        /// </summary>
        public bool CanAccessLabels
        {
            get
            {
                LicenseStatus status = Status;
                if (ActiveLicense == null || status == LicenseStatus.Expired || status == LicenseStatus.FraudDetected || status == LicenseStatus.Unactivated)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Nombre maximum de jours autorisés pour un intervalle de date dans les rapports.
        /// </summary>
        public int MaxReportRangeDays
        {
            get
            {
                LicenseStatus status = Status;
                if (ActiveLicense == null || status == LicenseStatus.Expired || status == LicenseStatus.FraudDetected || status == LicenseStatus.Unactivated)
                {
                    // Without a usable license, reports are limited to a 7-day range.
                    return 7;
                }
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Jours restants avant expiration de la licence.
        /// </summary>
        public int DaysRemaining
        {
            get
            {
                if (ActiveLicense == null || !_state.ActivationDate.HasValue) return 0;
                TimeSpan remaining = _state.ActivationDate.Value.AddDays(ActiveLicense.DurationDays) - DateTime.UtcNow;
                // Partial days round up. For example, 2.1 days left shows as 3, and any time past
                // expiry shows as 0.
                return Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
            }
        }

        /// <summary>
        /// Jours restants de la période de grâce (si on a déjà dépassé la date d'expiration principale).
        /// </summary>
        public int GraceDaysRemaining
        {
            get
            {
                if (ActiveLicense == null || !_state.ActivationDate.HasValue) return 0;
                // This counts to the end of grace from now, so it includes the remaining main
                // period. For example, with 5 main days and 7 grace days left, it returns 12.
                TimeSpan totalLimit = _state.ActivationDate.Value.AddDays(ActiveLicense.DurationDays + ActiveLicense.GraceDays) - DateTime.UtcNow;
                return Math.Max(0, (int)Math.Ceiling(totalLimit.TotalDays));
            }
        }

        /// <summary>
        /// Date d'expiration principale lisible en local.
        /// </summary>
        public string DisplayExpirationDate
        {
            get
            {
                if (ActiveLicense == null || !_state.ActivationDate.HasValue) return "Aucune";
                DateTime exp = _state.ActivationDate.Value.AddDays(ActiveLicense.DurationDays).ToLocalTime();
                // The format uses the current culture's month names.
                return exp.ToString("dd MMMM yyyy");
            }
        }

        /// <summary>
        /// Initialiser le service au démarrage (ex: vérification de fraude horloge système).
        /// </summary>
        public void Initialize()
        {
            UpdateTimeCheck();
        }

        /// <summary>
        /// Met à jour le dernier UTC connu et détecte un retard/retour d'horloge.
        /// </summary>
        public void UpdateTimeCheck()
        {
            // Once fraud is flagged, the last known time is frozen until a reactivation clears the
            // flag.
            if (_state.IsFraudDetected) return;

            DateTime now = DateTime.UtcNow;

            // Tolérance de 1 heure pour DST ou micro synchronisation NTP d'horloge système
            if (now < _state.LastKnownUtcTime - TimeSpan.FromHours(1))
            {
                _state.IsFraudDetected = true;
                SaveState();
                return;
            }

            // LastKnownUtcTime only ever moves forward, so the high-water mark survives any
            // backward drift that stays within the tolerance.
            if (now > _state.LastKnownUtcTime)
            {
                _state.LastKnownUtcTime = now;
                SaveState();
            }
        }

        /// <summary>
        /// Tente de désérialiser un conteneur de licence chiffré depuis un contenu brut (JSON) ou 
        /// des chaînes signées en Base64 qu'on peut coller directement dans le CLI ou l'UI.
        /// </summary>
        public static LicenseContainer? TryParseLicenseContainer(string licenseContent)
        {
            if (string.IsNullOrWhiteSpace(licenseContent)) return null;
            licenseContent = licenseContent.Trim();

            try
            {
                // Si ça n'est pas en base64, c'est du brut JSON
                if (licenseContent.StartsWith("{"))
                {
                    return JsonSerializer.Deserialize<LicenseContainer>(licenseContent);
                }
                else
                {
                    // Base64
                    byte[] bytes = Convert.FromBase64String(licenseContent);
                    string json = System.Text.Encoding.UTF8.GetString(bytes);
                    return JsonSerializer.Deserialize<LicenseContainer>(json);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Active la licence à partir du contenu signé RSA 2048 et inscrit le verrou d'utilisation.
        /// </summary>
        public bool ActivateLicense(string licenseContent, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                var container = TryParseLicenseContainer(licenseContent);
                // Both the payload and the signature must be non-empty before the signature is
                // checked.
                if (container == null || string.IsNullOrEmpty(container.LicenseDataJson) || string.IsNullOrEmpty(container.Signature))
                {
                    errorMessage = "Le format du fichier ou du code de licence est invalide.";
                    return false;
                }

                if (!CryptoHelper.VerifySignature(container.LicenseDataJson, container.Signature, PublicKeyXml))
                {
                    errorMessage = "La signature de la licence est invalide ou a été modifiée de force.";
                    return false;
                }

                // Vérifier si cette signature précise a déjà été consommée (Protection Anti-Reset)
                if (_state.UsedSignatures != null && _state.UsedSignatures.Contains(container.Signature))
                {
                    if (_state.ActiveLicense != null && _state.ActiveLicense.Signature == container.Signature)
                    {
                        // C'est la même licence déjà active ! On la ré-active (ex: correction d'horloge système erronée)
                        if (_state.IsFraudDetected && DateTime.UtcNow < _state.LastKnownUtcTime - TimeSpan.FromMinutes(15))
                        {
                            errorMessage = "L'horloge système est antérieure à la dernière date enregistrée. Veuillez remettre la date et l'heure exactes avant de réactiver.";
                            return false;
                        }

                        // On efface purement et simplement le drapeau de fraude en rétablissant l'horloge
                        _state.IsFraudDetected = false;
                        if (DateTime.UtcNow > _state.LastKnownUtcTime)
                        {
                            _state.LastKnownUtcTime = DateTime.UtcNow;
                        }
                        // On relie les données au cas où active license fût nulle
                        _state.ActiveLicense = new LicenseContainer { LicenseDataJson = container.LicenseDataJson, Signature = container.Signature };
                        SaveState();
                        return true;
                    }
                    else
                    {
                        errorMessage = "Cette clé de licence a déjà été activée et consommée sur cet appareil.";
                        return false;
                    }
                }

                // La signature n'a jamais été utilisée. Charger données
                var data = JsonSerializer.Deserialize<LicenseData>(container.LicenseDataJson);
                if (data == null)
                {
                    errorMessage = "Impossible de lire le contenu de la licence.";
                    return false;
                }

                // A new key is checked against the hardware before any state is changed, so a
                // rejected key leaves the current license untouched.
                if(!ValidateHardwareTolerance(data))
                {
                    errorMessage = "Cette licence est verrouillée pour une autre machine.";
                    return false;
                }
                // ActivationDate is taken from the signed data when present; otherwise it is the
                // moment of activation. Durations and grace periods in Status and DaysRemaining
                // are counted from this value.
                DateTime activation = data.ActivationDate ?? DateTime.UtcNow;

                // Inscrire le chronomètre officiel pour ce PC
                _state.ActivationDate = activation;
                if (DateTime.UtcNow > _state.LastKnownUtcTime)
                {
                    _state.LastKnownUtcTime = DateTime.UtcNow;
                }
                _state.IsFraudDetected = false;
                _state.ActiveLicense = new LicenseContainer
                {
                    LicenseDataJson = container.LicenseDataJson,
                    Signature = container.Signature
                };

                // Inscrire dans la liste des signatures consommées (protection Anti-Reset)
                if (_state.UsedSignatures == null) _state.UsedSignatures = new List<string>();
                // The signature is recorded as consumed, so activating the same key again goes
                // through the reuse branch above.
                if (!_state.UsedSignatures.Contains(container.Signature)) _state.UsedSignatures.Add(container.Signature);

                SaveState();
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Erreur d'activation : " + ex.Message;
                return false;
            }
        }

        private bool ValidateHardwareTolerance(LicenseData licenseData)
        {
            if (licenseData.HardwareComponents == null || licenseData.HardwareComponents.Count == 0)
            {
                // Rétrocompatibilité vieilles licences
                return string.Equals(licenseData.Hwid, _hwid, StringComparison.OrdinalIgnoreCase);
            }

            var currentComponents = HardwareIdTool.GetHardwareComponents();
            int matches = 0;

            // 1. Motherboard (Poids absolu)
            bool motherboardMatch = currentComponents.TryGetValue("motherboard", out var currM) &&
                                    licenseData.HardwareComponents.TryGetValue("motherboard", out var liceM) &&
                                    currM == liceM && !HardwareIdTool.IsGenericOrEmptyHash(currM);

            // 2. BIOS (Poids absolu)
            bool biosMatch = currentComponents.TryGetValue("bios", out var currB) &&
                             licenseData.HardwareComponents.TryGetValue("bios", out var liceB) &&
                             currB == liceB && !HardwareIdTool.IsGenericOrEmptyHash(currB);

            // Échec immédiat si aucun composant fondamental ne correspond
            if (!motherboardMatch && !biosMatch)
            {
                return false;
            }

            // 3. CPU
            if (currentComponents.TryGetValue("cpu", out var currC) &&
                licenseData.HardwareComponents.TryGetValue("cpu", out var liceC) &&
                currC == liceC && !HardwareIdTool.IsGenericOrEmptyHash(currC))
            {
                matches++;
            }

            // 4. Disk
            if (currentComponents.TryGetValue("disk", out var currD) &&
                licenseData.HardwareComponents.TryGetValue("disk", out var liceD) &&
                currD == liceD && !HardwareIdTool.IsGenericOrEmptyHash(currD))
            {
                matches++;
            }

            // 5. GUID Windows
            if (currentComponents.TryGetValue("guid", out var currG) &&
                licenseData.HardwareComponents.TryGetValue("guid", out var liceG) &&
                currG == liceG && !HardwareIdTool.IsGenericOrEmptyHash(currG))
            {
                matches++;
            }

            // Tolérance des changements matériels : Motherboard ou BIOS + au moins 2 composants sur 3 (CPU, disque, GUID)
            return matches >= 2;
        }
        private LicenseData? GetActiveLicenseData()
        {
            if (_state.ActiveLicense == null || string.IsNullOrEmpty(_state.ActiveLicense.LicenseDataJson) || string.IsNullOrEmpty(_state.ActiveLicense.Signature))
                return null;

            try
            {
                // The signature is verified on every read, so a state file whose license JSON was
                // edited yields null and the status becomes Unactivated.
                if (!CryptoHelper.VerifySignature(_state.ActiveLicense.LicenseDataJson, _state.ActiveLicense.Signature, PublicKeyXml))
                {
                    return null;
                }
                return JsonSerializer.Deserialize<LicenseData>(_state.ActiveLicense.LicenseDataJson);
            }
            catch
            {
                return null;
            }
        }

        private void LoadState()
        {
            try
            {
                if (File.Exists(_stateFilePath))
                {
                    string encrypted = File.ReadAllText(_stateFilePath);
                    // State is decrypted with the display HWID, so a state file copied from
                    // another machine falls into the catch and is reset.
                    string json = CryptoHelper.DecryptState(encrypted, _hwid);
                    var state = JsonSerializer.Deserialize<LicenseState>(json);
                    if (state != null)
                    {
                        _state = state;
                        // A state file without the "V2:" prefix is rewritten right after it loads,
                        // so the next save stores it in the current format.
                        if (!encrypted.StartsWith("V2:", StringComparison.Ordinal))
                        {
                            SaveState();
                        }
                        return;
                    }
                }
            }
            catch
            {
            }

            _state = new LicenseState
            {
                ActivationDate = null,
                LastKnownUtcTime = DateTime.UtcNow,
                IsFraudDetected = false,
                ActiveLicense = null,
                UsedSignatures = new List<string>()
            };
        }

        private void SaveState()
        {
            try
            {
                // Write failures are swallowed. The in-memory state stays current, but the changes
                // are lost on restart.
                string json = JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true });
                string encrypted = CryptoHelper.EncryptState(json, _hwid);
                File.WriteAllText(_stateFilePath, encrypted);
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Réinitialise la licence active et sa date d'activation, puis enregistre l'état.
        /// À utiliser lors de l'effacement d'une base de démonstration.
        /// </summary>
        public void DeleteActiveLicense()
        {
            // UsedSignatures is kept, so the deleted key cannot be activated again.
            _state.ActiveLicense = null;
            _state.ActivationDate = null;
            SaveState();
        }
    }
}
