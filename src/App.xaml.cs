using System.IO;
using System.Threading;
using System.Windows;

namespace TalteLin;

public partial class App : Application
{
    // Un seul TalteLin à la fois : le relancer ne doit pas ouvrir une deuxième fenêtre.
    private static Mutex? instance;

    /// <summary>Un crash chez l'utilisateur : c'est souvent la seule trace qu'on a de ce qui s'est passé.</summary>
    private static string JournalErreurs => Path.Combine(Licence.Dossier, "erreurs.log");

    /// <summary>
    /// Maintenance and second-launch paths exit before any window exists; only the first
    /// interactive instance reaches Show.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += Erreur;                     // exception dans l'interface
        AppDomain.CurrentDomain.UnhandledException += (_, a)        // exception dans un thread
            => Noter(a.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, a)             // tâche lancée puis oubliée
            => { Noter(a.Exception); a.SetObserved(); };

        // L'entretien hebdomadaire (tâche planifiée) : on s'exécute invisibles, pas dans l'interface.
        if (e.Args.Contains("--entretien", StringComparer.OrdinalIgnoreCase))
        {
            // Maintenance exits before taking the mutex, so it can run while the interface is
            // open.
            try { Entretien.Executer(parTache: true); } catch (Exception x) { Noter(x); }
            Shutdown();
            return;
        }

        // Mono-instance : si TalteLin tourne déjà, on lui demande d'afficher sa fenêtre
        // et on s'en va. C'est comme ça qu'un deuxième lancement — icône, Démarrage Windows,
        // tâche — fait apparaître l'interface plutôt que d'en ouvrir une deuxième.
        instance = new Mutex(true, @"Local\TalteLin-Interface", out var premier);
        if (!premier)
        {
            try
            {
                // Throws if the first instance hasn't created the event yet; the catch then lets
                // this launch simply quit.
                using var signal = EventWaitHandle.OpenExisting(@"Local\TalteLin-Afficher");
                signal.Set();
            }
            catch { }
            Shutdown();
            return;
        }

        // Created only after owning the mutex. AutoReset lets each Set wake the waiting thread
        // exactly once.
        var afficher = new EventWaitHandle(false, EventResetMode.AutoReset,
                                           @"Local\TalteLin-Afficher");
        var w = new MainWindow();
        MainWindow = w;
        // Background, so this waiting thread never keeps the process alive; Invoke runs Montrer on
        // the UI thread.
        new Thread(() =>
        {
            while (afficher.WaitOne())
                w.Dispatcher.Invoke(() => w.Montrer());
        })
        { IsBackground = true }.Start();

        if (e.Args.Contains("--discret", StringComparer.OrdinalIgnoreCase))
        {
            // Lancé en douce : on reste en silence, sans afficher la fenêtre.
            if (!w.PeutResterDiscret) Shutdown();   // s'il ne peut pas rester discret, on s'arrête
            // Returning without Show keeps the window hidden; a later launch can still reveal it
            // through the event.
            return;
        }
        w.Show();
    }

    private void Erreur(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Noter(e.Exception);
        e.Handled = true;   // on garde l'app ouverte : TalteLin ne doit jamais tomber sur un clic
        MessageBox.Show(
            "Une erreur inattendue s'est produite. TalteLin continue de fonctionner.\n\n" +
            $"Détail : {e.Exception.Message}\n\n" +
            $"Si ça se reproduit, appelle-nous : l'erreur est notée dans {JournalErreurs}.",
            "TalteLin", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Note l'exception pour qu'on puisse renvoyer un journal qui veut dire quelque chose.</summary>
    private static void Noter(Exception? ex)
    {
        // A thread's exception object may not be an Exception; the cast then yields null and
        // nothing is logged.
        if (ex is null) return;
        try
        {
            Directory.CreateDirectory(Licence.Dossier);
            File.AppendAllText(JournalErreurs,
                $"===== {DateTime.Now:dd/MM/yyyy HH:mm:ss} · version {typeof(App).Assembly.GetName().Version}{Environment.NewLine}{ex}{Environment.NewLine}");
        }
        catch { }
    }
}
