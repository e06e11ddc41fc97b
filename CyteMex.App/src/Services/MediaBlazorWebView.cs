using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Primitives;

namespace CyteMex.App.Services;

/// <summary>
/// The app's web view. Besides the app's own files it serves the captured media folder to the page
/// under <see cref="MediaPath"/>, so an img or video element can load a stored capture.
/// </summary>
public class MediaBlazorWebView : BlazorWebView
{
    public const string MediaPath = "media";

    /// <summary>The folder of captured media; read on every use, before any view exists.</summary>
    public static string MediaRoot => Path.Combine(FileSystem.AppDataDirectory, "media");

    public override IFileProvider CreateFileProvider(string contentRootDir)
        => new CompositeFileProvider(base.CreateFileProvider(contentRootDir), new MediaFileProvider());

    /// <summary>Maps "media/…" onto the current <see cref="MediaRoot"/>.</summary>
    private sealed class MediaFileProvider : IFileProvider
    {
        public IFileInfo GetFileInfo(string subpath)
        {
            var path = subpath.TrimStart('/');
            if (!path.StartsWith(MediaPath + "/", StringComparison.Ordinal) || !Directory.Exists(MediaRoot))
                return new NotFoundFileInfo(subpath);
            using var files = new PhysicalFileProvider(MediaRoot);
            return files.GetFileInfo(path[(MediaPath.Length + 1)..]);
        }

        public IDirectoryContents GetDirectoryContents(string subpath) => NotFoundDirectoryContents.Singleton;

        public IChangeToken Watch(string filter) => NullChangeToken.Singleton;
    }
}
