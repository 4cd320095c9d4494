using Torvizo.Core.Common;

namespace Torvizo.Core.Licensing;

public sealed class LicenseStatus
{
    public LicenseKind Kind { get; init; }
    public int DaysLeft { get; init; }
    public string Edition { get; init; } = "";
    public string Message { get; init; } = "";
    public LicenseData? Data { get; init; }
    public IReadOnlySet<Module> Modules { get; init; } = LicenseService.FreeModules;
    public DateTime? ExpiresUtc { get; init; }
}

/// <summary>La chiave sta in &lt;Root&gt;/license.lic.</summary>
public sealed class LicenseService
{
    public static IReadOnlySet<Module> FreeModules { get; } = new HashSet<Module> { Module.Backup };

    private readonly string _file;
    private string? _key;
    private LicenseData? _data;
    private string? _problem;

    public LicenseService(AppPaths paths)
    {
        _file = Path.Combine(paths.Root, "license.lic");
        if (!File.Exists(_file)) return;
        try { Load(File.ReadAllText(_file).Trim()); }
        catch (InvalidOperationException e)
        {
            _problem = e.Message;
            Log.Warn("Licenza salvata non valida su questo PC: " + e.Message);
        }
    }

    public event Action? LicenseChanged;

    /// <summary>Anche scaduta: il server può rinnovarla.</summary>
    public string? CurrentKey => _key;

    public LicenseStatus Status
    {
        get
        {
            var d = _data;
            if (d is null)
                return new LicenseStatus
                {
                    Kind = LicenseKind.Free, Edition = "Gratuita",
                    Message = (_problem is null ? "" : "La licenza salvata non è valida: " + _problem + " ") +
                              "Edizione gratuita: backup e ripristino dei file. Attiva una licenza per le altre funzioni.",
                };
            var now = DateTime.UtcNow;
            if (d.ExpiresUtc <= now)
                return new LicenseStatus
                {
                    Kind = LicenseKind.Expired, Edition = d.Edition, Data = d, ExpiresUtc = d.ExpiresUtc,
                    Message = $"La licenza è scaduta il {d.ExpiresUtc.Value.ToLocalTime():dd/MM/yyyy}: restano disponibili backup e ripristino dei file.",
                };
            var days = d.ExpiresUtc is { } e ? (int)Math.Ceiling((e - now).TotalDays) : 0;
            var trial = d.Kind == LicenseKind.Trial;
            return new LicenseStatus
            {
                Kind = trial ? LicenseKind.Trial : LicenseKind.Licensed, Edition = d.Edition, Data = d,
                ExpiresUtc = d.ExpiresUtc, DaysLeft = days,
                Modules = new HashSet<Module>(FreeModules.Concat(d.Modules)),
                Message = trial ? $"Periodo di prova: {days} giorni rimasti."
                    : $"Licenza {d.Edition} intestata a {d.Customer}, " +
                      (d.ExpiresUtc is { } x ? $"valida fino al {x.ToLocalTime():dd/MM/yyyy}." : "perpetua."),
            };
        }
    }

    public bool IsEnabled(Module module) => Status.Modules.Contains(module);

    public void Activate(string key)
    {
        key = key.Trim();
        LicenseCodec.Verify(key);
        File.WriteAllText(_file, key);
        Load(key);
        _problem = null;
        Log.Info("Licenza attivata: " + Status.Message);
        LicenseChanged?.Invoke();
    }

    public async Task ActivateAsync(string key, LicenseServer server)
    {
        key = key.Trim();
        LicenseCodec.Verify(key);
        await server.ActivateAsync(key, LicenseCodec.CurrentMachineId());
        Activate(key);
    }

    public void Deactivate()
    {
        File.Delete(_file);
        (_key, _data, _problem) = (null, null, null);
        LicenseChanged?.Invoke();
    }

    private void Load(string key) => (_data, _key) = (LicenseCodec.Decode(key), key);
}
