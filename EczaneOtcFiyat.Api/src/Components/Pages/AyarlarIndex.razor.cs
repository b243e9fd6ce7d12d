/*
 * Redirects the bare settings route to UserAccessService.FirstSettingsPath during initialization,
 * replacing the history entry so Back skips this empty root page.
 */
using EczaneOtcFiyat.Api.Desktop;
using Microsoft.AspNetCore.Components;

namespace EczaneOtcFiyat.Api.Components.Pages;

[Route("/ayarlar")]
public class AyarlarIndex : ComponentBase
{
    [Inject] private UserAccessService User { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    protected override void OnInitialized()
    {
        // Ayarlar'a geciste ilk izinli bolume yonlendir (/ayarlar -> ilk izinli alt sayfa).
        Navigation.NavigateTo(User.FirstSettingsPath, forceLoad: false, replace: true);
    }
}
