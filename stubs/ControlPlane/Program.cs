// Stand-in for the JalnoRia corp control plane and update feed, used on machines without the real server.
// Enrolment tokens, published profiles and the offered update version come from controlplane.json beside it;
// it serves the sing-box configs in configs/ and the installer in updates/, and keeps devices, sessions and
// USB collector keys in memory until it stops.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalnoRia.Windows.Models;

var app = WebApplication.CreateBuilder(args).Build();
var root = AppContext.BaseDirectory;
var settings = JsonSerializer.Deserialize<StubSettings>(File.ReadAllText(Path.Combine(root, "controlplane.json")), JsonSerializerOptions.Web)
    ?? throw new InvalidDataException("controlplane.json is empty.");
var updateVersion = app.Configuration["UpdateVersion"] ?? settings.UpdateVersion;
var updatePath = Path.Combine(root, "updates", settings.UpdateFile);
var updateSha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(updatePath)));
var leaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var leaseKeySpki = leaseKey.ExportSubjectPublicKeyInfo();
var leaseKeyId = "stand-in-" + Convert.ToHexStringLower(SHA256.HashData(leaseKeySpki))[..16];
var devices = new ConcurrentDictionary<string, Device>();
var sessions = new ConcurrentDictionary<Guid, Session>();
var usbCollectorKeys = new ConcurrentDictionary<string, UsbCollectorKey>();

app.MapPost("/api/v1/devices/enroll", (EnrollmentRequest body) =>
{
    if (!settings.EnrollmentTokens.Contains(body.EnrollmentToken))
        return Error(403, "Enrollment token is not valid.");
    if (string.IsNullOrWhiteSpace(body.DeviceIdentifier))
        return Error(400, "Device identifier is required.");
    byte[] spki;
    try
    {
        spki = Convert.FromBase64String(body.PublicKeySpki ?? "");
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(spki, out _);
    }
    catch (Exception ex) when (ex is FormatException or CryptographicException)
    {
        return Error(400, "Device public key is not valid.");
    }
    var device = devices.AddOrUpdate(
        body.DeviceIdentifier,
        id => new Device(id, "WaitingForApproval", body.HostName, spki),
        (_, known) => known with { HostName = body.HostName, PublicKeySpki = spki });
    return Results.Ok(new EnrollmentResponse(device.Id, device.Status, ConfigurationState(device), settings.ConfigurationVersion, IsReady(device) ? settings.Profiles.Length : 0));
});

var signed = app.MapGroup("/api/v1/devices").AddEndpointFilter(async (context, next) =>
{
    if (Authenticate(context.HttpContext.Request) is not { } device)
        return Error(401, "Device request could not be verified.");
    context.HttpContext.Items[nameof(Device)] = device;
    return await next(context);
});

signed.MapGet("/sync", (HttpContext context) =>
{
    var device = Caller(context);
    var profiles = IsReady(device)
        ? settings.Profiles.Select(p => new ControlPlaneProfileManifest(p.ProfileId, p.Name, p.Revision, Sha256Hex(SourceUrl(context.Request, p)), p.Engine)).ToArray()
        : [];
    object? lease = null;
    if (IsReady(device))
    {
        var issuedAt = DateTimeOffset.UtcNow;
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new ControlPlanePolicyLeasePayload(device.Id, "Active", issuedAt, issuedAt.AddHours(1), settings.ConfigurationVersion, profiles),
            JsonSerializerOptions.Web);
        byte[] signature;
        lock (leaseKey)
            signature = leaseKey.SignData(payload, HashAlgorithmName.SHA256);
        lease = new
        {
            payloadBase64Url = Base64Url.EncodeToString(payload),
            keyId = leaseKeyId,
            algorithm = "ES256",
            signature = Convert.ToBase64String(signature),
            developmentPublicKeySpki = Convert.ToBase64String(leaseKeySpki)
        };
    }
    return Results.Ok(new
    {
        deviceStatus = device.Status,
        userStatus = device.Status == "Disabled" ? "Disabled" : "Active",
        configurationState = ConfigurationState(device),
        configurationReady = IsReady(device),
        configurationVersion = settings.ConfigurationVersion,
        policyLease = lease,
        profiles
    });
});

signed.MapGet("/profiles/{profileId}", (string profileId, HttpContext context) =>
    IsReady(Caller(context)) && Guid.TryParse(profileId, out var id) && settings.Profiles.FirstOrDefault(p => p.ProfileId == id) is { } profile
        ? Results.Ok(new ControlPlaneProfile(profile.ProfileId, profile.Name, profile.Revision, SourceUrl(context.Request, profile), profile.Engine))
        : Error(404, "Profile is not published."));

signed.MapPost("/usb-collector-key", (UsbCollectorIdentity body, HttpContext context) =>
{
    if (body.Purpose != "usb_collector" || string.IsNullOrWhiteSpace(body.PublicKeySpki))
        return Error(400, "USB collector identity is not valid.");
    var device = Caller(context);
    usbCollectorKeys[device.Id] = new UsbCollectorKey(device.Id, body.PublicKeySpki);
    return Results.NoContent();
});

signed.MapPost("/sessions", (SessionStart body, HttpContext context) =>
{
    sessions[body.SessionId] = new Session(body.SessionId, Caller(context).Id, body.ProfileId, body.StartedAt, null, null, null);
    return Results.NoContent();
});

signed.MapPost("/sessions/{sessionId}/disconnect", (string sessionId, SessionEnd body, HttpContext context) =>
{
    if (!Guid.TryParse(sessionId, out var id) || !sessions.TryGetValue(id, out var session) || session.DeviceIdentifier != Caller(context).Id)
        return Error(404, "Unknown session.");
    sessions[id] = session with { EndedAt = body.EndedAt, DownloadedBytes = body.DownloadedBytes, UploadedBytes = body.UploadedBytes };
    return Results.NoContent();
});

app.MapPost("/admin/devices/{deviceIdentifier}/approve", (string deviceIdentifier) => SetStatus(deviceIdentifier, "Active"));
app.MapPost("/admin/devices/{deviceIdentifier}/disable", (string deviceIdentifier) => SetStatus(deviceIdentifier, "Disabled"));
app.MapGet("/admin/state", () => Results.Ok(new
{
    devices = devices.Values.Select(d => new { deviceIdentifier = d.Id, d.Status, d.HostName }),
    sessions = sessions.Values.OrderBy(s => s.StartedAt),
    usbCollectorKeys = usbCollectorKeys.Values
}));

app.MapGet("/configs/{name}", (string name) => settings.Profiles.Any(p => p.File == name)
    ? Results.File(Path.Combine(root, "configs", name), "application/json")
    : Error(404, "Config not found."));
app.MapGet("/updates/latest.json", (HttpRequest request) => Results.Ok(new
{
    windows = (object?)null,
    windows_corp = new { version = updateVersion, url = $"{BaseUrl(request)}/updates/{settings.UpdateFile}", sha256 = updateSha256 }
}));
app.MapGet("/updates/{file}", (string file) => file == settings.UpdateFile
    ? Results.File(updatePath, "application/octet-stream", file)
    : Error(404, "Update file not found."));

app.Run();

Device? Authenticate(HttpRequest request)
{
    var timestamp = request.Headers["X-Device-Timestamp"].ToString();
    if (!devices.TryGetValue(request.Headers["X-Device-Id"].ToString(), out var device)
        || !long.TryParse(timestamp, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
        || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300)
        return null;
    try
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(device.PublicKeySpki, out _);
        var data = Encoding.UTF8.GetBytes($"{request.Method.ToUpperInvariant()}\n{request.Path}\n{timestamp}");
        return key.VerifyData(data, Convert.FromBase64String(request.Headers["X-Device-Signature"].ToString()), HashAlgorithmName.SHA256) ? device : null;
    }
    catch (FormatException)
    {
        return null;
    }
}

IResult SetStatus(string deviceIdentifier, string status)
{
    if (!devices.TryGetValue(deviceIdentifier, out var device))
        return Error(404, "Unknown device.");
    devices[deviceIdentifier] = device = device with { Status = status };
    return Results.Ok(new { deviceIdentifier, device.Status });
}

bool IsReady(Device device) => device.Status == "Active" && settings.Profiles.Length > 0;
string ConfigurationState(Device device) => IsReady(device) ? "Ready" : device.Status == "Disabled" ? "Disabled" : "WaitingForApproval";
string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";
string SourceUrl(HttpRequest request, PublishedProfile profile) => $"{BaseUrl(request)}/configs/{profile.File}";
static string Sha256Hex(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
static Device Caller(HttpContext context) => (Device)context.Items[nameof(Device)]!;
static IResult Error(int statusCode, string message) => Results.Json(new { error = message }, statusCode: statusCode);

record StubSettings(string[] EnrollmentTokens, long ConfigurationVersion, string UpdateVersion, string UpdateFile, PublishedProfile[] Profiles);
record PublishedProfile(Guid ProfileId, string Name, long Revision, string Engine, string File);
record Device(string Id, string Status, string? HostName, byte[] PublicKeySpki);
record Session(Guid SessionId, string DeviceIdentifier, Guid ProfileId, DateTimeOffset StartedAt, DateTimeOffset? EndedAt, long? DownloadedBytes, long? UploadedBytes);
record UsbCollectorKey(string DeviceIdentifier, string PublicKeySpki);
record EnrollmentRequest(string? EnrollmentToken, string? DeviceIdentifier, string? PublicKeySpki, string? HostName);
record UsbCollectorIdentity(string? Purpose, string? PublicKeySpki);
record SessionStart(Guid SessionId, Guid ProfileId, DateTimeOffset StartedAt);
record SessionEnd(DateTimeOffset EndedAt, long DownloadedBytes, long UploadedBytes);
