/*
 * Stand-in for the central licence and account server that LicenseServer:BaseUrl names; it is not
 * the real server. As a licence server stand-in it always refuses sign-in and licence requests: a
 * session refresh answers 401. The account-data endpoints work in memory, per bearer token, for a
 * request that carries one. Each group of endpoints lives in its own file and is mapped here.
 *
 * Paths (relative to the base address) and shapes, as the desktop's clients use them:
 *   POST api/auth/login              → 401 (sign-in always refused)
 *   GET  api/auth/session            → 401 (session refresh always refused)
 */
using EczaneOtcFiyat.Stubs.CentralServer;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapAuth();

app.Run();

public partial class Program;
