/*
 * Builds the container from AddLorneRaHosting with build-time and scope validation. It then
 * resolves every registered service type that is not an open generic and asserts that no instance
 * is null.
 */
using LorneRa.Hosting.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace LorneRa.Tests.Hosting;

public sealed class HostingRegistrationTests
{
    [Fact]
    public void EveryRegisteredServiceResolves()
    {
        var services = new ServiceCollection().AddLorneRaHosting();
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });

        foreach (var serviceType in services.Select(descriptor => descriptor.ServiceType).Where(type => !type.IsGenericTypeDefinition).Distinct())
        {
            Assert.All(provider.GetServices(serviceType), Assert.NotNull);
        }
    }
}
