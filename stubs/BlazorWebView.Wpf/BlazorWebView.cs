/*
 * Compile-only stand-in for the BlazorWebView control of the Microsoft.AspNetCore.Components.WebView.Wpf
 * package, which the registry here does not serve. It has only the members the desktop window uses:
 * the host page, the service provider, the root components and the inner WebView2 control. It holds
 * them and shows the WebView2 as its content, but hosts no Blazor; on Windows the real package takes
 * its place and does that.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>Blazor bileşenlerini bir WebView2 içinde barındıran WPF denetimi (yer tutucu).</summary>
public class BlazorWebView : ContentControl
{
    public BlazorWebView()
    {
        WebView = new WebView2();
        Content = WebView;
    }

    /// <summary>Uygulama klasörüne göre barındırma sayfasının yolu (ör. wwwroot/index.html).</summary>
    public string? HostPage { get; set; }

    /// <summary>Bileşenlerin servislerini çözdüğü sağlayıcı.</summary>
    public IServiceProvider? Services { get; set; }

    public ObservableCollection<RootComponent> RootComponents { get; } = new();

    /// <summary>İçteki WebView2 denetimi.</summary>
    public WebView2 WebView { get; }
}

/// <summary>Barındırma sayfasındaki bir seçiciye bağlanan kök bileşen.</summary>
public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }
}
