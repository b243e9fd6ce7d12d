/*
 * Compile-only stand-in for the AddWpfBlazorWebView registration of the
 * Microsoft.AspNetCore.Components.WebView.Wpf package. It registers nothing, because the stand-in
 * control hosts no Blazor; on Windows the real package takes its place and registers the WebView
 * services.
 */
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services;
}
