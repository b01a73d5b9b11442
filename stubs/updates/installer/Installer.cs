// Stand-in for the BrinoRen installer (the product's own, not in this repo): it installs nothing and
// appends a line to $HOME/brinoren-update-installed.txt, so a run can see the update started it.
namespace BrinoRen.Installer;

internal static class Program
{
    private static void Main()
    {
        var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "brinoren-update-installed.txt");
        File.AppendAllText(log, $"{DateTime.Now:u} installer started: {typeof(Program).Assembly.Location}{Environment.NewLine}");
    }
}
