namespace HizliFTP.Core.Services;

/// <summary>
/// Log satırlarını saatleriyle saklar; her eklemede LogEklendi yayınlanır. Her iş parçacığından çağrılabilir.
/// </summary>
public class LogServisi : ILogServisi
{
    private readonly List<string> _satirlar = new();
    private readonly object _kilit = new();

    public event EventHandler<string>? LogEklendi;

    public IReadOnlyList<string> Satirlar
    {
        get { lock (_kilit) return _satirlar.ToList(); }
    }

    public void Ekle(string mesaj)
    {
        var satir = $"[{DateTime.Now:HH:mm:ss}] {mesaj}";
        lock (_kilit) _satirlar.Add(satir);
        LogEklendi?.Invoke(this, satir);
    }

    public void Hata(string mesaj) => Ekle(mesaj);
}
