using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.App.Interfaces.Preferences;

namespace LorneRa.App.ViewModels;

/// <summary>
/// The snake easter egg from the About sheet: steer with the arrow keys, eat to grow, and do not
/// hit a wall or yourself. The best score is kept in the user preferences.
/// </summary>
public sealed partial class SnakeGameViewModel : ViewModelBase
{
    public const int BoardSize = 15;
    private const int StartLength = 3;
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(140);

    private readonly IAppUserPreferenceService _preferences;
    private readonly LinkedList<(int X, int Y)> _snake = new();
    private DispatcherTimer? _timer;
    private SnakeDirection _direction;
    private SnakeDirection _nextDirection;
    private (int X, int Y) _food;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private int _score;

    [ObservableProperty]
    private int _bestScore;

    [ObservableProperty]
    private bool _isGameOver;

    public SnakeGameViewModel(IAppUserPreferenceService preferences)
    {
        _preferences = preferences;
        Cells = Enumerable.Range(0, BoardSize * BoardSize).Select(_ => new SnakeCell()).ToArray();
        RestartCommand = new RelayCommand(StartNewGame);
        CloseCommand = new RelayCommand(() => IsVisible = false);
    }

    /// <summary>
    /// The board, row by row; SnakeGameView lays it out as 15 columns.
    /// </summary>
    public IReadOnlyList<SnakeCell> Cells { get; }

    public IRelayCommand RestartCommand { get; }

    public IRelayCommand CloseCommand { get; }

    public void Show()
    {
        IsVisible = true;
        StartNewGame();
        _ = LoadBestScoreAsync();
    }

    /// <summary>
    /// Turns at the next step. Turning back onto the snake's own neck is ignored.
    /// </summary>
    public void ChangeDirection(SnakeDirection direction)
    {
        if (direction != Opposite(_direction))
        {
            _nextDirection = direction;
        }
    }

    /// <summary>
    /// Moves the snake one square: it grows when it eats, and the game ends on a wall, on itself,
    /// or when the board is full.
    /// </summary>
    internal void Step()
    {
        if (IsGameOver)
        {
            return;
        }

        _direction = _nextDirection;
        var head = _snake.First!.Value;
        var next = _direction switch
        {
            SnakeDirection.Up => (head.X, head.Y - 1),
            SnakeDirection.Down => (head.X, head.Y + 1),
            SnakeDirection.Left => (head.X - 1, head.Y),
            _ => (head.X + 1, head.Y)
        };

        if (next.Item1 < 0 || next.Item1 >= BoardSize || next.Item2 < 0 || next.Item2 >= BoardSize)
        {
            EndGame();
            return;
        }

        var eats = next == _food;
        if (!eats)
        {
            // The tail moves away first, so the head may take the square it leaves.
            var tail = _snake.Last!.Value;
            _snake.RemoveLast();
            CellAt(tail).IsSnake = false;
        }

        if (_snake.Contains(next))
        {
            EndGame();
            return;
        }

        _snake.AddFirst(next);
        CellAt(next).IsSnake = true;
        if (eats)
        {
            CellAt(next).IsFood = false;
            Score++;
            if (!PlaceFood())
            {
                EndGame();
            }
        }
    }

    partial void OnIsVisibleChanged(bool value)
    {
        if (!value)
        {
            _timer?.Stop();
        }
    }

    private void StartNewGame()
    {
        foreach (var cell in Cells)
        {
            cell.IsSnake = false;
            cell.IsFood = false;
        }

        _snake.Clear();
        var middle = BoardSize / 2;
        for (var index = 0; index < StartLength; index++)
        {
            var square = (middle - index, middle);
            _snake.AddLast(square);
            CellAt(square).IsSnake = true;
        }

        _direction = SnakeDirection.Right;
        _nextDirection = SnakeDirection.Right;
        Score = 0;
        IsGameOver = false;
        PlaceFood();
        StartTimer();
    }

    private void StartTimer()
    {
        if (_timer is null)
        {
            _timer = new DispatcherTimer { Interval = TickInterval };
            _timer.Tick += (_, _) => Step();
        }

        _timer.Start();
    }

    private bool PlaceFood()
    {
        var free = Enumerable.Range(0, Cells.Count)
            .Where(index => !Cells[index].IsSnake)
            .ToArray();
        if (free.Length == 0)
        {
            return false;
        }

        var chosen = free[Random.Shared.Next(free.Length)];
        _food = (chosen % BoardSize, chosen / BoardSize);
        Cells[chosen].IsFood = true;
        return true;
    }

    private void EndGame()
    {
        IsGameOver = true;
        _timer?.Stop();
        if (Score > BestScore)
        {
            BestScore = Score;
        }

        _ = RecordBestScoreAsync(Score);
    }

    private async Task LoadBestScoreAsync()
    {
        try
        {
            BestScore = Math.Max(BestScore, await _preferences.GetSnakeBestScoreAsync());
        }
        catch
        {
            // The game works without the stored best score.
        }
    }

    private async Task RecordBestScoreAsync(int score)
    {
        try
        {
            await _preferences.RecordSnakeBestScoreAsync(score);
        }
        catch
        {
            // The best score shown stays for this run even when it cannot be saved.
        }
    }

    private SnakeCell CellAt((int X, int Y) square) => Cells[(square.Y * BoardSize) + square.X];

    private static SnakeDirection Opposite(SnakeDirection direction) => direction switch
    {
        SnakeDirection.Up => SnakeDirection.Down,
        SnakeDirection.Down => SnakeDirection.Up,
        SnakeDirection.Left => SnakeDirection.Right,
        _ => SnakeDirection.Left
    };
}
