/*
 * Stand-in for the central licence and account server that LicenseServer:BaseUrl names; it is not
 * the real server. As a licence server stand-in it always refuses sign-in and licence requests: a
 * session refresh answers 401. The account-data endpoints work in memory, per bearer token, for a
 * request that carries one. Each group of endpoints lives in its own file and is mapped here.
 *
 * Paths (relative to the base address) and shapes, as the desktop's clients use them:
 *   POST api/auth/login              → 401 (sign-in always refused)
 *   GET  api/auth/session            → 401 (session refresh always refused)
 *   GET  api/account/profile         → AccountProfileDto{Email, Phone}
 *   POST api/account/email-change    → AccountChangeResponse{Success, Message} | 409 {Error} while a link is pending
 *   POST api/account/phone-change    → the same, for the phone
 *   POST api/account/changes/{area}  → 204; the hub sends "Changed"(area) to the account's connections
 *   GET  api/account/desktop-workers → List<OnlineDesktopInfoDto> registered on the hub
 *   hub  hubs/account (SignalR)      → client calls "RegisterDesktopWorker"(OnlineDesktopInfoDto) and
 *                                      "SendMobilePriceUpdate"(MobilePriceUpdateDto); server calls
 *                                      "Changed"(string area) and "MobileScanRequested"(MobilePriceScanCommandDto)
 *   POST api/mobile/pairing-code     → MobilePairingCodeResponse{Code, QrPayload, ExpiresAt} (2 minutes, single use)
 *   GET  api/mobile/devices          → List<MobileDeviceDto> of the account's paired phones
 *   DELETE api/mobile/devices/{id}   → 204 | 404 when not the account's phone
 *   POST api/mobile/pair             ← MobilePairRequest{Code, DeviceName, Platform, AppVersion, UserDisplayName}
 *                                      (the phone) → MobilePairResponse{DeviceId, DeviceToken} | 400 {Error}
 *   POST api/mobile/scan             ← MobilePriceScanCommandDto, bearer = device token → 202
 *                                      MobileScanAccepted{RequestId, WorkerMachineName} | 503 {Error} without
 *                                      a relaying desktop; the hub sends the command to that desktop
 *   GET  api/mobile/scan/{requestId} → List<MobilePriceUpdateDto> the desktop sent back so far (device token)
 *   GET  api/account/depots          → DepotCredentialListDto{Items[DepotCredentialDto{DepotKey, Username,
 *                                      Password, LinkCode}]}
 *   POST api/account/depots          ← DepotCredentialSaveRequest{Upserts, Deletes} → DepotCredentialResult
 *                                      {Items} | 422 {Error}; the hub then sends "Changed"("depots")
 *   GET  api/workspace/orders        → WorkspaceOrderListDto {CursorUtc, Items[WorkspaceOrderLineDto]}
 *   POST api/workspace/orders        ← WorkspaceOrderListDto; adds its Items to the account → {Count}
 *   GET  api/scraper/config          → ScraperConfigManifestDto (rules and announcements; starts from
 *                                      kaynak-kurallari.json)
 *   POST api/scraper/config          ← ScraperConfigManifestDto; replaces the manifest → 204
 *   GET  api/scraper/health          → GlobalSourceHealthResponse (the base health with the last
 *                                      15 minutes of client reports folded in)
 *   POST api/scraper/health          ← GlobalSourceHealthResponse; replaces the base health → 204
 *   POST api/scraper/telemetry       ← ClientScraperHealthReportDto → 202 | 400 for an unknown source
 *   GET  api/catalog/search?q=       → List<CatalogSearchHitDto> over katalog.json
 *   GET  api/catalog/snapshot        → the catalogue as gzip JSON (CatalogSnapshotCodec) of CatalogSnapshotDto
 *   POST api/catalog/issues          ← CatalogIssueReportRequest; kept for the account → {Count}
 */
using EczaneOtcFiyat.Stubs.CentralServer;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddAccount();
var app = builder.Build();

app.MapAuth();
app.MapAccount();
app.MapOrders();
app.MapHealth();
app.MapDepots();
app.MapCatalog();
app.MapMobile();

app.Run();

public partial class Program;
