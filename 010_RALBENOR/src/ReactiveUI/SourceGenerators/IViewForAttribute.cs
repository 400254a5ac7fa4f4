using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// The ReactiveUI RoutedViewHost attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
[GeneratedCode("ReactiveUI.SourceGenerators.IViewForGenerator", "2.6.0.0")]
internal sealed class IViewForAttribute<T> : Attribute
{
    /// <summary>
    /// Gets the registration type.
    /// </summary>
    /// <value>The service lifetime.</value>
    public SplatRegistrationType RegistrationType { get; init; }

    /// <summary>
    /// Gets the view model registration type.
    /// </summary>
    /// <value>The view model registration type.</value>
    public SplatRegistrationType ViewModelRegistrationType { get; init; }
}

/// <summary>
/// The ReactiveUI RoutedViewHost attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
[GeneratedCode("ReactiveUI.SourceGenerators.IViewForGenerator", "2.6.0.0")]
internal sealed class IViewForAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="IViewForAttribute"/> class.
    /// </summary>
    /// <param name="viewModelType">Type of the view model.</param>
    public IViewForAttribute(string viewModelType)
    {
    }

    /// <summary>
    /// Gets the registration type.
    /// </summary>
    /// <value>The service lifetime.</value>
    public SplatRegistrationType RegistrationType { get; init; }

    /// <summary>
    /// Gets the view model registration type.
    /// </summary>
    /// <value>The view model registration type.</value>
    public SplatRegistrationType ViewModelRegistrationType { get; init; }
}

/// <summary>
/// Extensions on ReactiveUI classes for the Source generators.
/// </summary>
internal static class ReactiveUISourceGeneratorsExtensions
{
    /// <summary>
    /// Registers a views classes in and the view models classes in the dependency resolver in an intelligent way.
    /// </summary>
    /// <param name="resolver">The dependency resolver.</param>
    [GeneratedCode("ReactiveUI.SourceGenerators.IViewForGenerator", "2.6.0.0")]
    public static void RegisterViewsForViewModelsSourceGenerated(this Splat.IMutableDependencyResolver resolver)
    {
        if (resolver is null)
        {
            throw new ArgumentNullException(nameof(resolver));
        }
    }
}
