using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using HikariDenwaSimulator;

var checkStartup = args.Contains("--check-startup");
var portArgument = args.SingleOrDefault(arg => arg.StartsWith("--port=", StringComparison.Ordinal));
// For "--port=9000" the text after the prefix gives 9000. int.Parse throws on non-numeric text,
// and SingleOrDefault throws if the switch is given twice.
var uiPort = portArgument is null ? 8765 : int.Parse(portArgument["--port=".Length..]);
if (uiPort is < 1024 or > 65535)
{
	throw new ArgumentException("画面用ポートは1024～65535を指定してください。");
}

var originAddress = $"http://127.0.0.1:{uiPort}";
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
	Args = args.Where(arg => arg != "--check-startup" && !arg.StartsWith("--port=", StringComparison.Ordinal)).ToArray(),
	ContentRootPath = AppContext.BaseDirectory,
	WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot")
});
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.UseUrls(originAddress);
// A null naming policy keeps property names as declared, so JSON uses names like "Error" and
// "Destination" rather than camelCase.
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
// This server-wide 64 MiB cap is the ceiling; the middleware lowers it for each request.
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 64L * 1024 * 1024);
var app = builder.Build();
var localAuth = new LocalApiAuth(Directory.GetCurrentDirectory(), uiPort);
if (!checkStartup)
{
	// The credential is published only after listening starts and removed on stop. Check mode
	// skips both, so it leaves nothing behind.
	app.Lifetime.ApplicationStarted.Register(localAuth.Publish);
	app.Lifetime.ApplicationStopped.Register(localAuth.Remove);
}
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("起動完了: " + originAddress + " （このターミナルを開いたまま使ってください。終了はCtrl+C）"));
using var session = new DesktopSession(Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json"));
// Disposal starts as soon as shutdown begins, and the using declaration disposes the session again
// when the top-level code ends.
app.Lifetime.ApplicationStopping.Register(session.Dispose);
app.Use(async (context, next) =>
{
	if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } sizeFeature)
	{
		// The fax upload route gets 67,108,864 bytes and every other request gets 65,536. This
		// applies only while the feature is still writable, before the body has been read.
		sizeFeature.MaxRequestBodySize = context.Request.Path == "/api/fax/document" ? 64L * 1024 * 1024 : 64L * 1024;
	}
	// Host and port must match exactly, so a request addressed to "localhost:8765" is refused with
	// 403.
	if (context.Request.Host.Host != "127.0.0.1" || context.Request.Host.Port != uiPort)
	{
		context.Response.StatusCode = StatusCodes.Status403Forbidden;
		return;
	}
	if (context.Request.Path.StartsWithSegments("/api"))
	{
		if (!localAuth.Accepts(context.Request.Headers.Authorization.ToString()))
		{
			context.Response.StatusCode = StatusCodes.Status401Unauthorized;
			context.Response.Headers.CacheControl = "no-store";
			await context.Response.WriteAsJsonAsync(new { Error = "利用者の認証情報を確認できません。起動メニューから開き直してください。" });
			return;
		}
	}
	// Requests other than GET and HEAD must carry X-Hikari-Local: 1. An Origin header may be
	// absent, but if it is present it must equal originAddress exactly.
	if (context.Request.Method is not ("GET" or "HEAD"))
	{
		var origin = context.Request.Headers.Origin.ToString();
		if (context.Request.Headers["X-Hikari-Local"] != "1" || (origin.Length > 0 && origin != originAddress))
		{
			context.Response.StatusCode = StatusCodes.Status403Forbidden;
			return;
		}
	}
	// These headers are set before next runs, so static files get them too.
	context.Response.Headers.ContentSecurityPolicy = "default-src 'self'; script-src 'self'; style-src 'self'; object-src 'none'; base-uri 'none'; frame-ancestors 'none'";
	context.Response.Headers.XContentTypeOptions = "nosniff";
	context.Response.Headers.CacheControl = "no-store";
	try
	{
		await next(context);
	}
	catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or System.Net.Sockets.SocketException or DllNotFoundException or JsonException)
	{
		// Only the listed exception types become a 400 with the exception message. Any other
		// exception passes up to the host.
		context.Response.StatusCode = StatusCodes.Status400BadRequest;
		await context.Response.WriteAsJsonAsync(new { Error = ex.Message });
	}
});
// This must come before UseStaticFiles so that "/" is rewritten to index.html before files are
// looked up.
app.UseDefaultFiles();
app.UseStaticFiles();
app.MapGet("/api/state", () => session.State());
app.MapGet("/api/about", () => new
{
	Name = "HikariDenwaSimulator.Linux",
	ProcessId = Environment.ProcessId,
	Build = File.GetLastWriteTimeUtc(typeof(DesktopSession).Assembly.Location).ToString("O")
});
app.MapPost("/api/settings", (SimulatorConfig config) =>
{
	session.Save(config);
	return Results.Ok();
});
app.MapPost("/api/start", () =>
{
	session.Start();
	return Results.Ok();
});
app.MapPost("/api/stop", () =>
{
	session.Stop();
	return Results.Ok();
});
app.MapPost("/api/session/start", (SimulatorConfig config) =>
{
	session.StartAutomatic(config);
	return Results.Accepted();
});
app.MapPost("/api/session/stop", () =>
{
	session.StopAutomatic();
	return Results.Accepted();
});
app.MapPost("/api/scenario", (ScenarioInput input) =>
{
	session.SetScenario(input.Name);
	return Results.Ok();
});
app.MapPost("/api/answer", (CallInput input) =>
{
	session.Answer(input.Id);
	return Results.Accepted();
});
app.MapPost("/api/hold", (CallInput input) =>
{
	session.Hold(input.Id);
	return Results.Accepted();
});
app.MapPost("/api/hangup", (CallInput input) =>
{
	session.Hangup(input.Id);
	return Results.Ok();
});
app.MapPost("/api/call", (DialInput input) =>
{
	session.Call(input.Destination, input.Caller, input.Presentation);
	return Results.Accepted();
});
app.MapPost("/api/capacity/start", (CapacityInput input) =>
{
	session.StartCapacityTest(input.Destination, input.Caller, input.MaxCalls, input.HoldSeconds, input.IgnoreContractLimit, input.Presentation);
	return Results.Accepted();
});
app.MapPost("/api/capacity/stop", () =>
{
	session.CancelCapacityTest();
	return Results.Accepted();
});
app.MapGet("/api/network/plan", () => session.NetworkPlan());
app.MapPost("/api/network/{operation}", (string operation) =>
{
	session.NetworkOperation(operation);
	return Results.Accepted();
});
app.MapPost("/api/fax/send", (DialInput input) =>
{
	session.SendFax(input.Destination, input.Caller, input.Presentation);
	return Results.Accepted();
});
app.MapPost("/api/fax/clear", () =>
{
	session.ClearFax();
	return Results.Ok();
});
app.MapPost("/api/fax/document", async (HttpRequest request) =>
{
	var form = await request.ReadFormAsync(request.HttpContext.RequestAborted);
	var file = form.Files.GetFile("document") ?? throw new ArgumentException("FAX原稿を選択してください。");
	// The 63 MB file limit stays below the 64 MiB request limit, which leaves room for multipart
	// overhead.
	if (file.Length < 1 || file.Length > 63L * 1024 * 1024 || !FaxDocumentConverter.IsSupported(file.FileName)) throw new ArgumentException("63MB以内のPDF・PNG・JPEG・BMP・TIFFを選択してください。");
	// Each upload gets its own new directory. On Linux it is limited to owner read, write and
	// execute.
	var directory = Path.Combine(Path.GetTempPath(), "HikariFaxUploads", Guid.NewGuid().ToString("N"));
	Directory.CreateDirectory(directory);
	if (OperatingSystem.IsLinux()) File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
	// The client's file name supplies only the lowercased extension here. CreateNew makes the
	// write fail if the file already exists.
	var path = Path.Combine(directory, "original" + Path.GetExtension(file.FileName).ToLowerInvariant());
	try
	{
		await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
		{
			await file.CopyToAsync(output, request.HttpContext.RequestAborted);
		}
		await session.PrepareFaxAsync(path, Path.GetFileName(file.FileName), request.HttpContext.RequestAborted);
		return Results.Ok();
	}
	catch
	{
		// On any failure, including cancellation, the file and its directory are deleted and the
		// exception is rethrown so the middleware can map it.
		if (File.Exists(path)) File.Delete(path);
		Directory.Delete(directory);
		throw;
	}
});
app.MapGet("/api/fax/received", () =>
{
	var directory = SimulatorPaths.FaxReceiveDirectory;
	if (!Directory.Exists(directory)) return Array.Empty<string>();
	// The results are file names only, sorted descending by name rather than by file time, and at
	// most 100 are returned.
	return Directory.GetFiles(directory, "*.tif").Select(Path.GetFileName).OrderDescending().Take(100).ToArray();
});
app.MapGet("/api/fax/received/{name}", (string name) =>
{
	// A name with any directory part, or one not ending in .tif, is rejected before it is joined
	// to the receive directory.
	if (Path.GetFileName(name) != name || !name.EndsWith(".tif", StringComparison.OrdinalIgnoreCase)) return Results.BadRequest();
	var path = Path.Combine(SimulatorPaths.FaxReceiveDirectory, name);
	return File.Exists(path) ? Results.File(path, "image/tiff", name) : Results.NotFound();
});
if (checkStartup)
{
	// Check mode requires at least one mapped endpoint and the three screen files, then returns
	// before Run, so no port is opened.
	var endpoints = ((Microsoft.AspNetCore.Routing.IEndpointRouteBuilder)app).DataSources.SelectMany(source => source.Endpoints).ToArray();
	if (endpoints.Length == 0) throw new InvalidOperationException("画面用APIが登録されていません。");
	foreach (var file in new[] { "index.html", "app.js", "app.css" })
	{
		if (!File.Exists(Path.Combine(app.Environment.WebRootPath, file))) throw new FileNotFoundException("画面ファイルが見つかりません: " + file);
	}
	Console.WriteLine("画面用サーバーの構成と画面ファイルを確認しました。HTTP待受は開始していません。");
	return;
}
app.Run();

/// <summary>
/// These records are bound from the JSON request bodies, using the property names as declared.
/// </summary>
internal sealed record ScenarioInput(string Name);
internal sealed record CallInput(int Id);
internal sealed record DialInput(string Destination, string Caller, string? Presentation = null);
