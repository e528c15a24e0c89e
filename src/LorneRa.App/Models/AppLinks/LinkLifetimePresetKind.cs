/*
 * Fixed link lifetime presets, plus Today and Custom choices.
 */
namespace LorneRa.App.Models.AppLinks;

public enum LinkLifetimePresetKind
{
    FifteenMinutes,
    ThirtyMinutes,
    OneHour,
    ThreeHours,
    OneDay,
    Today,
    Custom,
}
