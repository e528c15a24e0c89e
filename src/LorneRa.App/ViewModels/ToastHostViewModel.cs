using CommunityToolkit.Mvvm.ComponentModel;
using LorneRa.App.Models.Notifications;

namespace LorneRa.App.ViewModels;

/// <summary>
/// Shows one toast at a time: a new toast replaces the one on screen, and each hides itself after
/// a few seconds unless a newer one took its place.
/// </summary>
public partial class ToastHostViewModel : ViewModelBase
{
    private static readonly TimeSpan DisplayDuration = TimeSpan.FromSeconds(4);

    private readonly Func<TimeSpan, Task> _delayAsync;
    private int _version;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSuccess))]
    [NotifyPropertyChangedFor(nameof(IsInfo))]
    [NotifyPropertyChangedFor(nameof(IsWarning))]
    [NotifyPropertyChangedFor(nameof(IsError))]
    private ToastKind _kind;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    private string _message = string.Empty;

    public ToastHostViewModel(Func<TimeSpan, Task>? delayAsync = null)
    {
        // Tests can pass a delay function. Otherwise real time is used.
        _delayAsync = delayAsync ?? Task.Delay;
    }

    public bool IsSuccess => Kind == ToastKind.Success;

    public bool IsInfo => Kind == ToastKind.Info;

    public bool IsWarning => Kind == ToastKind.Warning;

    public bool IsError => Kind == ToastKind.Error;

    public bool HasMessage => Message.Length > 0;

    public void Show(ToastRequest request)
    {
        var version = ++_version;
        Kind = request.Kind;
        Title = request.Title;
        Message = request.Message ?? string.Empty;
        IsVisible = true;
        _ = HideLaterAsync(version);
    }

    private async Task HideLaterAsync(int version)
    {
        await _delayAsync(DisplayDuration);
        if (version == _version)
        {
            IsVisible = false;
        }
    }
}
