internal class Program
{
    private static async System.Threading.Tasks.Task Main(string[] args)
    {
        if (!LantaZo.ReleaseSettings.Configured)
        {
            System.Windows.Forms.MessageBox.Show("Test online nie jest jeszcze opublikowany. Ten bootstrap wymaga skonfigurowanego serwera HTTPS i klucza aktualizacji.", "LantaZo");
            return;
        }
        LantaZo.Updates updates = new LantaZo.Updates(LantaZo.Updates.UserRoot, "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAnCQws7j3H2Ylv+VCK94K\nclEoXL0m6dqeR0kySB0nfn4R+ZYoOU3Q1QsuTYPEORoX5eu/Ubw9VRGLcUzfchbl\nQJXUlxIbpnMepQTLkJcpC0xahizIM22Shg0M13PIMHHajP9jFXw40Rn1eicBVJ8s\nZOagGi9wxySsffdMTqDuCLpWX69WNt2t8OWMRMOJIKtuvg5kf490jWy/JcMiHJE9\n3cU9rE2POQiebR8uoTtzj5wKyCBxCEmz7Lnt2EUyldFaGTNOGfrKzariGK3VNqlw\nrMBtNqrJCoJBSxrNyPMj/PbCUDz/PsGIpz568uznRy2ZjX6lVSsCAyFRPKwyYGx5\nBy0ub7t4C6PAAnpFnzgYbeXUsR+iI6cP3OUDobOKP9RQ6z30IQ4jrwlHe63ApAIm\nvIuKJr57uWVeib5cJ72QTRl0a2mgVmXi/n/UazjR0BNOuX/3i3A8YT5aoOXk4AeV\nQ6CCroiZmGv7yhao9ZP452Pb922upsKPsNJs/seXaTypAgMBAAE=\n-----END PUBLIC KEY-----", "https://203.0.113.10", null);
        try
        {
            (LantaZo.Release, byte[]) r = await updates.Check("launcher", System.Threading.CancellationToken.None);
            await updates.Install(r.Item2, "launcher", null, System.Threading.CancellationToken.None);
        }
        catch { }
        try
        {
            LantaZo.Release values = updates.Current("launcher");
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
