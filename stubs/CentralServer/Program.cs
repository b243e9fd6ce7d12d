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
 *   hub  hubs/account (SignalR)      → client calls "RegisterDesktopWorker"(OnlineDesktopInfoDto);
 *                                      server calls "Changed"(string area)
 *   GET  api/workspace/orders        → WorkspaceOrderListDto {CursorUtc, Items[WorkspaceOrderLineDto]}
 *   POST api/workspace/orders        ← WorkspaceOrderListDto; adds its Items to the account → {Count}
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
app.MapCatalog();

app.Run();

public partial class Program;
