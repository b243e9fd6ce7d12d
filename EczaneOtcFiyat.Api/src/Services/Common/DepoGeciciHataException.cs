/*
 * A source failure the user can be told about: its message, its kind for the health service and,
 * when known, the HTTP status. ScraperErrorClassifier turns raw failures (HTTP errors, timeouts,
 * unreadable replies) into one, with the health service's user text for that kind.
 */
using System.Net;
using System.Text.Json;
using EczaneOtcFiyat.Shared.ScraperHealth;

namespace EczaneOtcFiyat.Api.Services.Common;

public sealed class DepoGeciciHataException(
    string message,
    ScraperErrorKind kind,
    int? httpStatusCode = null,
    Exception? inner = null) : Exception(message, inner)
{
    public ScraperErrorKind HataTuru { get; } = kind;
    public int? HttpDurumKodu { get; } = httpStatusCode;
}

public static class ScraperErrorClassifier
{
    /// <summary>5xx yanıtı sunucu hatası olarak fırlatır; diğer durumlara dokunmaz.</summary>
    public static void ThrowIfServerError(string serviceName, HttpStatusCode statusCode)
    {
        if ((int)statusCode >= 500)
            throw Olustur(serviceName, ScraperErrorKind.TerminalServerError, (int)statusCode, null);
    }

    public static DepoGeciciHataException Classify(string serviceName, Exception ex) => ex switch
    {
        DepoGeciciHataException d => d,
        HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } =>
            Olustur(serviceName, ScraperErrorKind.RateLimited, 429, ex),
        HttpRequestException { StatusCode: { } kod } when (int)kod >= 500 =>
            Olustur(serviceName, ScraperErrorKind.TerminalServerError, (int)kod, ex),
        OperationCanceledException or TimeoutException => Olustur(serviceName, ScraperErrorKind.Timeout, null, ex),
        JsonException => Olustur(serviceName, ScraperErrorKind.StructureChange, null, ex),
        _ => Olustur(serviceName, ScraperErrorKind.TerminalUnavailable, (int?)(ex as HttpRequestException)?.StatusCode, ex),
    };

    private static DepoGeciciHataException Olustur(string serviceName, ScraperErrorKind kind, int? kod, Exception? ex) =>
        new(KaynakSaglikServisi.VarsayilanKullaniciMesaji(
                ScraperSourceCatalog.GetDisplayName(serviceName), kind, kod),
            kind, kod, ex);
}
