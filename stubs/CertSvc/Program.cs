// Stands in for the outside certificate service: it answers CertDeployTool's two calls from the
// certificates under Root, one folder per domain holding one folder per format.
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
var root = Path.Combine(app.Environment.ContentRootPath, app.Configuration["Root"]);
var credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(app.Configuration["UserName"] + ":" + app.Configuration["Password"]));

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != credentials)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next();
});

app.MapGet("/Certificate/GetCertificateEndTime", (string domain) =>
{
    var directory = Path.Combine(root, domain);
    if (!Directory.Exists(directory))
    {
        return Results.Json(new { errMsg = "no certificate for this domain" });
    }

    var file = Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Order().First(path => path.EndsWith(".pem") || path.EndsWith(".crt"));
    using var certificate = X509CertificateLoader.LoadCertificateFromFile(file);
    return Results.Json(new DateTimeOffset(certificate.NotAfter.ToUniversalTime()));
});

app.MapGet("/Certificate/GetCertificateFile", (string domain) =>
{
    var stream = new MemoryStream();
    ZipFile.CreateFromDirectory(Path.Combine(root, domain), stream);
    stream.Position = 0;
    return Results.File(stream, "application/zip", domain + ".zip");
});

app.Run();
