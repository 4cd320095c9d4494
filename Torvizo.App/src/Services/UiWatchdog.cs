/*
 * Detects a stalled UI thread with a heartbeat. Every 2 seconds a background thread posts a small
 * callback to the dispatcher that stamps lastPong with the current tick count, then measures how
 * long ago the last stamp landed. When the gap passes 30 seconds, it logs once per stall and
 * writes a process minidump, but at most one dump per call to Start. Once the gap drops below 5
 * seconds it logs the recovery. Gaps between 5 and 30 seconds leave the state unchanged, so a
 * borderline stall does not flip back and forth.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32.SafeHandles;
using Torvizo.Core.Common;

namespace Torvizo.App.Services;

/// <summary>
/// Verifica che l'interfaccia risponda ancora: se il thread resta bloccato oltre il limite registra l'errore
/// e scrive una sola volta un dump del processo nella cartella indicata.
/// </summary>
public static class UiWatchdog
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);

    /// <param name="dispatcher">Dispatcher dell'interfaccia.</param>
    /// <param name="dumpDir">Directory dei dump (tipicamente la stessa dei log).</param>
    public static void Start(Dispatcher dispatcher, string dumpDir)
    {
        // Captured by both lambdas. It is written on the UI thread and read on the watchdog
        // thread, hence Interlocked.
        long lastPong = Environment.TickCount64;
        // A background thread never keeps the process alive. Above-normal priority lets it keep
        // running while the machine is busy.
        var thread = new Thread(() =>
        {
            var blocked = false;
            var dumped = false;
            while (true)
            {
                Thread.Sleep(2000);
                // The gap is measured right after posting, so a healthy UI still shows about 2 s
                // from the previous stamp. Example: last stamp at tick 100000 and now 131000 gives
                // 31 s, which is over the limit and is reported once.
                _ = dispatcher.BeginInvoke(DispatcherPriority.Normal, new Func<long>(() => Interlocked.Exchange(ref lastPong, Environment.TickCount64)));
                var unanswered = TimeSpan.FromMilliseconds(Environment.TickCount64 - Interlocked.Read(ref lastPong));
                if (unanswered > Limit && !blocked)
                {
                    blocked = true;
                    Log.Error($"L'interfaccia non risponde da {unanswered.TotalSeconds:0} secondi");
                    // dumped is never reset, so later stalls are logged but produce no further
                    // dumps.
                    if (!dumped) { dumped = true; WriteDump(dumpDir); }
                }
                else if (unanswered < TimeSpan.FromSeconds(5) && blocked)
                {
                    blocked = false;
                    Log.Info("L'interfaccia risponde di nuovo");
                }
            }
        }) { IsBackground = true, Name = "Torvizo.UiWatchdog", Priority = ThreadPriority.AboveNormal };
        thread.Start();
    }

    /// <summary>
    /// SetLastError lets the failure path read the Win32 error through Marshal.GetLastPInvokeError.
    /// </summary>
    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(nint hProcess, uint processId, SafeFileHandle hFile, uint dumpType, nint exceptionParam, nint userStreamParam, nint callbackParam);

    private static void WriteDump(string dir)
    {
        // The name carries a local timestamp.
        var file = Path.Combine(dir, $"torvizo-blocco-{DateTime.Now:yyyyMMdd-HHmmss}.dmp");
        // Every exception ends in a warning, so a failed dump never stops the watchdog loop.
        try
        {
            using var process = Process.GetCurrentProcess();
            bool ok;
            // The stream is closed before the file size is read or the file is deleted.
            using (var stream = new FileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                // dumpType 0x1A25: segmenti dati, handle, moduli scaricati, memoria privata, informazioni sulla memoria e sui thread
                ok = MiniDumpWriteDump(process.Handle, (uint)process.Id, stream.SafeFileHandle, 0x0001 | 0x0004 | 0x0020 | 0x0200 | 0x0800 | 0x1000, 0, 0, 0);
            }
            if (ok) Log.Info($"Dump del blocco salvato: {file} ({Fmt.Bytes(new FileInfo(file).Length)})");
            else
            {
                Log.Warn($"Dump non riuscito (errore {Marshal.GetLastPInvokeError()})");
                // A failed dump leaves no partial file behind.
                File.Delete(file);
            }
        }
        catch (Exception e) { Log.Warn("Dump non riuscito: " + e.Message); }
    }
}
