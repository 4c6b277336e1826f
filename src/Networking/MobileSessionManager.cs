/*
 * Keeps an in-memory, process-wide record of the single mobile device each user is signed in on,
 * so a second device is refused while the first is still active. Registration first purges
 * sessions whose last heartbeat is five minutes old or more. It then admits the caller if it is
 * the same device, a new user, or a user whose other device has gone quiet. Heartbeat keeps a
 * session alive and UnregisterSession ends it, both only for the device that holds it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace BelviTec.Networking
{
    public class MobileSessionInfo
    {
        public string UserId { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public DateTime ConnectedAtUtc { get; set; } = DateTime.UtcNow;
        public DateTime LastHeartbeatUtc { get; set; } = DateTime.UtcNow;
    }

    public static class MobileSessionManager
    {
        /// <summary>
        /// Keyed by user id with the default case-sensitive comparer, while device ids are compared
        /// ignoring case; contents are lost when the process ends.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MobileSessionInfo> _activeSessions = new();
        private static readonly TimeSpan SessionTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Tente d'enregistrer ou de mettre à jour une session mobile pour un agent. 
        /// Empêche la connexion simultanée sur deux appareils différents.
        /// </summary>
        public static (bool Success, string ErrorMessage) TryRegisterSession(string userId, string userName, string deviceId, string deviceName)
        {
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(deviceId))
            {
                return (false, "Identifiant utilisateur ou appareil invalide.");
            }

            // Purging first also removes stale entries of other users, and this is the only place
            // that purge happens.
            CleanExpiredSessions();

            if (_activeSessions.TryGetValue(userId, out var existingSession))
            {
                // A reconnect from the same device refreshes the heartbeat and device name but
                // keeps the original ConnectedAtUtc; the error message is null on success.
                if (string.Equals(existingSession.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    existingSession.LastHeartbeatUtc = DateTime.UtcNow;
                    existingSession.DeviceName = deviceName;
                    return (true, null);
                }
                else
                {
                    // For example, a rival device last seen 3 minutes ago blocks the login. One
                    // seen 6 minutes ago is already gone after the purge, so the new device takes
                    // the slot.
                    var elapsed = DateTime.UtcNow - existingSession.LastHeartbeatUtc;
                    if (elapsed < SessionTimeout)
                    {
                        var otherDeviceName = string.IsNullOrWhiteSpace(existingSession.DeviceName) ? "un autre smartphone" : existingSession.DeviceName;
                        return (false, $"Cet agent est déjà connecté sur un autre appareil mobile ({otherDeviceName}). Veuillez vous déconnecter de l'autre appareil pour continuer.");
                    }
                }
            }

            var newSession = new MobileSessionInfo
            {
                UserId = userId,
                UserName = userName,
                DeviceId = deviceId,
                DeviceName = deviceName,
                ConnectedAtUtc = DateTime.UtcNow,
                LastHeartbeatUtc = DateTime.UtcNow
            };

            _activeSessions[userId] = newSession;
            return (true, null);
        }

        public static bool Heartbeat(string userId, string deviceId)
        {
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(deviceId))
            {
                return false;
            }

            // Does not create a session or check expiry, so an unknown user must register again,
            // and an entry past the timeout but not yet purged is revived.
            if (_activeSessions.TryGetValue(userId, out var session) &&
                string.Equals(session.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                session.LastHeartbeatUtc = DateTime.UtcNow;
                return true;
            }
            return false;
        }

        public static void UnregisterSession(string userId, string deviceId)
        {
            if (string.IsNullOrWhiteSpace(userId)) return;

            if (_activeSessions.TryGetValue(userId, out var session) &&
                string.Equals(session.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                _activeSessions.TryRemove(userId, out _);
            }
        }

        private static void CleanExpiredSessions()
        {
            var now = DateTime.UtcNow;
            var expiredKeys = _activeSessions
                .Where(kv => (now - kv.Value.LastHeartbeatUtc) >= SessionTimeout)
                .Select(kv => kv.Key)
                .ToList();

            foreach (var key in expiredKeys)
            {
                _activeSessions.TryRemove(key, out _);
            }
        }
    }
}
