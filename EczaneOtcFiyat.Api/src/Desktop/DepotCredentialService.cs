/*
 * Holds the depot credential snapshot for the signed-in license account and pushes it into the
 * DepoAyarlari options, the configuration source and the supplier price services. The constructor
 * applies whatever the account cache holds. Start then subscribes to auth and hub events. Every
 * sync request sets a flag and starts SyncLoopAsync, and the one-permit gate lets only one server
 * round trip run at a time. SyncOnceAsync fetches from the server, moves legacy and local values
 * across, then calls ApplySnapshot, which updates options, resets changed sessions, rewrites the
 * cache and raises Changed. A generation counter bumped on sign-out makes in-flight results be
 * dropped, and form saves send only the keys changed since the baseline taken by
 * EnsureLoadedAsync.
 */
using EczaneOtcFiyat.Api.Configuration;
using EczaneOtcFiyat.Api.Models;
using EczaneOtcFiyat.Api.Services.Auth;
using EczaneOtcFiyat.Api.Services.Common;
using EczaneOtcFiyat.Shared.Auth;
using Microsoft.Extensions.Options;

namespace EczaneOtcFiyat.Api.Desktop;

/// <summary>
/// Depo panoları için merkezi, hesap kapsamlı kimlik bilgisi deposu.
/// </summary>
/// <remarks>
/// Depo bilgileri sunucudaki lisans hesabına bağlı saklanır; uygulama eşitlenen değerleri belleğe uygular ve
/// hesaba bağlı yerel önbellekte tutar. Oturum kapanınca bilgiler bellekten ve önbellekten silinir.
/// </remarks>
public sealed class DepotCredentialService : IDepotCredentialGateway, IDisposable
{
    /// <summary>
    /// Guards _current, the form baseline, the cached account id, _ready, _started and
    /// _wasAuthenticated; it is never held across an await.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Single permit shared by SyncLoopAsync, SyncNowAsync and TrySaveAsync, so a fetch, a
    /// migration and a save never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ILicenseAuthService _auth;
    private readonly UserAccessService _access;
    private readonly DepotCredentialsClient _client;
    private readonly AccountHubClient _hub;
    private readonly IOptions<DepoAyarlari> _options;
    private readonly IDepotCredentialCache _cache;
    private readonly DepotConfigurationSource? _source;
    private readonly Services.Tebrp.ITebrpHesapDeposu? _tebrp;
    private readonly IServiceProvider _services;
    private readonly ILogger<DepotCredentialService> _logger;

    /// <summary>
    /// Snapshot currently applied to options; it is only ever reassigned, under _stateLock, never
    /// changed in place.
    /// </summary>
    private DepotCredentialSnapshot _current;
    /// <summary>
    /// Values the form opened with; _formBaselineSet tells a captured Empty apart from no capture
    /// at all, in which case _current stands in.
    /// </summary>
    private DepotCredentialSnapshot _formBaseline = DepotCredentialSnapshot.Empty;
    private bool _formBaselineSet;
    /// <summary>
    /// Account the cached snapshot belongs to; DropForeignAccountCache and ApplySnapshot compare it
    /// with the signed-in account.
    /// </summary>
    private Guid? _cachedAccountId;
    /// <summary>
    /// Completed after every sync attempt and replaced by Clear, so after a sign-out callers wait
    /// for the new account's first sync.
    /// </summary>
    private TaskCompletionSource _ready = NewReady();
    /// <summary>
    /// Bumped by each Clear; SyncOnceAsync reads it before the network call and discards its result
    /// if it has moved.
    /// </summary>
    private int _generation;
    /// <summary>
    /// 0 or 1 flag: many RequestSync calls during a running pass collapse into one more pass.
    /// </summary>
    private int _syncRequested;
    private bool _started;
    /// <summary>
    /// Last seen auth state, so HandleAuthChanged acts only on sign-in and sign-out transitions.
    /// </summary>
    private bool _wasAuthenticated;

    /// <summary>
    /// When false, SchedulePreheat returns without logging in to any depot.
    /// </summary>
    internal bool PreheatEnabled { get; set; } = true;

    public DepotCredentialService(
        ILicenseAuthService auth,
        UserAccessService access,
        DepotCredentialsClient client,
        AccountHubClient hub,
        IOptions<DepoAyarlari> options,
        IDepotCredentialCache cache,
        IServiceProvider services,
        ILogger<DepotCredentialService> logger,
        DepotConfigurationSource? source = null,
        string? localSettingsPath = null,
        Services.Tebrp.ITebrpHesapDeposu? tebrp = null)
    {
        _tebrp = tebrp;
        _auth = auth;
        _access = access;
        _client = client;
        _hub = hub;
        _options = options;
        _cache = cache;
        _services = services;
        _logger = logger;
        _source = source;
        LocalSettingsPath = localSettingsPath ?? LocalDepotSettingsFile.DefaultPath();

        // The cache is read before any auth check; its account id is kept so Start or a later
        // login can discard values that belong to another account.
        var (accountId, snapshot) = _cache.Load();
        _cachedAccountId = accountId;
        _current = snapshot;
        if (!snapshot.IsEmpty)
        {
            // Önbellekteki son değerler hemen uygulanır; başka hesaba ait önbellek Start'ta atılır.
            DepotCredentialApplier.Apply(_options.Value, snapshot, null);
            _source?.Provider.Replace(snapshot);
        }
    }

    internal string LocalSettingsPath { get; set; }

    /// <summary>Sunucu depo şemasını destekliyor mu (null: henüz bilinmiyor).</summary>
    public bool? ServerSupported { get; private set; }

    /// <summary>Bu süreçte sunucudan başarılı ilk eşitleme tamamlandı mı.</summary>
    public bool InitialSyncVerified { get; private set; }

    /// <summary>
    /// Returns the reference taken under the lock; since _current is only reassigned, the caller
    /// gets a consistent snapshot.
    /// </summary>
    public DepotCredentialSnapshot Current { get { lock (_stateLock) { return _current; } } }

    public bool HasAnyConfiguredDepot()
    {
        // An empty snapshot still falls back to the option values, so a depot set there counts:
        // for example, a SelcukEcza username alone returns true.
        if (!Current.IsEmpty)
        {
            return true;
        }
        // Only these ten depots are checked; a username or a password by itself is enough.
        var d = _options.Value;
        return new[] { d.BekDepo, d.SelcukEcza, d.NevzatEcza, d.AllianceDepo, d.SancakEcza, d.Farmazon,
                d.Ecza1, d.FarmaBorsa, d.Capsule, d.Novadan }
            .Any(x => !string.IsNullOrWhiteSpace(x.Username) || !string.IsNullOrWhiteSpace(x.Password));
    }

    /// <summary>Etkin depo bilgileri değişince tetiklenir.</summary>
    public event Action? Changed;

    /// <summary>Her senkronizasyon tamamlandığında, sonucun değişip değişmemesinden bağımsız tetiklenir.</summary>
    public event Action? SyncCompleted;

    public void Start()
    {
        bool authenticated;
        lock (_stateLock)
        {
            // Start is idempotent; a second call returns before the handlers are attached again.
            if (_started)
            {
                return;
            }
            _started = true;
            // Çıkış/giriş geçişlerini yakalamak için başlangıçtaki oturum durumu kaydedilir.
            authenticated = _auth.IsAuthenticated;
            _wasAuthenticated = authenticated;
        }
        // Handlers are attached outside the lock because each of them takes _stateLock itself.
        _auth.StateChanged += OnAuthChanged;
        _hub.Changed += OnHubChanged;
        _hub.Connected += OnHubConnected;
        if (authenticated)
        {
            // Another account's cached values are dropped before the first sync, so they do not
            // stay applied while it runs.
            DropForeignAccountCache();
            RequestSync();
        }
    }

    /// <summary>Sunucudan eşitleme ister (hub yeniden bağlanınca da çağrılır).</summary>
    public void RequestSync()
    {
        // The flag is set before the task starts; if a loop already holds the gate, this task
        // exits at once and the running loop sees the flag and makes another pass.
        Interlocked.Exchange(ref _syncRequested, 1);
        _ = Task.Run(SyncLoopAsync);
    }

    /// <summary>Bekleyen istek aranmadan açık bir eşitleme yapar.</summary>
    internal async Task SyncNowAsync()
    {
        // Unlike the loop, this waits for the gate, so it runs after any sync or save in progress;
        // it leaves _syncRequested untouched.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await SyncOnceAsync().ConfigureAwait(false);
        }
        finally
        {
            ReleaseGate();
        }
    }

    /// <summary>
    /// İlk senkronizasyonu en fazla <paramref name="timeout"/> kadar bekler ve formun karşılaştıracağı taban görüntüyü alır
    /// (bkz. TrySaveAsync).
    /// </summary>
    public async Task EnsureLoadedAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // The baseline is taken even when the wait timed out; it is then the cached values loaded
        // in the constructor.
        await WaitReadyAsync(timeout, cancellationToken).ConfigureAwait(false);
        lock (_stateLock)
        {
            _formBaseline = _current;
            _formBaselineSet = true;
        }
    }

    private async Task WaitReadyAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // When signed out there is no sync to wait for, so the method returns at once.
        if (!_auth.IsAuthenticated)
        {
            return;
        }
        Task ready;
        lock (_stateLock)
        {
            ready = _ready.Task;
        }
        // Ready stays completed until Clear, so after the first sync this neither waits nor
        // requests another sync.
        if (ready.IsCompleted)
        {
            return;
        }
        RequestSync();
        // Whichever task ends first wins; a timeout or a cancelled token returns without throwing,
        // because WhenAny does not throw for a cancelled task.
        await Task.WhenAny(ready, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Taslağı sunucu hesabına kaydeder. Başarıda sunucunun döndürdüğü pano uygulanır. Sunucu şemayı desteklemiyorsa
    /// <c>false</c> döner.
    /// </summary>
    public async Task<bool> TrySaveAsync(
        IReadOnlyDictionary<string, DepotCredentialValue> desired,
        CancellationToken cancellationToken = default)
    {
        // Signed out or lacking the "depot.credentials" permission returns false, the same answer
        // as an unsupported server.
        if (!_auth.IsAuthenticated || !_access.Has("depot.credentials"))
        {
            return false;
        }
        // Waits up to eight seconds so that ServerSupported is known from a first fetch.
        await WaitReadyAsync(TimeSpan.FromSeconds(8), cancellationToken).ConfigureAwait(false);
        if (ServerSupported != true)
        {
            // false returns false; null means no fetch has succeeded yet, for example after a
            // timeout or a network error, and throws with a message for the user.
            return ServerSupported == false ? false : throw new DepotCredentialException("Sunucuya ulaşılamadı. İnternet bağlantınızı kontrol edip tekrar deneyin.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Form açılışındaki taban görüntüye göre yalnız değişen anahtarlar gönderilir.
            DepotCredentialSnapshot baseline;
            lock (_stateLock)
            {
                baseline = _formBaselineSet ? _formBaseline : _current;
            }
            // The live Current is passed beside the baseline so that BuildRequest can skip values
            // someone else already saved.
            var request = BuildRequest(desired, Current, baseline);
            // If nothing changed, it succeeds without a server call.
            if (request.Upserts.Count == 0 && request.Deletes.Count == 0)
            {
                return true;
            }
            var outcome = await _client.SaveAsync(request, cancellationToken).ConfigureAwait(false);
            switch (outcome.Status)
            {
                case DepotServerStatus.Ok when outcome.Result is not null:
                    // The server's returned list is applied, not the draft; the account id lets
                    // ApplySnapshot drop it if the account changed during the save.
                    ApplySnapshot(FromServer(outcome.Result.Items), _auth.Current?.AccountId);
                    lock (_stateLock)
                    {
                        // The draft is folded into the baseline, so saving the same form again
                        // without reopening it does not resend these keys.
                        _formBaseline = AdvanceBaseline(_formBaselineSet ? _formBaseline : _current, desired);
                    }
                    return true;
                case DepotServerStatus.Unsupported:
                    ServerSupported = false;
                    return false;
                // Any other status throws; the gate is still released in finally.
                default:
                    throw new DepotCredentialException(outcome.Error ?? "Depo bilgileri sunucuya kaydedilemedi.");
            }
        }
        finally
        {
            ReleaseGate();
        }
    }

    /// <summary>
    /// Taslağı sunucu isteğine çevirir: yalnız <paramref name="baseline"/>'a göre değişen bilinen anahtarlar alınır;
    /// <paramref name="current"/> ile aynı olan değerler gönderilmez, boşaltılan ve sunucuda bulunan anahtarlar silinir.
    /// </summary>
    internal static DepotCredentialSaveRequest BuildRequest(
        IReadOnlyDictionary<string, DepotCredentialValue> desired,
        DepotCredentialSnapshot current,
        DepotCredentialSnapshot baseline)
    {
        var request = new DepotCredentialSaveRequest();
        // Example: with baseline {A:a}, current {A:b} and desired {A:a, B:empty, C:c}, A matches
        // the baseline and is skipped, keeping the other writer's b. B is deleted only if current
        // has B, and C is upserted unless current already holds c.
        foreach (var (key, value) in desired)
        {
            // Unknown keys are dropped without error.
            if (!DepotCredentialApplier.IsKnownKey(key))
            {
                continue;
            }
            // A key missing from the baseline compares against an empty value built by
            // Create(null, null, null).
            var original = baseline.Items.TryGetValue(key, out var o) ? o : DepotCredentialValue.Create(null, null, null);
            if (value == original)
            {
                continue;
            }
            if (value.IsEmpty)
            {
                // A cleared field becomes a delete only if the server snapshot still has that key.
                if (current.Has(key))
                {
                    request.Deletes.Add(key);
                }
                continue;
            }
            if (current.Items.TryGetValue(key, out var existing) && existing == value)
            {
                continue; // başkası aynı değeri o arada kaydettiyse yinelenmez
            }
            request.Upserts.Add(new DepotCredentialDto { DepotKey = key, Username = value.Username, Password = value.Password, LinkCode = value.LinkCode });
        }
        return request;
    }

    /// <summary>Kaydedilen anahtarlar taban görüntüye yazılır; boşaltılanlar çıkarılır.</summary>
    private static DepotCredentialSnapshot AdvanceBaseline(
        DepotCredentialSnapshot baseline,
        IReadOnlyDictionary<string, DepotCredentialValue> desired)
    {
        // The copy uses a case-insensitive comparer; like BuildRequest, it ignores unknown keys.
        var items = baseline.Items.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in desired)
        {
            if (DepotCredentialApplier.IsKnownKey(key))
            {
                if (value.IsEmpty)
                {
                    items.Remove(key);
                }
                else
                {
                    items[key] = value;
                }
            }
        }
        return new DepotCredentialSnapshot(items);
    }

    private async Task SyncLoopAsync()
    {
        // The zero timeout makes this return at once when the gate is held; the holder re-checks
        // the flag after it releases.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
        {
            return; // çalışan eşitleme bekleyen isteği görüp sürer
        }
        try
        {
            // The flag is cleared before each pass, so a request that arrives during a pass causes
            // one more pass.
            while (Interlocked.Exchange(ref _syncRequested, 0) == 1)
            {
                await SyncOnceAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            ReleaseGate();
        }
    }

    /// <summary>
    /// Every holder of the gate releases it here. A RequestSync while the gate was held found it
    /// busy and its loop quit (also one set after the loop's final while check), so the pending
    /// pass is restarted.
    /// </summary>
    private void ReleaseGate()
    {
        _gate.Release();
        if (Volatile.Read(ref _syncRequested) == 1)
        {
            _ = Task.Run(SyncLoopAsync);
        }
    }

    private async Task SyncOnceAsync()
    {
        // When signed out or locked, ready is still completed so waiters are not held until their
        // timeout.
        if (!_auth.IsAuthenticated || _auth.IsLocked)
        {
            CompleteReady();
            return;
        }
        // The generation and account are captured before any await, so later checks compare
        // against the state the fetch started in.
        var generation = Volatile.Read(ref _generation);
        var accountId = _auth.Current?.AccountId;
        try
        {
            var fetched = await _client.GetAsync().ConfigureAwait(false);
            if (generation != Volatile.Read(ref _generation))
            {
                return; // eşitleme sürerken oturum değişti: yanıt eskiye ait
            }
            // Unsupported counts as verified; other failures leave ServerSupported and
            // InitialSyncVerified as they were, and finally still completes ready.
            if (fetched.Status is not DepotServerStatus.Ok)
            {
                if (fetched.Status == DepotServerStatus.Unsupported)
                {
                    ServerSupported = false;
                    InitialSyncVerified = true;
                }
                else
                {
                    _logger.LogWarning("Depo bilgileri sunucudan alınamadı: {Neden}", fetched.Error ?? fetched.Status.ToString());
                }
                return;
            }
            // This is set before the migrations, so a save waiting on ready can proceed once this
            // pass completes.
            ServerSupported = true;
            var server = FromServer(fetched.Items);

            // Eski ortak Tebrp kaydı kullanıcı hesabına taşınır ve sunucudan silinir.
            var legacy = fetched.Items.FirstOrDefault(i => IsLegacyTebrpKey(i.DepotKey));
            if (legacy is not null)
            {
                await MigrateLegacyTebrpAsync(legacy).ConfigureAwait(false);
            }

            // Yerel bilgilerin taşınması yalnız depo bilgisi yetkisi olan hesapta yapılır.
            if (_access.Has("depot.credentials"))
            {
                // Returns the server's list after the upload, or the fetched list unchanged if the
                // upload fails.
                server = await MigrateLocalAsync(server).ConfigureAwait(false);
            }
            if (generation != Volatile.Read(ref _generation))
            {
                return; // taşıma sürerken oturum değişti
            }
            // ApplySnapshot also checks the captured account against the signed-in one under the
            // lock.
            ApplySnapshot(server, accountId);
            InitialSyncVerified = true;
            // Local plaintext is cleared only after the server values are applied, and only for
            // keys the server holds.
            ClearLocalPlaintext(server);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed; finally still completes ready and raises
            // SyncCompleted.
            _logger.LogWarning(ex, "Depo bilgileri eşitlenemedi.");
        }
        finally
        {
            // A pass that a sign-out overtook leaves the next account's ready task to its own sync.
            if (generation == Volatile.Read(ref _generation))
            {
                CompleteReady();
            }
        }
    }

    private static bool IsLegacyTebrpKey(string anahtar) =>
        string.Equals(anahtar, "Tebrp", StringComparison.OrdinalIgnoreCase);

    /// <remarks>Eski ortak Tebrp kaydı panoya alınmaz.</remarks>
    private static DepotCredentialSnapshot FromServer(IEnumerable<DepotCredentialDto> items) =>
        DepotCredentialSnapshot.FromDtos(items.Where(i => !IsLegacyTebrpKey(i.DepotKey)));

    private async Task MigrateLegacyTebrpAsync(DepotCredentialDto legacy)
    {
        // Kullanıcı anahtarı veya yetki yoksa taşınmaz.
        if (_tebrp is null || _tebrp.KullaniciAnahtari is null || !_access.Has("depot.credentials"))
        {
            return;
        }
        try
        {
            // Kullanıcıya özel kayıt yoksa eski sunucu kaydı ona kaydedilir.
            if (_tebrp.Mevcut is null && !string.IsNullOrWhiteSpace(legacy.Username) && !string.IsNullOrEmpty(legacy.Password))
            {
                _tebrp.Kaydet(legacy.Username, legacy.Password);
            }
            // Once the checks above pass, the server delete is sent whether or not anything was
            // saved locally.
            var request = new DepotCredentialSaveRequest();
            request.Deletes.Add(legacy.DepotKey);
            var outcome = await _client.SaveAsync(request).ConfigureAwait(false);
            if (outcome.Status == DepotServerStatus.Ok)
            {
                _logger.LogInformation("Eski ortak Tebrp kaydı kullanıcıya özel hesaba taşındı ve sunucudan silindi.");
            }
            else
            {
                _logger.LogWarning("Eski ortak Tebrp kaydı sunucudan silinemedi: {Neden}", outcome.Error ?? outcome.Status.ToString());
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Eski ortak Tebrp kaydı taşınamadı.");
        }
    }

    /// <summary>Sunucuda olmayan yerel değerler sunucuya gönderilir.</summary>
    private async Task<DepotCredentialSnapshot> MigrateLocalAsync(DepotCredentialSnapshot server)
    {
        Dictionary<string, DepotCredentialValue> local;
        try
        {
            // If the file cannot be read, the server list is returned unchanged and nothing is
            // uploaded.
            local = LocalDepotSettingsFile.ReadCredentials(LocalSettingsPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Yerel depo ayarları okunamadı.");
            return server;
        }
        // Server values win: with local {A, B} and server {A}, only B is uploaded.
        var missing = local.Where(kv => !server.Has(kv.Key)).ToList();
        if (missing.Count == 0)
        {
            return server;
        }
        var request = new DepotCredentialSaveRequest
        {
            Upserts = missing.Select(kv => new DepotCredentialDto { DepotKey = kv.Key, Username = kv.Value.Username, Password = kv.Value.Password, LinkCode = kv.Value.LinkCode }).ToList()
        };
        var outcome = await _client.SaveAsync(request).ConfigureAwait(false);
        if (outcome.Status == DepotServerStatus.Ok && outcome.Result is not null)
        {
            _logger.LogInformation("{Sayi} depo bilgisi bu bilgisayardan sunucuya taşındı.", missing.Count);
            return FromServer(outcome.Result.Items);
        }
        _logger.LogWarning("Yerel depo bilgileri sunucuya taşınamadı: {Neden}", outcome.Error ?? outcome.Status.ToString());
        return server;
    }

    private void ClearLocalPlaintext(DepotCredentialSnapshot server)
    {
        // An empty server list removes nothing, so the local values stay for a later migration.
        if (server.IsEmpty)
        {
            return;
        }
        try
        {
            // Yalnız sunucuda bulunan anahtarların yerel düz metin değerleri silinir.
            LocalDepotSettingsFile.ClearCredentials(LocalSettingsPath, server.Keys);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Yerel düz metin depo bilgileri silinemedi.");
        }
    }

    private void ApplySnapshot(DepotCredentialSnapshot snapshot, Guid? accountId)
    {
        DepotCredentialSnapshot previous;
        bool changed, cacheChanged;
        lock (_stateLock)
        {
            if (accountId.HasValue && _auth.Current?.AccountId != accountId.Value)
            {
                return; // geç gelen sonuç yeni hesabı/oturumu bozmaz
            }
            previous = _current;
            // SameAs decides whether options, sessions, events and preheat are touched at all.
            changed = !previous.SameAs(snapshot);
            // Hesap değiştiyse değer aynı olsa da önbellek yeniden yazılır.
            cacheChanged = changed || (accountId.HasValue && _cachedAccountId != accountId);
            _current = snapshot;
            if (accountId.HasValue)
            {
                // A null account id keeps the previously cached id.
                _cachedAccountId = accountId;
            }
        }
        if (changed)
        {
            // Panodan çıkan anahtarların bellekteki değerleri sıfırlanır; yapılandırma kaynağı da güncellenir.
            var removed = previous.Keys.Where(k => !snapshot.Has(k)).ToList();
            DepotCredentialApplier.Apply(_options.Value, snapshot, removed);
            _source?.Provider.Replace(snapshot);
            // Değeri değişen deponun oturumu sıfırlanır; sonraki sorgu yeni bilgilerle giriş yapar.
            var affected = previous.Keys.Concat(snapshot.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(k => !Equals(previous.Items.TryGetValue(k, out var p) ? p : null, snapshot.Items.TryGetValue(k, out var q) ? q : null)).ToList();
            ResetDepotSessions(affected);
        }
        if (cacheChanged)
        {
            // With no account or an empty snapshot, the cache is deleted instead of saved.
            if (snapshot.IsEmpty || accountId is null)
            {
                _cache.Delete();
            }
            else
            {
                _cache.Save(accountId.Value, snapshot);
            }
        }
        // Changed and preheat run after the cache write and outside the lock.
        if (changed)
        {
            Changed?.Invoke();
            SchedulePreheat();
        }
    }

    /// <summary>
    /// Hesap oturumu kapanınca anlık görüntü, bellekteki depo bilgileri ve önbellek silinir.
    /// </summary>
    private void Clear()
    {
        DepotCredentialSnapshot previous;
        lock (_stateLock)
        {
            previous = _current;
            _current = DepotCredentialSnapshot.Empty;
            _cachedAccountId = null;
            _formBaseline = DepotCredentialSnapshot.Empty;
            _formBaselineSet = false;
            ServerSupported = null;
            InitialSyncVerified = false;
            // Bumping the generation makes any in-flight sync discard its result; the fresh ready
            // task makes later waits cover the new account's sync.
            Interlocked.Increment(ref _generation);
            _ready = NewReady();
        }
        var keys = previous.Keys.ToList();
        // Options and the configuration source are only touched if keys were applied, but sessions
        // and the cache are always reset.
        if (keys.Count > 0)
        {
            DepotCredentialApplier.Apply(_options.Value, DepotCredentialSnapshot.Empty, keys);
            _source?.Provider.Replace(DepotCredentialSnapshot.Empty);
        }
        // Önceki hesabın depo oturumları sürdürülmez.
        ResetDepotSessions(null);
        _cache.Delete();
        if (keys.Count > 0)
        {
            // Changed fires only when values were actually removed.
            Changed?.Invoke();
        }
    }

    /// <summary>Önbellek oturumdaki hesaptan başka bir hesaba aitse silinir.</summary>
    private void DropForeignAccountCache()
    {
        var current = _auth.Current?.AccountId;
        bool foreign;
        lock (_stateLock)
        {
            // Both ids must be known and differ; no cache or no signed-in account keeps the cache
            // as it is.
            foreign = current is not null && _cachedAccountId is not null && _cachedAccountId != current;
        }
        if (foreign)
        {
            Clear();
        }
    }

    /// <summary>Değeri değişen (veya null ile tüm) depo oturumlarını sıfırlar.</summary>
    private void ResetDepotSessions(IReadOnlyCollection<string>? keys)
    {
        try
        {
            HashSet<FiyatKaynak>? sources = null;
            if (keys is not null)
            {
                sources = new HashSet<FiyatKaynak>();
                foreach (var key in keys)
                {
                    // Keys are parsed case-insensitively as FiyatKaynak; keys that match no member
                    // are ignored.
                    if (Enum.TryParse(key, true, out FiyatKaynak source))
                    {
                        sources.Add(source);
                        if (source == FiyatKaynak.Farmazon)
                        {
                            sources.Add(FiyatKaynak.FarmazonRx); // ortak oturum
                        }
                    }
                }
                // A non-null list with no depot key returns without touching any service, whereas
                // null resets all of them.
                if (sources.Count == 0)
                {
                    return; // depo anahtarı olmayan bir şey değişti
                }
            }
            // Each reset has its own try, so one failing service does not stop the rest; the outer
            // catch covers service resolution.
            foreach (var service in _services.GetServices<IDepoFiyatService>())
            {
                if (sources is null || sources.Contains(service.Kaynak))
                {
                    try
                    {
                        service.ResetSession();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "{Kaynak} oturumu sıfırlanırken hata.", service.Kaynak);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Depo oturumları sıfırlanırken hata.");
        }
    }

    /// <summary>Bilgisi tanımlı depolara arka planda giriş yapılır.</summary>
    private void SchedulePreheat()
    {
        if (!PreheatEnabled)
        {
            return;
        }
        // The task is not awaited: only services with configured credentials that derive from
        // CookieAuthServiceBase log in, all at once, and every error is swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.WhenAll(_services.GetServices<IDepoFiyatService>()
                    .Where(s => s.HasConfiguredCredentials())
                    .OfType<CookieAuthServiceBase>()
                    .Select(async auth =>
                    {
                        try
                        {
                            await auth.EnsureAuthenticatedAsync().ConfigureAwait(false);
                        }
                        catch
                        {
                            // Önbelleği ısıtmak sorgu başarısı sayılmaz.
                        }
                    })).ConfigureAwait(false);
            }
            catch
            {
                // Sağlayıcıların kendi oturum hataları burada yüzeye çıkmaz.
            }
        });
    }

    private void OnAuthChanged()
    {
        HandleAuthChanged(requestSync: true);
    }

    /// <summary>
    /// Oturum değişimini işler: çıkışta depo bilgileri silinir, girişte başka hesaba ait önbellek atılır ve eşitleme istenir.
    /// </summary>
    internal void HandleAuthChanged(bool requestSync)
    {
        var isAuthenticated = _auth.IsAuthenticated;
        bool logout, login;
        lock (_stateLock)
        {
            // Only transitions act; a StateChanged that keeps the user signed in does nothing.
            logout = _wasAuthenticated && !isAuthenticated;
            login = !_wasAuthenticated && isAuthenticated;
            _wasAuthenticated = isAuthenticated;
        }
        if (logout)
        {
            Clear();
        }
        else if (login)
        {
            DropForeignAccountCache();
            // With requestSync false, a login only drops a foreign cache.
            if (requestSync)
            {
                RequestSync();
            }
        }
    }

    private void OnHubChanged(string area)
    {
        // Other hub areas are ignored.
        if (area == "depots" || area == "all")
        {
            RequestSync();
        }
    }

    private void OnHubConnected() => RequestSync();

    /// <summary>
    /// TrySetResult makes repeated completions harmless; SyncCompleted fires on every attempt,
    /// including signed-out ones.
    /// </summary>
    private void CompleteReady()
    {
        TaskCompletionSource ready;
        lock (_stateLock)
        {
            ready = _ready;
        }
        ready.TrySetResult();
        SyncCompleted?.Invoke();
    }

    /// <summary>
    /// Continuations run asynchronously, so awaiting callers do not run inline inside
    /// CompleteReady.
    /// </summary>
    private static TaskCompletionSource NewReady() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Dispose()
    {
        // This detaches the handlers that Start attached, then disposes the gate.
        _auth.StateChanged -= OnAuthChanged;
        _hub.Changed -= OnHubChanged;
        _hub.Connected -= OnHubConnected;
        _gate.Dispose();
    }
}
