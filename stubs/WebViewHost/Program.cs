/*
 * Stand-in for the desktop window's WebView on a machine where WPF does not run; it is not part of
 * the program. It does the host's part and no more: the same bootstrap registration as the window,
 * NullDesktopQuickAccessService in place of the window's quick access, the Blazor UI of
 * EczaneOtcFiyat.Api (its Routes) rendered interactively on the server with no prerender, as in
 * the WebView, behind HostPage, and the start of the background parts. Address and the outside
 * systems' base URLs come from appsettings.json.
 */
using EczaneOtcFiyat.Api.Desktop;
using EczaneOtcFiyat.Stubs.WebViewHost;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();

builder.Services.AddEczaneOtcFiyatDesktop(builder.Configuration);
builder.Services.AddSingleton<IDesktopQuickAccessService, NullDesktopQuickAccessService>();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<HostPage>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(EczaneOtcFiyat.Api.Components.Routes).Assembly);

DesktopAppBootstrap.StartBackgroundServices(app.Services);

app.Run();
