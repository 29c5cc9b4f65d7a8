/// <summary>
/// Starts the launcher: if release settings are configured, it tries to update the "launcher"
/// release, then runs the installed launcher executable and shows a message box on failure.
/// </summary>
internal class Program
{
    private static async System.Threading.Tasks.Task Main(string[] args)
    {
        if (!LantaZo.ReleaseSettings.Configured)
        {
            System.Windows.Forms.MessageBox.Show("Test online nie jest jeszcze opublikowany. Ten bootstrap wymaga skonfigurowanego serwera HTTPS i klucza aktualizacji.", "LantaZo");
            return;
        }
        var updates = new LantaZo.Updates(LantaZo.Updates.UserRoot, LantaZo.ReleaseSettings.PublicKey, LantaZo.ReleaseSettings.Origin);
        try
        {
            var latest = await updates.Check("launcher", System.Threading.CancellationToken.None);
            await updates.Install(latest.Envelope, "launcher", null, System.Threading.CancellationToken.None);
        }
        catch { }
        // Errors from the check or install are swallowed, so startup still runs whatever release
        // is already installed.
        try
        {
            LantaZo.Release values = updates.Current("launcher");
            // A missing release or a missing executable file becomes an IOException, so the catch
            // below shows one error message.
            if (values is null || !System.IO.File.Exists(updates.Executable(values)))
                throw new System.IO.IOException();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updates.Executable(values))
            {
                UseShellExecute = false,
                WorkingDirectory = System.IO.Path.GetDirectoryName(updates.Executable(values))!
            });
        }
        catch
        {
            System.Windows.Forms.MessageBox.Show("Launcher jest niedostępny lub uszkodzony. Sprawdź połączenie i spróbuj ponownie.", "LantaZo");
        }
    }
}
