/*
 * Holds scheduled folder-sync tasks and runs each one at most once a day, near its target time.
 * GorevEkle checks the entered folders and time, adds a task, and starts a one-minute
 * DispatcherTimer the first time it is called. Each tick calls GorevleriKontrolEtAsync, which does
 * nothing until ProtokolAyarla has supplied a protocol. Once a protocol is set, it compares the
 * local and remote folders through SenkronizasyonServisi, pushes local changes to the remote side,
 * and records the outcome on the task.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HizliFTP.Core.Protocols;
using HizliFTP.Core.Services;

namespace HizliFTP.App.ViewModels
{
    public partial class ZamanlayiciViewModel : ViewModelBase
    {
        private readonly SenkronizasyonServisi _senkronServis;
        private DispatcherTimer? _kontrol;
        private ITransferProtocol? _protokol;

        [ObservableProperty]
        private bool _acik;

        [ObservableProperty]
        private string _yerelKlasor;

        [ObservableProperty]
        private string _uzakKlasor;

        [ObservableProperty]
        private string _zamanDegeri;

        [ObservableProperty]
        private bool _gorevAktif;

        [ObservableProperty]
        private string _sonCalisma;

        [ObservableProperty]
        private string _durumMetni;

        public ObservableCollection<ZamanlayiciGorevViewModel> Gorevler { get; }

        public ZamanlayiciViewModel()
        {
            _senkronServis = new SenkronizasyonServisi();
            _yerelKlasor = string.Empty;
            _uzakKlasor = string.Empty;
            // Defaults the time field to one hour ahead, so at 13:20 it shows "14:20".
            _zamanDegeri = DateTime.Now.AddHours(1).ToString("HH:mm");
            _sonCalisma = "Henüz çalışmadı";
            _durumMetni = "Görev beklemiyor";
            Gorevler = new ObservableCollection<ZamanlayiciGorevViewModel>();
        }

        public void ProtokolAyarla(ITransferProtocol protokol)
        {
            _protokol = protokol;
        }

        [RelayCommand]
        private void Ac()
        {
            Acik = true;
        }

        [RelayCommand]
        private void Kapat()
        {
            Acik = false;
        }

        [RelayCommand]
        private void GorevEkle()
        {
            if (string.IsNullOrWhiteSpace(YerelKlasor) || string.IsNullOrWhiteSpace(UzakKlasor))
                return;

            // A time that cannot be parsed adds nothing and gives no message.
            if (!TimeOnly.TryParse(ZamanDegeri, out var zaman))
                return;

            var gorev = new ZamanlayiciGorevViewModel
            {
                YerelKlasor = YerelKlasor,
                UzakKlasor = UzakKlasor,
                HedefZaman = zaman,
                Aktif = true
            };

            Gorevler.Add(gorev);
            BaslatKontrol();
            DurumMetni = $"{Gorevler.Count} görev tanımlı";
        }

        [RelayCommand]
        private void GorevSil(ZamanlayiciGorevViewModel? gorev)
        {
            if (gorev is not null)
                Gorevler.Remove(gorev);
            DurumMetni = Gorevler.Count == 0 ? "Görev yok" : $"{Gorevler.Count} görev tanımlı";
        }

        private void BaslatKontrol()
        {
            // Only one timer is ever created, so adding more tasks does not add more ticks.
            if (_kontrol is not null)
                return;

            _kontrol = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            // The tick handler awaits the check, so a long sync can still be running when the next
            // tick fires. The Calisiyor filter below keeps that task from starting a second time.
            _kontrol.Tick += async (_, _) => await GorevleriKontrolEtAsync();
            _kontrol.Start();
            GorevAktif = true;
        }

        private async Task GorevleriKontrolEtAsync()
        {
            if (_protokol is null)
                return;

            var simdikiZaman = TimeOnly.FromDateTime(DateTime.Now);

            // ToList takes a snapshot of the matching tasks, so the awaits below never enumerate
            // Gorevler while it is being changed.
            foreach (var gorev in Gorevler.Where(g => g.Aktif && !g.Calisiyor).ToList())
            {
                // TimeOnly subtraction wraps past midnight, so this is the minutes from the target
                // forward to now. With a target of 14:30, a time of 14:30:40 gives 0.67 and the
                // task runs, while 14:29:30 gives 1439.5 and the task is skipped.
                var fark = Math.Abs((simdikiZaman - gorev.HedefZaman).TotalMinutes);
                if (fark > 1)
                    continue;

                // A task that already ran today is skipped, so the task does not run twice within
                // its one-minute window.
                if (gorev.SonCalisma?.Date == DateTime.Today)
                    continue;

                gorev.Calisiyor = true;
                gorev.SonDurum = "Çalışıyor...";

                try
                {
                    var farklar = await _senkronServis.KarsilastirAsync(
                        gorev.YerelKlasor, gorev.UzakKlasor, _protokol);

                    await _senkronServis.SenkronizeEtAsync(farklar, SenkronYon.YereldenUzaga, _protokol);

                    // SonCalisma is set only on success, so a failed task can retry on the next
                    // tick if that tick still falls within its window.
                    gorev.SonCalisma = DateTime.Now;
                    gorev.SonDurum = $"OK — {farklar.Count} dosya işlendi";
                    SonCalisma = DateTime.Now.ToString("HH:mm:ss");
                }
                catch (Exception ex)
                {
                    gorev.SonDurum = $"Hata: {ex.Message}";
                }
                finally
                {
                    // The flag is cleared even after a failure, so the task stays eligible for
                    // later ticks.
                    gorev.Calisiyor = false;
                }
            }
        }
    }
}
