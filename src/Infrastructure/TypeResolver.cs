/*
 * Serves Spectre.Console.Cli type lookups from the built provider, returning null for a null or
 * unregistered type, and disposes the provider along with itself.
 */
using Spectre.Console.Cli;

namespace PhotoGallery.Cli.Infrastructure;

public sealed class TypeResolver : ITypeResolver, IDisposable
{
    private IServiceProvider _provider;

    public TypeResolver(IServiceProvider provider)
    {
        _provider = provider;
    }

    public object? Resolve(Type? type)
    {
        if (type is null) return null;
        return _provider.GetService(type);
    }

    public void Dispose()
    {
        if (_provider is IDisposable disposable)
            disposable.Dispose();
    }
}
