/*
 * Lets Spectre.Console.Cli register its types into the same collection as the gallery services,
 * and turns that collection into a provider wrapped in a TypeResolver. Every registration made
 * here is a singleton.
 */
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console.Cli;

namespace PhotoGallery.Cli.Infrastructure;

public sealed class TypeRegistrar : ITypeRegistrar
{
    private IServiceCollection _services;

    public TypeRegistrar(IServiceCollection services)
    {
        _services = services;
    }

    public ITypeResolver Build()
    {
        IServiceProvider provider = _services.BuildServiceProvider();
        return new TypeResolver(provider);
    }

    public void Register(Type service, Type implementation)
    {
        _services.AddSingleton(service, implementation);
    }

    public void RegisterInstance(Type service, object implementation)
    {
        _services.AddSingleton(service, implementation);
    }

    public void RegisterLazy(Type service, Func<object> factory)
    {
        // The factory runs on first resolution, not at registration.
        _services.AddSingleton(service, _ => factory());
    }
}
