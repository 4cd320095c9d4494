namespace Torvizo.Core.Common;

public sealed class AppPaths
{
    public AppPaths(string root, string? logsDir = null)
    {
        Root = root;
        // Logs default to a subfolder of the root.
        LogsDir = logsDir ?? Path.Combine(root, "Logs");
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(LogsDir);
        // Logging goes to the file only once its folder exists.
        Log.SetFile(AppLogFile);
    }

    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torvizo");

    public string Root { get; }
    public string LogsDir { get; }
    public string AppLogFile => Path.Combine(LogsDir, "torvizo.log");
    public string JobsFile => Path.Combine(Root, "jobs.json");
}
