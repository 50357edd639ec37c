using System.Windows;
using PhotoCore.Core;
using PhotoCore.Editor;

namespace PhotoCore.App
{
    public partial class App : Application
    {
        void App_Startup(object sender, StartupEventArgs e)
        {
            string[] args = e.Args;
            PhotoCoreApi.Configure(Path.Combine(AppContext.BaseDirectory, "assets"));

            // bez okna: ulozena alebo vstavana akcia nad obrazkami priecinka, vytvorene subory na stderr
            if (args.Length == 3 && args[0] == "--batch")
            {
                try
                {
                    var job = BatchAction.All().FirstOrDefault(a => a.Name == args[1]);
                    if (job is null) { Console.Error.WriteLine("neznama akcia: " + args[1]); Shutdown(1); return; }
                    var made = BatchExportDialog.RunHeadless(job, args[2]);
                    made.ForEach(Console.Error.WriteLine);
                    if (made.Count == 0) Console.Error.WriteLine("ziadne obrazky v " + args[2]);
                    Shutdown(made.Count == 0 ? 1 : 0);
                }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); Shutdown(1); }
                return;
            }

            // ulozeny dokument, potom sablona podla id; inak (aj pri neznamom id) dialog noveho dokumentu
            string? id = args.FirstOrDefault();
            Document? doc = id is null ? null : DocStore.Load(id) ?? (DocTemplates.Find(id) is { } t ? DocTemplates.Create(t) : null);
            // ShutdownMode is OnExplicitShutdown (App.xaml), so closing this dialog does not end the program.
            doc ??= NewDocumentDialog.Show(null!);
            if (doc is null) { Shutdown(); return; }
            // Samostatny editor (bez embeddedResultPath) je hlavne okno; "Spat do hubu" ho zavrie a tym skonci program.
            var editor = new EditorWindow(new Session(doc));
            MainWindow = editor;
            editor.Closed += (_, _) => Shutdown();
            editor.Show();
        }
    }
}
