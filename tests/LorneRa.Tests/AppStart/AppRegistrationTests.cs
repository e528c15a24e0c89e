/*
 * Builds the whole app container with ValidateOnBuild and ValidateScopes on, so any registration
 * that can't be constructed, or that resolves a scoped service from the root, throws from
 * BuildServiceProvider and fails the test.
 */
using Avalonia.Controls.ApplicationLifetimes;
using LorneRa.App.DependencyInjection;
using LorneRa.App.Services.Host.AppInstance;
using Microsoft.Extensions.DependencyInjection;

namespace LorneRa.Tests.AppStart;

public sealed class AppRegistrationTests
{
    [Fact]
    public void EveryRegistrationCanBeBuilt()
    {
        using var coordinator = AppInstanceCoordinatorFactory.Create();
        var services = new ServiceCollection().AddLorneRaApp(new ClassicDesktopStyleApplicationLifetime(), coordinator);

        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });

        Assert.NotEmpty(services);
    }
}
