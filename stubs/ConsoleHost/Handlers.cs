// Part of the stand-in for the Windows platform: the handlers MAUI needs for the application, its
// window and its pages. Nothing is drawn; the console view reads the pages' elements instead.
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;

namespace Mivatix.DESC.Client.ConsoleHost;

/// <summary>Gives the application a handler; its Terminate command (Application.Quit) ends the host.</summary>
internal sealed class HostApplicationHandler() : ElementHandler<IApplication, object>(
    new PropertyMapper<IApplication, HostApplicationHandler>(),
    new CommandMapper<IApplication, HostApplicationHandler> { [nameof(IApplication.CloseWindow)] = (_, _, _) => { }, ["Terminate"] = (_, _, _) => Host.Quit() })
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>Gives the window a handler, and each page set on it one too, as a platform window does.</summary>
internal sealed class HostWindowHandler() : ElementHandler<IWindow, object>(
    new PropertyMapper<IWindow, HostWindowHandler> { [nameof(IWindow.Content)] = MapContent })
{
    protected override object CreatePlatformElement() => new();

    private static void MapContent(HostWindowHandler handler, IWindow window)
    {
        if (window.Content is IView page && page.Handler is null && handler.MauiContext is { } context)
            page.ToHandler(context);
    }
}

/// <summary>Gives a page a handler, which lets it appear and show alerts.</summary>
internal sealed class HostPageHandler() : ViewHandler<IContentView, object>(new PropertyMapper<IContentView, HostPageHandler>())
{
    protected override object CreatePlatformView() => new();
}
