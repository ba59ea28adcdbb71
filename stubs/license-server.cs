// Stand-in for the licence database (Firebase Realtime Database REST reads of /tokens/{key}.json),
// for runs and tries on this machine. It always refuses: every token read answers `null`, which
// LicenseService reads as "token not found". It holds no tokens, and nothing makes it accept one.
// Start: dotnet run stubs/license-server.cs -- <port>
// Then: VIDEOOVERLAY_LICENSE_DB_URL=http://localhost:<port>
using System.Net;
using System.Text;

var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Licence stand-in on http://localhost:{port}/ (menolak semua token)");

while (true)
{
    var context = await listener.GetContextAsync();
    var path = context.Request.Url?.AbsolutePath ?? "/";
    var isTokenRead = context.Request.HttpMethod == "GET" && path.StartsWith("/tokens/");
    context.Response.StatusCode = isTokenRead ? 200 : 404;
    context.Response.ContentType = "application/json";
    var body = Encoding.UTF8.GetBytes(isTokenRead ? "null" : "{\"error\":\"not found\"}");
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
