using Microsoft.Extensions.DependencyInjection;
using System;

namespace RALBENOR.Avalonia
{
    /// <summary>
    /// Service locator for dependency injection as temporary replacement when xaml bindings dont allow injection
    /// </summary>
    public static class ServiceLocator
    {
        /// <summary>
        /// Holds null until startup assigns it; callers read whatever provider was set last.
        /// </summary>
        public static IServiceProvider Provider { get; set; }
    }
}
