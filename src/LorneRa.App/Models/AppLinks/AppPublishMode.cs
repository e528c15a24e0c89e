/*
 * Chooses whether a link uses a random or a custom URL.
 */
namespace LorneRa.App.Models.AppLinks;

public enum AppPublishMode
{
    RandomUrl,
    CustomUrl,
}
