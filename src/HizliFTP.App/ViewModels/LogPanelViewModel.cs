/*
 * Mirrors the log service's lines into a bindable collection. Existing lines are copied at
 * construction, then each new line is appended on the UI thread, with SatirEklendi raised after
 * each append.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HizliFTP.Core.Services;

namespace HizliFTP.App.ViewModels;

public partial class LogPanelViewModel : ViewModelBase
{
    private readonly ILogServisi _log;

    public ObservableCollection<string> Satirlar { get; } = new();
    public event EventHandler? SatirEklendi;

    public LogPanelViewModel(ILogServisi log)
    {
        _log = log;
        foreach (var satir in _log.Satirlar)
            Satirlar.Add(satir);

        _log.LogEklendi += (_, satir) =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
            {
                Satirlar.Add(satir);
                // Once the count passes 500, the oldest line is dropped, one line per add.
                if (Satirlar.Count > 500) Satirlar.RemoveAt(0);
                SatirEklendi?.Invoke(this, EventArgs.Empty);
            });
        };
    }

    /// <summary>
    /// This clears only this panel's collection; _log is not touched.
    /// </summary>
    [RelayCommand]
    private void Temizle() => Satirlar.Clear();
}
