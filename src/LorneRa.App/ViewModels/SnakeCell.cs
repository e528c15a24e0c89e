using CommunityToolkit.Mvvm.ComponentModel;

namespace LorneRa.App.ViewModels;

/// <summary>
/// One square of the snake board.
/// </summary>
public sealed partial class SnakeCell : ObservableObject
{
    [ObservableProperty]
    private bool _isSnake;

    [ObservableProperty]
    private bool _isFood;
}
