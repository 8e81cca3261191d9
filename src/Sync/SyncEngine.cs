/*
 * Compares a local directory tree with a gallery snapshot, turns the differences into a flat list
 * of sync actions, and then carries those actions out. BuildPlan picks a direction. Server mode
 * walks local nodes and pushes creates, uploads and deletes to the gallery. Client mode walks
 * gallery nodes and pulls creates, downloads and deletes to disk. Containers are paired by slug
 * and files by filename, both ignoring case, and size is the only change test. ExecuteAsync runs
 * the actions in phases and returns how many failed; in Client mode the deletes are left to
 * ExecuteClientDeletesAsync, which removes local files and directories.
 */
using Spectre.Console;

namespace PhotoGallery.Cli.Sync;

public class SyncEngine
{
    /// <summary>
    /// Starts the recursive walk at both roots with an empty base path, so top-level children get
    /// paths that are just their slug, e.g. "summer-2020". Every action lands in the one SyncPlan
    /// passed down the recursion.
    /// </summary>
    public SyncPlan BuildPlan(LocalNode localTree, GallerySnapshot snapshot, SyncOptions options)
    {
        var plan = new SyncPlan();

        if (options.Mode == SyncMode.Server)
            buildServerModePlan(localTree, snapshot.Root, "", plan, options);
        else
            buildClientModePlan(localTree, snapshot.Root, "", plan, options);

        return plan;
    }

    /// <summary>
    /// Runs the plan in fixed phases and returns the number of actions that threw; a failed action
    /// is logged and reported through onProgress, and the next action still runs. Cancellation is
    /// checked before each action and stops the run with an exception. A cancellation raised inside
    /// a backend call, however, is caught and counted like any other error until the next check
    /// throws.
    /// </summary>
    public async Task<int> ExecuteAsync(
        SyncPlan plan,
        IGalleryBackend backend,
        string tenantSlug,
        string localRoot,
        SyncMode mode,
        Action<SyncProgressEvent>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        // Zero means every attempted action finished without an exception.
        int errors = 0;

        // Order: creates parents first (by path depth), then uploads, then downloads, then deletes
        var creates = plan.Actions
            .Where(a => a.Type is SyncActionType.CreateFolder or SyncActionType.CreateAlbum)
            .OrderBy(a => a.Path.Count(c => c == '/'))
            .ToList();

        // Transfers keep the order the planner emitted them in; the depth sort for creates is
        // stable, so creates at equal depth also stay in plan order.
        var uploads = plan.Actions.Where(a => a.Type == SyncActionType.UploadFile).ToList();
        var downloads = plan.Actions.Where(a => a.Type == SyncActionType.DownloadFile).ToList();
        // In Client mode deletes name local files and folders, which ExecuteClientDeletesAsync
        // removes, so none go to the backend.
        var fileDeletes = plan.Actions.Where(a => mode == SyncMode.Server && a.Type == SyncActionType.DeleteFile).ToList();
        // Deepest containers go first, e.g. "trips/summer" (one slash) before "trips" (none), so a
        // parent is removed only after its children.
        var containerDeletes = plan.Actions
            .Where(a => mode == SyncMode.Server && a.Type == SyncActionType.DeleteContainer)
            .OrderByDescending(a => a.Path.Count(c => c == '/'))
            .ToList();

        // Creates
        foreach (var action in creates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // In Client mode creates become local directories; LocalFullPath holds the
                // directory under localRoot, named as on disk.
                if (mode == SyncMode.Client)
                {
                    // Create local directory
                    var localDir = resolveUnderRoot(localRoot, action.LocalFullPath!.Replace('/', Path.DirectorySeparatorChar));
                    // Creating a directory that already exists is not an error, so rerunning the
                    // same plan does not fail here; resolveUnderRoot throws first if LocalFullPath
                    // escapes localRoot, and that lands in the catch below.
                    Directory.CreateDirectory(localDir);
                }
                else
                {
                    // Takes the last path segment as the name, e.g. "trips/summer-2020" gives
                    // "summer-2020", so the gallery name is the slug, not the original local name.
                    var segName = Path.GetFileName(action.Path);
                    if (action.Type == SyncActionType.CreateFolder)
                        await backend.CreateFolderAsync(tenantSlug, action.Path, segName, cancellationToken);
                    else
                        await backend.CreateAlbumAsync(tenantSlug, action.Path, segName, cancellationToken);
                }
                // The final false flag marks success; creates carry no filename and zero bytes.
                onProgress?.Invoke(new SyncProgressEvent(action.Type, action.Path, null, 0, false));
            }
            catch (Exception ex)
            {
                errors++;
                onProgress?.Invoke(new SyncProgressEvent(action.Type, action.Path, null, 0, true));
                // Paths and messages are escaped because Spectre.Console would otherwise parse any
                // square brackets in them as markup.
                AnsiConsole.MarkupLine($"[red]Error creating {Markup.Escape(action.Path)}:[/] {Markup.Escape(ex.Message)}");
            }
        }

        // Uploads (server mode)
        foreach (var action in uploads)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing size becomes 0 and is passed to the backend as the upload length.
            var bytes = action.SizeBytes ?? 0;

            // An upload with no local path is reported as completed without opening a file or
            // calling the backend.
            if (action.LocalFullPath is null)
            {
                onProgress?.Invoke(new SyncProgressEvent(action.Type, action.Path, action.Filename, bytes, false));
                continue;
            }

            try
            {
                // The file is opened inside the try, so a missing or locked file counts as an
                // error instead of ending the run; await using disposes the stream after the
                // upload returns or throws.
                await using var fileStream = File.OpenRead(action.LocalFullPath);
                // Backend file paths join the container path and filename, e.g.
                // "summer-2020/beach.jpg".
                var fullPath = action.Path + "/" + action.Filename;
                await backend.UploadFileAsync(tenantSlug, fullPath, fileStream, bytes, action.ContentType ?? "application/octet-stream", cancellationToken);
                onProgress?.Invoke(new SyncProgressEvent(action.Type, action.Path, action.Filename, bytes, false));
            }
            catch (Exception ex)
            {
                errors++;
                onProgress?.Invoke(new SyncProgressEvent(action.Type, action.Path, action.Filename, bytes, true));
                AnsiConsole.MarkupLine($"[red]Error uploading {Markup.Escape(action.Filename ?? "")}:[/] {Markup.Escape(ex.Message)}");
            }
        }

        // Downloads (client mode)
        foreach (var action in downloads)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bytes = action.SizeBytes ?? 0;
            try
            {
                var fullPath = action.Path + "/" + action.Filename;
                await using var stream = await backend.DownloadFileAsync(tenantSlug, fullPath, cancellationToken);
                // Path names the gallery album and LocalFullPath its directory under localRoot.
                // The filename is checked along with the path, so a gallery filename containing
                // ".." cannot write outside localRoot.
                var localFile = resolveUnderRoot(localRoot, action.LocalFullPath!.Replace('/', Path.DirectorySeparatorChar), action.Filename!);
                // Creating the parent again costs nothing if it exists, and it keeps the download
                // independent of whether its create action succeeded.
                Directory.CreateDirectory(Path.GetDirectoryName(localFile)!);
                // FileMode.Create replaces an existing file, which is how a size-changed file is
                // overwritten; the gallery stream is obtained first, so a failed download request
                // leaves the old local file untouched.
                await using var destStream = new FileStream(localFile, FileMode.Create, FileAccess.Write);
                await stream.CopyToAsync(destStream, cancellationToken);
                onProgress?.Invoke(new SyncProgressEvent(action.Type, action.Path, action.Filename, bytes, false));
            }
            catch (Exception ex)
            {
                errors++;
                onProgress?.Invoke(new SyncProgressEvent(action.Type, action.Path, action.Filename, bytes, true));
                AnsiConsole.MarkupLine($"[red]Error downloading {Markup.Escape(action.Filename ?? "")}:[/] {Markup.Escape(ex.Message)}");
            }
        }

        // File deletes
        foreach (var action in fileDeletes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Only Server-mode deletes reach this loop, as filtered above, and they use the
                // same path-plus-filename form as uploads.
                var fullPath = action.Path + "/" + action.Filename;
                await backend.DeleteFileAsync(tenantSlug, fullPath, cancellationToken);
                // Deletes report zero bytes, whatever size the action carries.
                onProgress?.Invoke(new SyncProgressEvent(action.Type, action.Path, action.Filename, 0, false));
            }
            catch (Exception ex)
            {
                errors++;
                onProgress?.Invoke(new SyncProgressEvent(action.Type, action.Path, action.Filename, 0, true));
                AnsiConsole.MarkupLine($"[red]Error deleting {Markup.Escape(action.Filename ?? "")}:[/] {Markup.Escape(ex.Message)}");
            }
        }

        // Container deletes (deepest first)
        foreach (var action in containerDeletes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // This runs after the whole file-delete phase, so files planned inside a removed
                // container have already been attempted.
                await backend.DeleteContainerAsync(tenantSlug, action.Path, cancellationToken);
                onProgress?.Invoke(new SyncProgressEvent(action.Type, action.Path, null, 0, false));
            }
            catch (Exception ex)
            {
                errors++;
                onProgress?.Invoke(new SyncProgressEvent(action.Type, action.Path, null, 0, true));
                AnsiConsole.MarkupLine($"[red]Error deleting {Markup.Escape(action.Path)}:[/] {Markup.Escape(ex.Message)}");
            }
        }

        return errors;
    }

    /// <summary>
    /// Removes the local files and directories named by a plan's delete actions: files first, then
    /// directories, deepest first. Missing targets are skipped silently, so a rerun is harmless.
    /// Unlike ExecuteAsync, any IO exception propagates and stops the remaining deletes.
    /// </summary>
    public async Task ExecuteClientDeletesAsync(SyncPlan plan, string localRoot, CancellationToken cancellationToken = default)
    {
        var localFileDeletes = plan.Actions.Where(a => a.Type == SyncActionType.DeleteFile).ToList();
        var localContainerDeletes = plan.Actions
            .Where(a => a.Type == SyncActionType.DeleteContainer)
            .OrderByDescending(a => a.Path.Count(c => c == '/'))
            .ToList();

        foreach (var action in localFileDeletes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // File deletes use the action's LocalFullPath directly, while directory deletes below
            // join the action's relative Path to localRoot.
            if (action.LocalFullPath is not null && File.Exists(action.LocalFullPath))
                File.Delete(action.LocalFullPath);
        }

        foreach (var action in localContainerDeletes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var localDir = Path.Combine(localRoot, action.Path.Replace('/', Path.DirectorySeparatorChar));
            // A recursive delete removes anything still inside, including files the plan did not
            // list.
            if (Directory.Exists(localDir))
                Directory.Delete(localDir, recursive: true);
        }

        // Nothing above is awaited, so the returned task is already complete when the call
        // returns.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Walks one level of the local tree against the matching gallery node, then recurses into
    /// matched children. basePath is the slug path of the current level, so a local "Trips/Summer
    /// 2020" becomes "trips/summer-2020".
    /// </summary>
    private void buildServerModePlan(LocalNode local, GalleryNode remote, string basePath, SyncPlan plan, SyncOptions options)
    {
        // Two gallery children whose slugs differ only by case make ToDictionary throw. Matched
        // entries are removed as the loop goes, leaving only gallery containers with no local
        // counterpart.
        var remoteChildren = remote.Children.ToDictionary(c => c.Slug, StringComparer.OrdinalIgnoreCase);

        foreach (var localChild in local.Children)
        {
            // Both "Summer_2020" and "summer 2020" map to "summer-2020" and match the same gallery
            // container.
            var slug = toSlug(localChild.Name);
            var childPath = string.IsNullOrEmpty(basePath) ? slug : basePath + "/" + slug;

            if (remoteChildren.TryGetValue(slug, out var remoteChild))
            {
                // Existing container — diff files (albums only)
                if (!options.FoldersOnly && localChild.Type == "album")
                    syncFilesToServer(localChild, remoteChild, childPath, plan, options);

                // Recursion continues for folders and albums alike, so containers nested under an
                // album are also compared.
                buildServerModePlan(localChild, remoteChild, childPath, plan, options);
                remoteChildren.Remove(slug);
            }
            else
            {
                // New container — create it
                if (localChild.Type == "album")
                {
                    // The album's create is added before its uploads, and ExecuteAsync runs all
                    // creates before any upload, so the album exists by the time its files arrive.
                    plan.Actions.Add(new SyncAction(SyncActionType.CreateAlbum, childPath, null, null, null, null));
                    if (!options.FoldersOnly)
                    {
                        foreach (var f in localChild.Files)
                            plan.Actions.Add(new SyncAction(SyncActionType.UploadFile, childPath, f.Filename, f.SizeBytes, getContentType(f.Filename), f.FullPath));
                    }
                }
                else
                {
                    plan.Actions.Add(new SyncAction(SyncActionType.CreateFolder, childPath, null, null, null, null));
                }

                // Every descendant of a new container is new too, so the subtree is added without
                // comparing against the gallery.
                addLocalSubtreeToServer(localChild, childPath, plan, options);
            }
        }

        // Remaining remote children = deleted locally
        if (!options.NoDelete)
        {
            // Deletes build their path under the tenant like every other action; the gallery
            // node's own Path starts with the tenant slug.
            foreach (var (_, remoteChild) in remoteChildren)
            {
                var remotePath = string.IsNullOrEmpty(basePath) ? remoteChild.Slug : basePath + "/" + remoteChild.Slug;
                // Only the unmatched container's own files and the container itself are planned;
                // its nested containers get no actions of their own, and FoldersOnly drops the
                // file deletes.
                if (!options.FoldersOnly)
                {
                    foreach (var f in remoteChild.Files)
                        plan.Actions.Add(new SyncAction(SyncActionType.DeleteFile, remotePath, f.Filename, f.SizeBytes, null, null));
                }
                plan.Actions.Add(new SyncAction(SyncActionType.DeleteContainer, remotePath, null, null, null, null));
            }
        }
    }

    /// <summary>
    /// Works like the server walk, but gallery children drive the loop and local children are
    /// matched by slugifying their names.
    /// </summary>
    private void buildClientModePlan(LocalNode local, GalleryNode remote, string basePath, SyncPlan plan, SyncOptions options)
    {
        // Two local directories that slugify alike, such as "A b" and "a_b", make ToDictionary
        // throw.
        var localChildren = local.Children.ToDictionary(c => toSlug(c.Name), StringComparer.OrdinalIgnoreCase);

        foreach (var remoteChild in remote.Children)
        {
            // childPath is the gallery path used for downloads; local paths are tracked separately
            // because a matched directory keeps its own name.
            var childPath = string.IsNullOrEmpty(basePath) ? remoteChild.Slug : basePath + "/" + remoteChild.Slug;

            if (localChildren.TryGetValue(remoteChild.Slug, out var localChild))
            {
                // Matched directories keep their local names, e.g. "Summer 2020" for "summer-2020".
                if (!options.FoldersOnly && remoteChild.Type == "album")
                    syncFilesToClient(localChild, remoteChild, childPath, plan, options);

                buildClientModePlan(localChild, remoteChild, childPath, plan, options);
                localChildren.Remove(remoteChild.Slug);
            }
            else
            {
                // A new local directory is named by the gallery slug under the parent's on-disk
                // relative path, e.g. parent "Trips" and slug "summer-2020" give
                // "Trips/summer-2020".
                var localPath = string.IsNullOrEmpty(local.RelativePath) ? remoteChild.Slug : local.RelativePath + "/" + remoteChild.Slug;
                plan.Actions.Add(new SyncAction(
                    remoteChild.Type == "album" ? SyncActionType.CreateAlbum : SyncActionType.CreateFolder,
                    childPath, null, null, null, localPath));

                // Here folders as well as albums get their files downloaded, whereas the matched
                // case compares files only for albums.
                if (!options.FoldersOnly)
                {
                    foreach (var f in remoteChild.Files)
                        plan.Actions.Add(new SyncAction(SyncActionType.DownloadFile, childPath, f.Filename, f.SizeBytes, f.ContentType, localPath));
                }

                addRemoteSubtreeToClient(remoteChild, childPath, localPath, plan, options);
            }
        }

        // Remaining local children = deleted remotely
        if (!options.NoDelete)
        {
            foreach (var (_, localChild) in localChildren)
            {
                // The directory is removed by its name on disk, not by its slug.
                var localPath = localChild.RelativePath;

                // Each file delete carries the file's own full path, while the container delete
                // carries only the relative path; ExecuteClientDeletesAsync handles the two
                // differently.
                foreach (var f in localChild.Files)
                    plan.Actions.Add(new SyncAction(SyncActionType.DeleteFile, localPath, f.Filename, f.SizeBytes, null, f.FullPath));
                plan.Actions.Add(new SyncAction(SyncActionType.DeleteContainer, localPath, null, null, null, null));
            }
        }
    }

    /// <summary>
    /// Compares one album's files by filename, ignoring case. A file is uploaded when it is missing
    /// from the gallery or its size differs, e.g. 2048 local bytes against 1900 remote; equal sizes
    /// produce no action even if the contents changed. Gallery files left unmatched become deletes
    /// unless NoDelete is set.
    /// </summary>
    private void syncFilesToServer(LocalNode local, GalleryNode remote, string path, SyncPlan plan, SyncOptions options)
    {
        // Gallery filenames that differ only by case make ToDictionary throw.
        var remoteFiles = remote.Files.ToDictionary(f => f.Filename, StringComparer.OrdinalIgnoreCase);

        foreach (var localFile in local.Files)
        {
            if (remoteFiles.TryGetValue(localFile.Filename, out var remoteFile))
            {
                if (localFile.SizeBytes != remoteFile.SizeBytes)
                    plan.Actions.Add(new SyncAction(SyncActionType.UploadFile, path, localFile.Filename, localFile.SizeBytes, getContentType(localFile.Filename), localFile.FullPath));
                remoteFiles.Remove(localFile.Filename);
            }
            else
            {
                plan.Actions.Add(new SyncAction(SyncActionType.UploadFile, path, localFile.Filename, localFile.SizeBytes, getContentType(localFile.Filename), localFile.FullPath));
            }
        }

        if (!options.NoDelete)
        {
            foreach (var (_, remoteFile) in remoteFiles)
                plan.Actions.Add(new SyncAction(SyncActionType.DeleteFile, path, remoteFile.Filename, remoteFile.SizeBytes, null, null));
        }
    }

    /// <summary>
    /// Applies the same comparison toward disk: missing or size-changed gallery files are
    /// downloaded, and unmatched local files become deletes unless NoDelete is set.
    /// </summary>
    private void syncFilesToClient(LocalNode local, GalleryNode remote, string path, SyncPlan plan, SyncOptions options)
    {
        var localFiles = local.Files.ToDictionary(f => f.Filename, StringComparer.OrdinalIgnoreCase);

        foreach (var remoteFile in remote.Files)
        {
            if (localFiles.TryGetValue(remoteFile.Filename, out var localFile))
            {
                if (localFile.SizeBytes != remoteFile.SizeBytes)
                    plan.Actions.Add(new SyncAction(SyncActionType.DownloadFile, path, remoteFile.Filename, remoteFile.SizeBytes, remoteFile.ContentType, local.RelativePath));
                localFiles.Remove(remoteFile.Filename);
            }
            else
            {
                // Downloads target local.RelativePath, the directory as named on disk, not the
                // slug path.
                plan.Actions.Add(new SyncAction(SyncActionType.DownloadFile, path, remoteFile.Filename, remoteFile.SizeBytes, remoteFile.ContentType, local.RelativePath));
            }
        }

        if (!options.NoDelete)
        {
            foreach (var (_, localFile) in localFiles)
                plan.Actions.Add(new SyncAction(SyncActionType.DeleteFile, path, localFile.Filename, localFile.SizeBytes, null, localFile.FullPath));
        }
    }

    /// <summary>
    /// Adds a create for every container below a new local container, depth first, plus uploads for
    /// album files unless FoldersOnly is set; each child's path extends basePath by its slug.
    /// </summary>
    private void addLocalSubtreeToServer(LocalNode localNode, string basePath, SyncPlan plan, SyncOptions options)
    {
        foreach (var child in localNode.Children)
        {
            var childPath = basePath + "/" + toSlug(child.Name);
            if (child.Type == "album")
            {
                plan.Actions.Add(new SyncAction(SyncActionType.CreateAlbum, childPath, null, null, null, null));
                if (!options.FoldersOnly)
                {
                    foreach (var f in child.Files)
                        plan.Actions.Add(new SyncAction(SyncActionType.UploadFile, childPath, f.Filename, f.SizeBytes, getContentType(f.Filename), f.FullPath));
                }
            }
            else
            {
                plan.Actions.Add(new SyncAction(SyncActionType.CreateFolder, childPath, null, null, null, null));
            }

            addLocalSubtreeToServer(child, childPath, plan, options);
        }
    }

    /// <summary>
    /// Adds creates and, unless FoldersOnly is set, downloads for every container below a new
    /// gallery container; gallery and local paths both extend by the slug, since none of these
    /// directories exist locally yet.
    /// </summary>
    private void addRemoteSubtreeToClient(GalleryNode remoteNode, string basePath, string localBasePath, SyncPlan plan, SyncOptions options)
    {
        foreach (var child in remoteNode.Children)
        {
            var childPath = basePath + "/" + child.Slug;
            var localPath = localBasePath + "/" + child.Slug;
            plan.Actions.Add(new SyncAction(
                child.Type == "album" ? SyncActionType.CreateAlbum : SyncActionType.CreateFolder,
                childPath, null, null, null, localPath));

            if (!options.FoldersOnly)
            {
                foreach (var f in child.Files)
                    plan.Actions.Add(new SyncAction(SyncActionType.DownloadFile, childPath, f.Filename, f.SizeBytes, f.ContentType, localPath));
            }

            addRemoteSubtreeToClient(child, childPath, localPath, plan, options);
        }
    }

    /// <summary>
    /// Joins the parts under localRoot and returns the full path, throwing IOException if the
    /// result leaves the root; an empty root means the current directory. E.g. root "/photos" with
    /// "album" and "../../etc/x" resolves to "/etc/x", whose relative path "../etc/x" starts with
    /// ".." and a separator, so it throws, while a name such as "..cache" stays inside and passes.
    /// </summary>
    private static string resolveUnderRoot(string localRoot, params string[] parts)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(localRoot) ? "." : localRoot);
        var combined = Path.GetFullPath(Path.Combine([root, .. parts]));
        var relative = Path.GetRelativePath(root, combined);
        // IsPathRooted catches a result on another drive, where GetRelativePath cannot build a
        // relative path and returns the full path instead.
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
            throw new IOException($"Path '{Path.Combine(parts)}' resolves outside of '{root}'.");
        return combined;
    }

    /// <summary>
    /// Apart from lowercasing and the two character swaps, other characters such as accents or
    /// punctuation pass through unchanged.
    /// </summary>
    private static string toSlug(string text) => text.ToLowerInvariant().Replace(' ', '-').Replace('_', '-');

    /// <summary>
    /// Maps the lowercased extension to an image MIME type, e.g. "IMG.JPG" gives "image/jpeg";
    /// unknown or missing extensions fall back to application/octet-stream.
    /// </summary>
    private static string getContentType(string filename)
    {
        var ext = Path.GetExtension(filename).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png"          => "image/png",
            ".gif"          => "image/gif",
            ".webp"         => "image/webp",
            ".bmp"          => "image/bmp",
            ".tif" or ".tiff" => "image/tiff",
            _               => "application/octet-stream"
        };
    }
}
