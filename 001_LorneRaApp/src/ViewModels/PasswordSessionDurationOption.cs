using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorneRa.Core.Discovery;
using LorneRa.Core.Configuration;
using LorneRa.Core.Models;
using LorneRa.Core.Services;
using LorneRa.Core.Transport;
using LorneRa.App.Localization;
using LorneRa.App.Messaging;
using LorneRa.App.Services;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;
using Microsoft.Extensions.Options;

namespace LorneRa.App.ViewModels;

public sealed record PasswordSessionDurationOption(string Label, int Minutes)
{
    /// <summary>
    /// Computed on every read; 90 minutes gives 1:30:00, and zero gives TimeSpan.Zero.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromMinutes(Minutes);

    /// <summary>
    /// Item controls without a data template display ToString(), so this makes the option show its
    /// label.
    /// </summary>
    public override string ToString() => Label;
}
