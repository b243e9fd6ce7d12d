/*
 * Shows the signed-in user's current e-mail and phone and lets them request a change link for
 * either one. On initialization it refreshes the session, then loads the account profile.
 * Displayed values come from the profile first and from the session second. Each button calls its
 * own service request behind a per-field busy flag, while both share one success slot and one
 * error slot, so the footer reflects the latest request. The footer sits outside the loading
 * branch and is rendered in every state.
 */
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Shared.Auth;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace EczaneOtcFiyat.Api.Components.Pages;

[Route("/ayarlar/iletisim")]
[Layout(typeof(EczaneOtcFiyat.Api.Components.Layout.SettingsLayout))]
public class AyarlarIletisim : ComponentBase
{
    [Inject] private ILicenseAuthService Auth { get; set; } = default!;
    [Inject] private IAccountService AccountService { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, which happens while OnInitializedAsync is still awaiting,
    /// shows the spinner instead of empty cards.
    /// </summary>
    private bool _loading = true;
    private AccountProfileDto? _profile;
    private bool _submittingEmail;
    private bool _submittingPhone;
    /// <summary>
    /// Shared by both buttons. Each request clears both messages before calling the service, so at
    /// most the outcome of the latest request is shown.
    /// </summary>
    private string? _successMessage;
    private string? _errorMessage;

    protected override async Task OnInitializedAsync()
    {
        // Runs before the profile fetch so that Auth.Current holds refreshed values for the
        // fallback in CurrentEmail and CurrentPhone.
        await Auth.RefreshSessionAsync();
        _profile = await AccountService.GetProfileAsync();
        // Cleared only after both awaits finish. Blazor renders again when OnInitializedAsync
        // completes, which swaps the spinner for the cards.
        _loading = false;
    }

    // Bilgi yoksa (bos) veya null'sa '—' gosterir.
    private string? CurrentEmail => FirstNonEmpty(_profile?.Email, Auth.Current?.Email);
    private string? CurrentPhone => FirstNonEmpty(_profile?.Phone, Auth.Current?.Phone);

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
            {
                return v;
            }
        }
        return "—";
    }

    /// <summary>
    /// Raises the busy flag and clears earlier messages before awaiting, so the render after the
    /// handler's first await shows a disabled button labelled Gönderiliyor... and no stale alert.
    /// Of the returned tuple, only the message matching ok is kept. The flag drops once the call
    /// returns.
    /// </summary>
    private async Task RequestEmailChangeAsync()
    {
        _submittingEmail = true;
        _successMessage = null;
        _errorMessage = null;
        var (ok, success, error) = await AccountService.RequestEmailChangeAsync();
        if (ok)
        {
            _successMessage = success;
        }
        else
        {
            _errorMessage = error;
        }
        _submittingEmail = false;
    }

    /// <summary>
    /// Follows the same flow as the e-mail request but has its own busy flag, so only the phone
    /// button is disabled. The message fields are shared, so this result replaces any earlier
    /// e-mail result.
    /// </summary>
    private async Task RequestPhoneChangeAsync()
    {
        _submittingPhone = true;
        _successMessage = null;
        _errorMessage = null;
        var (ok, success, error) = await AccountService.RequestPhoneChangeAsync();
        if (ok)
        {
            _successMessage = success;
        }
        else
        {
            _errorMessage = error;
        }
        _submittingPhone = false;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "İletişim Ayarları")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-section");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "settings-body");
        builder.AddMarkupContent(8, "<h3>İletişim Ayarları</h3>\n        ");
        builder.AddMarkupContent(9, "<p class=\"settings-section-desc\">\n            Bilgiyi değiştir butonuna tıklayın; kayıtlı e-posta adresinize link gönderilir. Linkten mevcut ve yeni bilginizi girerek onaylayın.\n        </p>");

        // The spinner uses sequence 10 and the cards use 11 to 45, so the diff treats the loading
        // and loaded branches as different content.
        if (_loading)
        {
            builder.AddMarkupContent(10, "<div class=\"settings-loading\"><span class=\"spinner\"></span> Yükleniyor...</div>");
        }
        else
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "settings-forms settings-forms-compact");

            // E-posta karti
            builder.OpenElement(13, "article");
            builder.AddAttribute(14, "class", "settings-form-card settings-form-card-compact");
            builder.AddMarkupContent(15, "<h4>E-posta</h4>\n                    ");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "settings-field");
            builder.AddMarkupContent(18, "<label>Mevcut</label>\n                        ");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "settings-readonly");
            builder.AddContent(21, CurrentEmail);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n                    ");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "search-button settings-submit settings-submit-compact");
            // When the value is false, Blazor omits the disabled attribute entirely. When it is
            // true, the attribute is rendered and blocks repeat clicks while the request runs.
            builder.AddAttribute(26, "disabled", _submittingEmail);
            // Binding through EventCallback with this as the receiver makes the component
            // re-render when the async handler completes, which updates the label, the button
            // state and the alerts.
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestEmailChangeAsync));
            builder.AddContent(28, _submittingEmail ? "Gönderiliyor..." : "Bilgiyi değiştir");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n\n                ");

            // Telefon karti
            builder.OpenElement(30, "article");
            builder.AddAttribute(31, "class", "settings-form-card settings-form-card-compact");
            builder.AddMarkupContent(32, "<h4>Telefon</h4>\n                    ");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "settings-field");
            builder.AddMarkupContent(35, "<label>Mevcut</label>\n                        ");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "settings-readonly");
            builder.AddContent(38, CurrentPhone);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n                    ");
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "search-button settings-submit settings-submit-compact");
            builder.AddAttribute(43, "disabled", _submittingPhone);
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestPhoneChangeAsync));
            builder.AddContent(45, _submittingPhone ? "Gönderiliyor..." : "Bilgiyi değiştir");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        // Closes the settings body. The footer opened next sits beside it inside the section.
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n\n    ");

        // Bildirim alani
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "settings-footer");
        // A null or blank message is not rendered, so a successful call whose service text is
        // empty shows nothing.
        if (!string.IsNullOrWhiteSpace(_successMessage))
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "alert alert-success settings-alert");
            builder.AddContent(51, _successMessage);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(_errorMessage))
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "alert alert-error settings-alert");
            builder.AddContent(54, _errorMessage);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
