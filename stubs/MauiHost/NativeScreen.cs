// Stands in for the platform's drawing of native (non-web) pages: the top modal page as a plain HTML page.
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MauiHost;

/// <summary>
/// A page the app shows over the web view (the camera page) is drawn at this address: its labels,
/// visible image and visible buttons; a button press is the button's Clicked. It refreshes itself.
/// </summary>
public sealed class NativeScreen(Window window, MainLoop loop)
{
    public async Task<Uri> StartAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.MapGet("/", async () => Results.Content(await OnLoop(Draw), "text/html; charset=utf-8"));
        // A visible image is served only when its source is a file, and it is always sent as JPEG.
        // Any other kind of image source gives 404 here, while the platform would draw it.
        app.MapGet("/image", async () => await OnLoop(() => Views().OfType<Image>().FirstOrDefault(i => i.IsVisible)?.Source) is FileImageSource { File: { } file }
            ? Results.File(file, "image/jpeg") : Results.NotFound());
        app.MapPost("/press/{index:int}", async (int index) =>
        {
            await OnLoop(() => { Views().OfType<Button>().Where(b => b.IsVisible).ElementAtOrDefault(index)?.SendClicked(); return 0; });
            return Results.Redirect("/");
        });
        await app.StartAsync();
        window.ModalPushed += (_, e) => Console.WriteLine($"The app shows {e.Modal.GetType().Name}: open http://127.0.0.1:{port}/");
        return new Uri($"http://127.0.0.1:{port}/");
    }

    private async Task<T> OnLoop<T>(Func<T> read)
    {
        T value = default!;
        await loop.InvokeAsync(() => value = read());
        return value;
    }

    private IEnumerable<View> Views()
    {
        var page = window.Navigation.ModalStack.LastOrDefault() as ContentPage;
        var pending = new Stack<IView>(page?.Content is { } content ? [content] : []);
        while (pending.TryPop(out var view))
        {
            if (view is View v) yield return v;
            // Only children of a Layout are walked. A Border, ScrollView or ContentView shows only
            // as its type name, and its content is not drawn, unlike on the platform.
            if (view is Layout layout)
                foreach (var child in layout.Reverse()) pending.Push(child);
        }
    }

    private string Draw()
    {
        var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"refresh\" content=\"1\"></head><body>");
        if (window.Navigation.ModalStack.Count == 0) html.Append("<p>No page is shown over the web view.</p>");
        var button = 0;
        foreach (var view in Views().Where(v => v.IsVisible))
        {
            switch (view)
            {
                case Label { Text: { Length: > 0 } text }:
                    html.Append($"<p>{WebUtility.HtmlEncode(text)}</p>");
                    break;
                case Image:
                    html.Append($"<img src=\"/image?{DateTime.UtcNow.Ticks}\" style=\"max-width:100%\">");
                    break;
                case Button b:
                    html.Append($"<form method=\"post\" action=\"/press/{button++}\" style=\"display:inline\"><button>{WebUtility.HtmlEncode(b.Text)}</button></form> ");
                    break;
                case not Layout:
                    html.Append($"<p>[{view.GetType().Name}]</p>");
                    break;
            }
        }
        return html.Append("</body></html>").ToString();
    }
}
