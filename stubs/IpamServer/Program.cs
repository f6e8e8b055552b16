// Stand-in for the IPAM web server that IPAM Desktop connects to (the real server is another
// program). It serves only what the app calls: sign-in with computer trust, the pages of the
// Navigate menu, the trusted computers, languages, the published release and the logo.
// Start: dotnet run -- --urls https://localhost:PORT --user NAME:PASSWORD [--release EXE] [--logo PNG]
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var account = (app.Configuration["user"] ?? "admin:admin").Split(':', 2);
var releasePath = app.Configuration["release"];
var logoPath = app.Configuration["logo"];
var sessions = new ConcurrentDictionary<string, string>();
var trusted = new ConcurrentDictionary<string, (string Login, string Name)>();
var languages = new Dictionary<string, string> { ["en"] = "English", ["ar"] = "العربية" };
var titles = new Dictionary<string, (string En, string Ar)>
{
    ["/login"] = ("Sign in", "تسجيل الدخول"),
    ["/dashboard"] = ("Dashboard", "لوحة التحكم"),
    ["/field-map"] = ("Infrastructure Map", "خريطة البنية التحتية"),
    ["/field-map/fullscreen"] = ("Infrastructure Map (full screen)", "خريطة البنية التحتية (ملء الشاشة)"),
    ["/departments"] = ("Departments", "الأقسام"),
    ["/departments/fullscreen"] = ("Departments (full screen)", "الأقسام (ملء الشاشة)"),
    ["/desktop-app/devices"] = ("Trusted computers", "أجهزة الكمبيوتر الموثوقة"),
};

string Language(HttpContext context) => context.Request.Cookies["lang"] is { } code && languages.ContainsKey(code) ? code : "en";
string Title(HttpContext context, string path) => Language(context) == "ar" ? titles[path].Ar : titles[path].En;
IResult Page(HttpContext context, string path, string body)
{
    var lang = Language(context);
    var title = WebUtility.HtmlEncode(Title(context, path));
    return Results.Content($"<!DOCTYPE html><html lang=\"{lang}\" dir=\"{(lang == "ar" ? "rtl" : "ltr")}\"><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>", "text/html; charset=utf-8");
}
string? SignedIn(HttpContext context)
{
    if (context.Request.Cookies["session"] is { } session && sessions.TryGetValue(session, out var login)) return login;
    return context.Request.Headers["X-IPAM-Desktop-Token"].ToString() is { Length: > 0 } token && trusted.TryGetValue(token, out var device) ? device.Login : null;
}
IResult LoginForm(HttpContext context, string error) => Page(context, "/login",
    (error.Length > 0 ? $"<p class=\"error\">{WebUtility.HtmlEncode(error)}</p>" : "") +
    "<form data-refresh-login-session method=\"post\" action=\"/login\"><label>Username or email <input name=\"login\"></label><label>Password <input name=\"password\" type=\"password\"></label><button type=\"submit\">Sign in</button></form>");
const string Logout = "<form method=\"post\" action=\"/logout\"><button type=\"submit\">Sign out</button></form>";

app.MapGet("/login", (HttpContext context) => LoginForm(context, ""));
app.MapPost("/login", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    if (form["login"] != account[0] || form["password"] != account[1]) return LoginForm(context, "The username or password is incorrect.");
    var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    sessions[session] = account[0];
    context.Response.Cookies.Append("session", session, new CookieOptions { HttpOnly = true, Secure = true });
    var token = context.Request.Headers["X-IPAM-Desktop-Token"].ToString();
    if (context.Request.Headers["X-IPAM-Desktop-Trust"] == "1" && token.Length > 0)
        trusted[token] = (account[0], Uri.UnescapeDataString(context.Request.Headers["X-IPAM-Desktop-Name"].ToString()));
    return Results.Redirect("/dashboard");
});
app.MapPost("/logout", (HttpContext context) =>
{
    if (context.Request.Cookies["session"] is { } session) sessions.TryRemove(session, out _);
    context.Response.Cookies.Delete("session");
    return Results.Redirect("/login");
});
foreach (var path in titles.Keys.Where(path => path != "/login"))
    app.MapGet(path, (HttpContext context) =>
    {
        if (SignedIn(context) is not { } login) return Results.Redirect("/login");
        var body = path != "/desktop-app/devices" ? "<p>Signed in as " + WebUtility.HtmlEncode(login) + ".</p>"
            : "<ul>" + string.Concat(trusted.Values.Where(device => device.Login == login).Select(device => "<li>" + WebUtility.HtmlEncode(device.Name) + "</li>")) + "</ul>";
        return Page(context, path, body + Logout);
    });
app.MapGet("/desktop-app/connect", (HttpContext context) =>
{
    var token = context.Request.Headers["X-IPAM-Desktop-Token"].ToString();
    if (SignedIn(context) is not { } login || token.Length == 0) return Results.Redirect("/login");
    var name = Uri.UnescapeDataString(context.Request.Headers["X-IPAM-Desktop-Name"].ToString());
    trusted[token] = (login, name.Length > 0 ? name : trusted.TryGetValue(token, out var device) ? device.Name : context.Request.Headers.UserAgent.ToString());
    return Results.Redirect("/desktop-app/devices");
});
app.MapGet("/locale/{code}", (HttpContext context, string code) =>
{
    if (languages.ContainsKey(code)) context.Response.Cookies.Append("lang", code);
    var back = context.Request.Headers.Referer.ToString();
    return Results.Redirect(Uri.TryCreate(back, UriKind.Absolute, out var referer) && referer.Authority == context.Request.Host.Value ? referer.PathAndQuery : "/dashboard");
});
app.MapGet("/desktop-app/languages", () => Results.Json(new { languages = languages.Select(pair => new { code = pair.Key, name = pair.Value }) }));
string? Sha256() => releasePath is null ? null : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(releasePath))).ToLowerInvariant();
app.MapGet("/desktop-app/release", () => Results.Json(new
{
    release = Sha256() is not { } sha256 ? null : new { version = AssemblyName.GetAssemblyName(releasePath!).Version?.ToString(3), sha256, size = new FileInfo(releasePath!).Length, download_url = "/desktop-app/update/" + sha256 }
}));
app.MapGet("/desktop-app/update/{sha256}", (string sha256) => Sha256() == sha256 ? Results.File(Path.GetFullPath(releasePath!), "application/octet-stream") : Results.NotFound());
app.MapGet("/branding/logo", () => logoPath is null ? Results.NotFound() : Results.File(Path.GetFullPath(logoPath), "image/png"));
app.Run();
