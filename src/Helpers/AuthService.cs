/*
 * Keeps user accounts and an activity log in memory behind a lazily created shared instance.
 * Authenticate checks credentials against the seeded accounts, LogAction appends entries, and
 * GetLogs returns them newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelviTec.Models;

namespace BelviTec.Helpers
{
    public class AuthService
    {
        private static AuthService _instance;
        public static AuthService Instance
        {
            // The first access creates the instance and later accesses reuse it. The constructor
            // is public, so any other instance has its own separate users and logs.
            get { return _instance ?? (_instance = new AuthService()); }
        }

        private readonly List<User> _users = new List<User>();
        private readonly List<ActivityLog> _logs = new List<ActivityLog>();

        public AuthService()
        {
            // Comptes par défaut, avec un mot de passe aléatoire propre à chaque instance
            _users.Add(new User { UserName = "admin", Password = Guid.NewGuid().ToString("N"), Role = "GERANT", FullName = "Administrateur" });
            _users.Add(new User { UserName = "vendeur1", Password = Guid.NewGuid().ToString("N"), Role = "VENDEUR", FullName = "Vendeur Boutique" });
        }

        public User Authenticate(string username, string password)
        {
            // Uses exact, case-sensitive string equality on both fields and returns null when
            // nothing matches.
            return _users.FirstOrDefault(u => u.UserName == username && u.Password == password);
        }

        public void LogAction(string username, string role, string action, string device, string ip, string details)
        {
            var log = new ActivityLog { UserName = username, Role = role, Action = action, DeviceName = device, IpAddress = ip, Details = details };
            _logs.Add(log);
        }

        public List<ActivityLog> GetLogs()
        {
            // Builds a new list, so callers can reorder it without touching _logs. The sort is
            // stable, so entries with equal timestamps keep their insertion order.
            return _logs.OrderByDescending(l => l.Timestamp).ToList();
        }
    }
}
