namespace PhotoGallery.Cli.Sync;

/// <summary>
/// Server pushes the local folder to the gallery; Client pulls the gallery to the local folder.
/// </summary>
public enum SyncMode
{
    Server,
    Client
}
