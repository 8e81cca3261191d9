// Stand-in for the gallery's REST server: starts it and runs until it is stopped.
using GalleryServer;

var app = await GalleryServerHost.StartAsync(args);
await app.WaitForShutdownAsync();
