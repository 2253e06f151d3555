/*
 * Models one node of a local folder tree that loads lazily. Each folder or drive node starts with
 * a single "..." placeholder child so the view can show an expander. GenisletAsync replaces that
 * placeholder with the real subdirectories on first expansion, reading the disk on a worker thread
 * and adding each child on the UI thread. The icon is chosen from the node kind.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace HizliFTP.App.ViewModels;

public partial class KlasorAgaciOgesiViewModel : ViewModelBase
{
    [ObservableProperty] private bool _genisletildi;
    [ObservableProperty] private bool _yukleniyor;

    public string Ad { get; }
    public string TamYol { get; }
    public AgacDugumTuru Tur { get; }
    public ObservableCollection<KlasorAgaciOgesiViewModel> AltOgeler { get; } = new();

    private readonly string _ozelIkon;

    public string Ikon => Tur switch
    {
        AgacDugumTuru.Surucu => "💿",
        AgacDugumTuru.Ozel => _ozelIkon,
        _ => "📁",
    };

    public Action<string>? SecildiCallback { get; set; }

    public KlasorAgaciOgesiViewModel(string ad, string tamYol,
        AgacDugumTuru tur = AgacDugumTuru.Klasor, string ozelIkon = "📁")
    {
        Ad = ad;
        TamYol = tamYol;
        Tur = tur;
        _ozelIkon = ozelIkon;

        // Files and placeholders get no placeholder child; otherwise every placeholder would
        // create another placeholder without end.
        if (tur != AgacDugumTuru.Dosya && tur != AgacDugumTuru.YukleniuorYer)
        {
            AltOgeler.Add(new KlasorAgaciOgesiViewModel("...", "", AgacDugumTuru.YukleniuorYer, "📁"));
        }
    }

    public async Task GenisletAsync(Action<string>? secildiCallback = null)
    {
        // Expansion runs at most once; later calls return at once after a success.
        if (Genisletildi) return;
        // A node with an empty path, such as a placeholder, is marked expanded with nothing
        // loaded.
        if (string.IsNullOrEmpty(TamYol))
        {
            Genisletildi = true;
            return;
        }

        Yukleniyor = true;
        try
        {
            // The placeholder is removed before loading, so after success only real subfolders
            // remain.
            AltOgeler.Clear();
            await Task.Run(() =>
            {
                try
                {
                    var tumYollar = Directory.GetDirectories(TamYol);
                    foreach (var yol in tumYollar)
                    {
                        var di = new DirectoryInfo(yol);
                        var alt = new KlasorAgaciOgesiViewModel(di.Name, di.FullName,
                            AgacDugumTuru.Klasor, "📁")
                        {
                            SecildiCallback = secildiCallback
                        };
                        // Each add is sent synchronously to the UI thread because the bound
                        // collection must change there. The child receives the callback passed in,
                        // not this node's SecildiCallback.
                        Avalonia.Threading.Dispatcher.UIThread.Invoke(() => AltOgeler.Add(alt));
                    }
                }
                catch
                {
                    // Okunamayan klasör: yer tutucu geri konur ve düğüm genişletilmiş sayılmaz,
                    // yeniden açılınca tekrar denenir; hata çağırana iletilir.
                    Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                        AltOgeler.Add(new KlasorAgaciOgesiViewModel("...", "", AgacDugumTuru.YukleniuorYer, "📁")));
                    throw;
                }
            });
            // This is reached only if the worker did not throw, so a failed read leaves the node
            // unexpanded.
            Genisletildi = true;
        }
        finally
        {
            Yukleniyor = false;
        }
    }
}
