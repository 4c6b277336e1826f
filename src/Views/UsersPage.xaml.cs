/*
 * Lists and manages agent accounts: it loads every User row into memory, filters it by a search
 * text and a role into the list shown, and drives a preview modal and an edit modal over that
 * list. Loading always ends in ApplyFilters, so each database write is followed by LoadUsers to
 * refresh both the counters and the list. Add and Edit both set _currentUser before ShowEditor
 * copies its fields into the form, and SaveUser copies the form back into that same object before
 * inserting or updating it. After a save or delete, the users set is marked dirty for the cloud
 * sync service and a snapshot push is started.
 */
using BelviTec.Helpers;
using BelviTec.Licensing;
using BelviTec.Models;
using BelviTec.Networking;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace BelviTec.Views
{
    public partial class UsersPage : UserControl
    {
        /// <summary>
        /// Every agent read from the database on the last LoadUsers call. The total, active and
        /// inactive counters are computed from this list, so they ignore the current filters.
        /// </summary>
        private List<User> _allUsers = new List<User>();
        /// <summary>
        /// Subset of _allUsers matching the search text and role filter. It is both the ItemsSource
        /// of the list and the set of rows written by the CSV export.
        /// </summary>
        private List<User> _filteredUsers = new List<User>();
        /// <summary>
        /// Object bound to the edit modal. It is either a fresh User created by AddUser_Click or
        /// the very User instance from the list, so SaveUser writes into that list item directly.
        /// </summary>
        private User? _currentUser;
        /// <summary>
        /// Agent last opened in the preview modal, kept so the modal's edit button can reopen it in
        /// the editor after the preview closes.
        /// </summary>
        private User? _previewUser;

        public UsersPage()
        {
            try
            {
                InitializeComponent();
                LoadUsers();
            }
            catch (Exception ex)
            {
                // Appends the inner exception's message when there is one, since initialization
                // failures often carry the useful detail one level down.
                string msg = ex.Message + (ex.InnerException != null ? "\nInner: " + ex.InnerException.Message : "");
                ModernMessageBoxHelper.Show("Erreur lors du chargement des agents :\n" + msg, "Erreur", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        private void LoadUsers()
        {
            try
            {
                List<User> users;
                // The shared database connection is read under the context's lock so another
                // thread cannot use it during the query.
                lock (DatabaseContext.SyncLock)
                {
                    users = DatabaseContext.Instance.Db.Table<User>().ToList();
                }
                
                _allUsers = users;
                // Filtering runs on every reload, so a refreshed list keeps whatever search text
                // and role are currently selected.
                ApplyFilters();
            }
            catch (Exception ex)
            {
                ModernMessageBoxHelper.Show("Erreur lors du chargement des utilisateurs : " + ex.Message, "Message", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        private void ApplyFilters()
        {
            // The null-conditional operators cover calls made before the named controls exist,
            // where the query then falls back to empty and nothing is filtered out.
            string query = TxtSearchAgent?.Text?.Trim().ToLowerInvariant() ?? string.Empty;
            // The role comes from the ComboBoxItem's displayed content. When there is no
            // selection, the value "Tous les rôles" is used, which turns the role test off.
            string selectedRole = (ComboRoleFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Tous les rôles";

            _filteredUsers = _allUsers.Where(u =>
            {
                // An empty query matches everyone. Otherwise name, username and email are compared
                // in lower case, while the phone is searched as is, so a query such as "06"
                // matches any phone number containing those digits.
                bool matchesQuery = string.IsNullOrEmpty(query) ||
                                    (u.FullName?.ToLowerInvariant().Contains(query) ?? false) ||
                                    (u.UserName?.ToLowerInvariant().Contains(query) ?? false) ||
                                    (u.DisplayEmail?.ToLowerInvariant().Contains(query) ?? false) ||
                                    (u.DisplayPhone?.Contains(query) ?? false);

                // Role matching ignores case, so a combo entry "Vendeur" would still match a
                // stored "VENDEUR".
                bool matchesRole = selectedRole == "Tous les rôles" ||
                                   string.Equals(u.Role, selectedRole, StringComparison.OrdinalIgnoreCase);

                return matchesQuery && matchesRole;
            }).ToList();

            // Mettre à jour les statistiques de la carte Gestion d'Agents
            int total = _allUsers.Count;
            // Active and inactive always add up to the total because both are counted over the
            // full list.
            int active = _allUsers.Count(u => u.IsActive);
            int inactive = _allUsers.Count(u => !u.IsActive);

            if (TxtTotalAgents != null) TxtTotalAgents.Text = total.ToString();
            if (TxtActiveAgents != null) TxtActiveAgents.Text = active.ToString();
            if (TxtInactiveAgents != null) TxtInactiveAgents.Text = inactive.ToString();

            // With 10 agents stored and 3 matching the filter, the label reads "Affichage 1 à 3
            // sur 10 agents". The first number is always 1 because every filtered row is shown at
            // once.
            int currentCount = _filteredUsers.Count;
            if (TxtPaginationInfo != null)
            {
                TxtPaginationInfo.Text = $"Affichage 1 à {currentCount} sur {total} agents";
            }

            if (ListUsers != null)
            {
                // The source is cleared first because assigning the same List instance again would
                // not make the ListBox rebuild its items.
                ListUsers.ItemsSource = null;
                ListUsers.ItemsSource = _filteredUsers;
            }
        }

        private void TxtSearchAgent_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void ComboRoleFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void PrevPage_Click(object sender, RoutedEventArgs e)
        {
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ExportList_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The suggested file name embeds the current date in yyyyMMdd form.
                var dialog = new SaveFileDialog
                {
                    Filter = "Fichier CSV (*.csv)|*.csv",
                    FileName = $"agents_belvitec_{DateTime.Now:yyyyMMdd}.csv",
                    Title = "Exporter la liste des agents"
                };

                if (dialog.ShowDialog() == true)
                {
                    StringBuilder csv = new StringBuilder();
                    // Fields are separated by semicolons, and values are written unquoted in the
                    // same column order as this header.
                    csv.AppendLine("ID;Nom Complet;Identifiant;Email;Telephone;Role;Statut;Date Creation");
                    // Only the rows that pass the current filter are exported, not the whole
                    // table.
                    foreach (var u in _filteredUsers)
                    {
                        csv.AppendLine($"{u.Id};{u.FullName};{u.UserName};{u.DisplayEmail};{u.DisplayPhone};{u.Role};{u.StatusText};{u.CreatedAt:yyyy-MM-dd HH:mm}");
                    }
                    // The file is written as UTF-8 so accented names and headers keep their
                    // characters.
                    System.IO.File.WriteAllText(dialog.FileName, csv.ToString(), Encoding.UTF8);
                    ModernMessageBoxHelper.Show("La liste des agents a été exportée avec succès.", "Export Réussi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                ModernMessageBoxHelper.Show("Erreur lors de l'export : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PreviewUser_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the list item it belongs to, and that item identifies
            // which agent to show.
            if (sender is FrameworkElement el && el.DataContext is User user)
            {
                _previewUser = user;
                
                // Remplir le modal de visualisation
                PreviewFullName.Text = user.FullName;
                PreviewRoleBadge.Text = user.Role;
                PreviewStatus.Text = user.StatusText;

                PreviewDetailName.Text = user.FullName;
                PreviewDetailUsername.Text = user.UserName;
                PreviewDetailEmail.Text = user.DisplayEmail;
                PreviewDetailPhone.Text = user.DisplayPhone;
                PreviewDetailRole.Text = user.Role;
                // Last activity is shown as date and time joined by " à ", and the creation date
                // uses a long month name such as "12 mars 2024" under the current culture.
                PreviewDetailLastLogin.Text = user.LastActivityDateDisplay + " à " + user.LastActivityTimeDisplay;
                PreviewDetailCreatedAt.Text = user.CreatedAt.ToString("dd MMMM yyyy");

                ModalPreviewOverlay.Visibility = Visibility.Visible;
            }
        }

        private void ClosePreview_Click(object sender, RoutedEventArgs e)
        {
            ModalPreviewOverlay.Visibility = Visibility.Collapsed;
        }

        private void EditFromPreview_Click(object sender, RoutedEventArgs e)
        {
            // The preview is closed before the editor opens, so the two overlays are never visible
            // together.
            ClosePreview_Click(sender, e);
            if (_previewUser != null)
            {
                EditAgent(_previewUser);
            }
        }

        // CRUD Modal
        private void AddUser_Click(object sender, RoutedEventArgs e)
        {
            // A new agent defaults to the VENDEUR role, PIN "0000" and active status. It has no
            // database row until SaveUser inserts it.
            _currentUser = new User
            {
                Role = "VENDEUR",
                PinCode = "0000",
                IsActive = true
            };
            TxtEditorTitle.Text = "Nouvel Agent";
            ShowEditor();
        }

        private void EditUser_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement el && el.DataContext is User user)
            {
                EditAgent(user);
            }
        }

        /// <summary>
        /// Opens the editor on an existing agent. Only a Super Admin may edit a Super Admin account.
        /// </summary>
        private void EditAgent(User user)
        {
            // When no user is logged in (CurrentUser is null), the role restriction below is
            // skipped entirely.
            var current = MainWindow.CurrentUser;
            if (current != null && current.Role != "SUPER ADMIN")
            {
                // The account named "suppra" is protected even if its stored role is not SUPER
                // ADMIN.
                if (user.Role == "SUPER ADMIN" || user.UserName == "suppra")
                {
                    ModernMessageBoxHelper.Show("Vous n'avez pas les droits nécessaires pour modifier un compte Super Administrateur.", "Accès Refusé", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            
            _currentUser = user;
            TxtEditorTitle.Text = "Édition de l'Agent";
            ShowEditor();
        }

        private void ShowEditor()
        {
            // Guards against opening the editor without a target, because every field below reads
            // from _currentUser.
            if (_currentUser == null) return;

            EditFullName.Text = _currentUser.FullName;
            EditUserName.Text = _currentUser.UserName;
            // EditRole's index follows the combo's item order: GÉRANT is 1, SUPER ADMIN is 2,
            // MAGASINIER is 3, and any other role, including VENDEUR, falls to 0.
            EditPin.Text = _currentUser.PinCode;
            EditEmail.Text = _currentUser.Email;
            EditPhone.Text = _currentUser.Phone;

            // Rôle
            EditRole.SelectedIndex = _currentUser.Role switch
            {
                "GÉRANT" => 1,
                "SUPER ADMIN" => 2,
                "MAGASINIER" => 3,
                _ => 0
            };

            // Statut
            EditStatus.SelectedIndex = !_currentUser.IsActive ? 1 : 0;

            // Permissions
            CheckAddSearch.IsChecked = _currentUser.CanAddSearchProducts;
            CheckSell.IsChecked = _currentUser.CanSell;
            CheckModify.IsChecked = _currentUser.CanModifyProducts;
            CheckAdmin.IsChecked = _currentUser.IsAdmin;

            // Cancelling only hides this overlay. Nothing is written to _currentUser until
            // SaveUser runs.
            ModalEditOverlay.Visibility = Visibility.Visible;
        }

        private void CancelEdit_Click(object sender, RoutedEventArgs e)
        {
            ModalEditOverlay.Visibility = Visibility.Collapsed;
        }

        private void SaveUser_Click(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null) return;

            // This validation runs before any field is copied, so a rejected save leaves
            // _currentUser unchanged.
            if (string.IsNullOrWhiteSpace(EditFullName.Text) || string.IsNullOrWhiteSpace(EditUserName.Text))
            {
                ModernMessageBoxHelper.Show("Le nom complet et l'identifiant sont obligatoires.", "Champs requis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var currentAgent = MainWindow.CurrentUser;
            string selectedRole = (EditRole.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "VENDEUR";
            // This check also runs before any field is copied, so a refused role change leaves the
            // object untouched.
            if (currentAgent != null && currentAgent.Role != "SUPER ADMIN" && selectedRole == "SUPER ADMIN")
            {
                ModernMessageBoxHelper.Show("Vous n'avez pas les droits nécessaires pour attribuer le rôle Super Administrateur.", "Accès Refusé", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _currentUser.FullName = EditFullName.Text.Trim();
            _currentUser.UserName = EditUserName.Text.Trim();
            // A blank PIN field is saved as "1234", which differs from the "0000" given to new
            // agents.
            _currentUser.PinCode = !string.IsNullOrWhiteSpace(EditPin.Text) ? EditPin.Text.Trim() : "1234";
            _currentUser.Email = EditEmail.Text.Trim();
            _currentUser.Phone = EditPhone.Text.Trim();

            _currentUser.Role = selectedRole;
            // Index 0 of the status combo means active, matching the mapping used in ShowEditor.
            _currentUser.IsActive = EditStatus.SelectedIndex == 0;

            _currentUser.CanAddSearchProducts = CheckAddSearch.IsChecked ?? false;
            _currentUser.CanSell = CheckSell.IsChecked ?? false;
            _currentUser.CanModifyProducts = CheckModify.IsChecked ?? false;
            _currentUser.IsAdmin = CheckAdmin.IsChecked ?? false;

            // Enregistrer
            var existing = DatabaseContext.Instance.Db.Table<User>().FirstOrDefault(u => u.Id == _currentUser.Id);
            // When no row with this Id exists, the object is treated as new and inserted.
            // Otherwise the existing row is updated.
            if (string.IsNullOrEmpty(existing?.Id))
            {
                int maxAgents = LicensingService.Instance.MaxAgentsLimit;
                int currentCount = DatabaseContext.Instance.Db.Table<User>().Count();
                // The licence limit applies to inserts only. With MaxAgentsLimit 3 and 3 stored
                // rows, adding a fourth is refused, while editing any of the three still works.
                if (currentCount >= maxAgents)
                {
                    ModernMessageBoxHelper.Show($"Sans licence active valide, l'application est limitée à {maxAgents} agents maximum en mode démonstration.\n\nVeuillez activer votre licence pour ajouter des agents en illimité.", "Licence Requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                DatabaseContext.Instance.Db.Insert(_currentUser);
            }
            else
            {
                DatabaseContext.Instance.Db.Update(_currentUser);
            }

            // The list is reloaded from the database instead of being patched in memory, so
            // counters and filters are recomputed from stored data.
            LoadUsers();
            // The users set is marked dirty before the snapshot push is started, so the sync
            // service knows this data changed.
            CloudSyncService.MarkUsersDirty();
            CloudSyncService.Instance.PushUsersSnapshotAsync(true);
            // The editor is closed through the cancel handler, which only hides the edit overlay.
            CancelEdit_Click(this, new RoutedEventArgs());
            ModernMessageBoxHelper.Show("Compte agent enregistré avec succès.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void DeleteUser_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement el && el.DataContext is User user)
            {
                var current = MainWindow.CurrentUser;
                // The "suppra" account can never be deleted, whoever is logged in.
                if (user.UserName == "suppra")
                {
                    ModernMessageBoxHelper.Show("Le compte Super Administrateur principal ne peut pas être supprimé.", "Action Interdite", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Other Super Admins can only be deleted by a logged-in SUPER ADMIN, or when no
                // one is logged in.
                if (current != null && current.Role != "SUPER ADMIN" && user.Role == "SUPER ADMIN")
                {
                    ModernMessageBoxHelper.Show("Vous n'avez pas les droits pour supprimer un Super Administrateur.", "Accès Refusé", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only an explicit Yes deletes. Any other answer leaves the agent in place.
                var result = ModernMessageBoxHelper.Show("Voulez-vous vraiment supprimer l'agent " + user.FullName + " ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // The row is deleted through the User object bound to the clicked item. The
                    // list and cloud sync are then refreshed the same way as after a save.
                    DatabaseContext.Instance.Db.Delete(user);
                    LoadUsers();
                    CloudSyncService.MarkUsersDirty();
                    CloudSyncService.Instance.PushUsersSnapshotAsync(true);
                }
            }
        }
    }
}
