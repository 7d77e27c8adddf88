/*
 * Entry point that runs Velopack's startup handling before creating and running the WPF App.
 * Before an uninstall, it asks whether to also remove the WoW addon and local data; only Yes
 * deletes them, and any exception is swallowed so the uninstall goes on.
 */
using System;
using System.Windows;
using Artisync.Services;
using Velopack;

namespace Artisync;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => OnUninstall())
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    private static void OnUninstall()
    {
        try
        {
            var result = System.Windows.MessageBox.Show(
                "Supprimer aussi l'addon WoW Artisync et tes donnees locales (token, configuration) ?\n\n"
                + "Oui : nettoyage complet.\n"
                + "Non : l'addon et tes donnees restent en place (reutilisables si tu reinstalles).",
                "Desinstallation d'Artisync",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            // The addon is removed before DeleteAll, because the WoW folder path comes from the
            // config that DeleteAll erases.
            var cfg = ConfigStore.Load();
            AddonDeployer.RemoveAddon(cfg.WowRetailFolder);
            ConfigStore.DeleteAll();
        }
        catch { }
    }
}
