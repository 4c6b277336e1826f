/*
 * Startup window that runs initialization on a worker thread once it has loaded, posting status
 * text for each step to the UI thread. The steps are loading settings, reading the full article
 * list from the inventory repository, starting the network server and starting the cloud sync
 * loop. An exception stops the remaining steps and shows a message, but startup still continues.
 * If no cloud connection code is stored, the authentication dialog must succeed or the application
 * shuts down. Otherwise the main window opens, replaces this one and becomes the window whose
 * closing ends the application.
 */
using System;
using System.Linq;
using System.Windows;
using BelviTec.Helpers;

namespace BelviTec.Views;

public partial class SplashScreenWindow : Window
{
    public SplashScreenWindow()
    {
        InitializeComponent();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Pré-chargement asynchrone des services
        await System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // Dispatcher.Invoke is required because txtStatus belongs to the UI thread, while
                // this lambda runs on a thread-pool thread.
                Dispatcher.Invoke(() => txtStatus.Text = "Chargement des paramètres...");
                SettingsService.Load();

                Dispatcher.Invoke(() => txtStatus.Text = "Connexion à la base de données et chargement du catalogue...");
                Dispatcher.Invoke(() => txtStatus.Text = "Indexation et préchauffage en mémoire...");
                // Préchauffage du singleton
                var articles = BelviTec.InventoryRepository.Instance.GetArticles().ToList();

                Dispatcher.Invoke(() => txtStatus.Text = "Lancement du serveur réseau...");
                BelviTec.Networking.BelviTecServer.Instance.Start();

                Dispatcher.Invoke(() => txtStatus.Text = "Connexion au Cloud en arrière-plan...");
                BelviTec.Networking.CloudSyncService.Instance.StartSyncLoop();
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => System.Windows.MessageBox.Show("Erreur lors de l'initialisation : " + ex.Message));
            }
        });

        try
        {
            // Explicit shutdown keeps closing the authentication dialog or this window during the
            // hand-over from ending the application before the main window has taken over.
            System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

            // Vérification de la connexion Cloud
            if (string.IsNullOrEmpty(SettingsService.Current.CloudConnectionCode))
            {
                var cloudAuth = new CloudAuthWindow();
                cloudAuth.ShowDialog();
                
                if (!cloudAuth.IsAuthenticated)
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
            }

            var main = new MainWindow();
            // Ouverture de la fenêtre principale
            main.Show();
            this.Close();
            
            // Une fois la fenêtre principale affichée, on restaure le mode de fermeture normal
            System.Windows.Application.Current.MainWindow = main;
            System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            
            main.Closed += (s, args) => System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Erreur lors de l'ouverture de la fenêtre principale :\n\n" + ex.Message + "\n\n" + ex.StackTrace,
                            "BelviTec - Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
