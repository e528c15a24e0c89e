/*
 * The four movement directions in the snake game.
 */
namespace LorneRa.App.ViewModels;

public enum SnakeDirection
{
    Up,
    Down,
    Left,
    Right
}
