using EczaneOtcFiyat.Api.Services.Common;

namespace EczaneOtcFiyat.Api.Services.Pazaryeri;

/// <summary>Ecza1 oturumunun çerezleri.</summary>
public sealed class Ecza1CookieContainerHolder : CookieContainerHolder;
