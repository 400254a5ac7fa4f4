using System;
using Microsoft.Extensions.DependencyInjection;

namespace RALBENOR.DependencyInjection
{
    /// <summary>
    /// Holds the application's service provider, built once by Program.Main from
    /// ServiceRegistration.Build. App.Services and App.ServiceProvider read it.
    /// </summary>
    public static class ServiceProviderAccessor
    {
        private static IServiceProvider? _provider;

        public static IServiceProvider Provider
        {
            get => _provider ?? throw new InvalidOperationException(
                "The service provider has not been built yet. Program.Main sets it before Avalonia starts.");
            set => _provider = value;
        }

        public static T? GetService<T>() where T : class => Provider.GetService<T>();
    }
}
