using System;
using Microsoft.Extensions.DependencyInjection;

namespace RALBENOR.DependencyInjection
{
    /// <summary>
    /// Open-generic Lazy&lt;T&gt; for the container: T is resolved from the provider the first
    /// time Value is read.
    /// </summary>
    internal sealed class LazyResolver<T> : Lazy<T> where T : notnull
    {
        public LazyResolver(IServiceProvider provider)
            : base(() => provider.GetRequiredService<T>())
        {
        }
    }
}
