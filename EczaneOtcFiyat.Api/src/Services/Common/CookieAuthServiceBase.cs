/*
 * The login half of a cookie-session scraper. EnsureAuthenticatedAsync logs in once through the
 * subclass's LoginAsync, one caller at a time, and remembers the open session until
 * InvalidateSession or ResetSession drops it; a failed login leaves the session closed.
 */
using System.Net;

namespace EczaneOtcFiyat.Api.Services.Common;

public abstract class CookieAuthServiceBase
{
    private readonly SemaphoreSlim _girisKapisi = new(1, 1);
    private volatile bool _oturumAcik;

    protected CookieAuthServiceBase(HttpClient httpClient, ILogger logger)
    {
        HttpClient = httpClient;
        Logger = logger;
    }

    protected HttpClient HttpClient { get; }
    protected ILogger Logger { get; }
    protected abstract string ServiceName { get; }

    protected abstract Task LoginAsync(CancellationToken cancellationToken);

    public virtual void ResetSession() => InvalidateSession();

    protected void InvalidateSession() => _oturumAcik = false;

    /// <summary>Oturum açık değilse giriş yapar; eşzamanlı çağıranlar tek girişi bekler.</summary>
    public async Task EnsureAuthenticatedAsync(CancellationToken cancellationToken = default)
    {
        if (_oturumAcik) return;
        await _girisKapisi.WaitAsync(cancellationToken);
        try
        {
            if (_oturumAcik) return;
            await LoginAsync(cancellationToken);
            _oturumAcik = true;
        }
        finally
        {
            _girisKapisi.Release();
        }
    }
}

/// <summary>Bir kaynağın oturum çerezleri; HttpClient işleyicisi ile servis aynı kabı paylaşır.</summary>
public class CookieContainerHolder
{
    public CookieContainer Container { get; } = new();
}
