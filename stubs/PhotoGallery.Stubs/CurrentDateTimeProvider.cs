// Stand-in for the gallery's PhotoGallery.Services.DateTimeProvider library.
namespace PhotoGallery.Services.DateTimeProvider;

public interface ICurrentDateTimeProvider
{
    DateTime UtcNow { get; }
}

public class CurrentDateTimeProvider : ICurrentDateTimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
}
