/*
 * Provides static helpers for Windows administration: checking and requesting administrator
 * rights, registering a scheduled task that runs at logon, and managing inbound firewall rules.
 * The task and firewall helpers both drive command-line tools (schtasks.exe and netsh.exe) through
 * Autostart.Run, which returns the exit code together with the combined output. A nonzero exit
 * code is treated as failure. Enable writes the task definition to a temporary XML file, registers
 * it and then deletes the file. Firewall.EnsureRules deletes the three named rules before adding
 * them again, so repeated calls replace the rules instead of stacking duplicates.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using Torvizo.Core.Common;

namespace Torvizo.App.Services;

/// <summary>Privilegi di amministratore del processo e riavvio con elevazione.</summary>
public static class Elevation
{
    public static bool IsElevated
    {
        get
        {
            using var id = WindowsIdentity.GetCurrent();
            // Under UAC, an administrator running with a filtered token is not reported as being
            // in the Administrators role, so this returns false until the process is really
            // elevated.
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Returns true as soon as the elevated copy has been launched, and false when the launch
    /// throws Win32Exception. This process keeps running either way, so leaving it is up to the
    /// caller.
    /// </summary>
    public static bool RestartElevated()
    {
        try
        {
            // The "runas" verb only works together with UseShellExecute, and it is what brings up
            // the UAC prompt.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--wait-previous") { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch (System.ComponentModel.Win32Exception) { return false; } // annullato
    }
}

public static class Autostart
{
    /// <summary>
    /// The same name is used to query, create and delete the task. If it changes, a task registered
    /// under the old name is no longer found.
    /// </summary>
    public const string TaskName = "Torvizo Backup Suite";
    /// <summary>Avvio automatico tramite attività pianificata all'accesso, con i privilegi più alti disponibili.</summary>
    public static bool IsEnabled() => Run("schtasks.exe", $"/Query /TN \"{TaskName}\"").ExitCode == 0;

    public static void Enable()
    {
        var exe = Environment.ProcessPath!;
        using var id = WindowsIdentity.GetCurrent();
        var user = id.Name;
        // The task fires only when this user logs on and passes --autostart. HighestAvailable runs
        // it elevated when the account is an administrator. IgnoreNew skips a second start while
        // one is running. PT0S removes the execution time limit.
        var xml =
            $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo><Description>Avvia Torvizo Backup Suite all'accesso.</Description></RegistrationInfo>
              <Triggers>
                <LogonTrigger><Enabled>true</Enabled><UserId>{Escape(user)}</UserId></LogonTrigger>
              </Triggers>
              <Principals>
                <Principal id="Author">
                  <UserId>{Escape(user)}</UserId>
                  <LogonType>InteractiveToken</LogonType>
                  <RunLevel>HighestAvailable</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <AllowHardTerminate>true</AllowHardTerminate>
                <StartWhenAvailable>true</StartWhenAvailable>
                <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>
                <AllowStartOnDemand>true</AllowStartOnDemand>
                <Enabled>true</Enabled>
                <Hidden>false</Hidden>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <Priority>7</Priority>
              </Settings>
              <Actions Context="Author">
                <Exec><Command>{Escape(exe)}</Command><Arguments>--autostart</Arguments></Exec>
              </Actions>
            </Task>
            """;
        // A GUID in the file name keeps concurrent calls from overwriting each other's temporary
        // file.
        var xmlFile = Path.Combine(Path.GetTempPath(), "torvizo-task-" + Guid.NewGuid().ToString("N") + ".xml");
        // Encoding.Unicode writes UTF-16 with a byte order mark, which matches the encoding
        // declared in the XML header.
        File.WriteAllText(xmlFile, xml, System.Text.Encoding.Unicode);
        // The finally block deletes the temporary file whether schtasks succeeds, fails or throws.
        // /F replaces a task that already exists under the same name.
        try
        {
            var (code, output) = Run("schtasks.exe", $"/Create /TN \"{TaskName}\" /XML \"{xmlFile}\" /F");
            if (code != 0) throw new InvalidOperationException("Impossibile creare l'attività pianificata: " + output.Trim());
            Log.Info("Avvio automatico attivato");
        }
        finally { File.Delete(xmlFile); }
    }

    public static void Disable()
    {
        var (code, output) = Run("schtasks.exe", $"/Delete /TN \"{TaskName}\" /F");
        // A failed delete is only an error if the task still exists. When the task was never
        // registered, /Delete fails, IsEnabled also returns false, and the method just logs.
        if (code != 0 && IsEnabled()) throw new InvalidOperationException("Impossibile rimuovere l'attività pianificata: " + output.Trim());
        Log.Info("Avvio automatico disattivato");
    }

    /// <summary>
    /// SecurityElement.Escape returns null for null input, so the fallback turns that into an empty
    /// string.
    /// </summary>
    private static string Escape(string s) => System.Security.SecurityElement.Escape(s) ?? "";

    /// <summary>
    /// Shared with Firewall. Output is all of stdout followed by all of stderr. WaitForExit comes
    /// after both reads so that ExitCode is valid.
    /// </summary>
    internal static (int ExitCode, string Output) Run(string exe, string args)
    {
        var info = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(info)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }
}

/// <summary>Regole firewall per i telefoni, a programma (servono i privilegi elevati).</summary>
public static class Firewall
{
    private const string RuleTcp = "Torvizo - Backup telefoni (TCP)";
    private const string RuleUdp = "Torvizo - Ricerca telefoni (UDP)";
    private const string RuleHttp = "Torvizo - Download app (HTTP)";

    /// <summary>
    /// Only the TCP rule is checked, so its presence stands for all three rules. netsh returns a
    /// nonzero code when no rule matches the name.
    /// </summary>
    public static bool RulesExist() => Autostart.Run("netsh.exe", $"advfirewall firewall show rule name=\"{RuleTcp}\"").ExitCode == 0;

    public static void EnsureRules(int tcpPort, int udpPort, int httpPort, bool includePublic)
    {
        // Deleting first means changed ports or profiles replace the old rules rather than adding
        // to them.
        RemoveRules();
        var exe = Environment.ProcessPath!;
        // The domain profile is never included. Public networks are added only when includePublic
        // is set.
        var profiles = includePublic ? "private,public" : "private";
        // Each rule admits inbound traffic on one port, and program= restricts it to this
        // executable.
        var add = (string name, string proto, int port) =>
        {
            var (code, output) = Autostart.Run("netsh.exe", $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol={proto} localport={port} " +
                $"profile={profiles} program=\"{exe}\" enable=yes");
            if (code != 0) throw new InvalidOperationException("Regola firewall non creata: " + output.Trim());
        };
        // The rules are created in order, and a failure throws. A throw on the UDP or HTTP rule
        // leaves the earlier rules in place.
        add(RuleTcp, "TCP", tcpPort);
        add(RuleUdp, "UDP", udpPort);
        add(RuleHttp, "TCP", httpPort);
        Log.Info("Regole firewall per i telefoni create (reti: " + profiles + ")");
    }

    public static void RemoveRules()
    {
        // Exit codes are ignored, so deleting a rule that does not exist is harmless.
        foreach (var rule in new[] { RuleTcp, RuleUdp, RuleHttp })
            Autostart.Run("netsh.exe", $"advfirewall firewall delete rule name=\"{rule}\"");
    }
}
