// Stand-in for the mail servers that the EMail library talks to, for the tests and the example on this machine:
// SMTP on 127.0.0.1:587 (STARTTLS offered, plain accepted, no AUTH) for the user's server and the mail service's
// relay, and HTTPS on 127.0.0.1:443 for the mail service's template API (POST /v1.1/email/template/batch).
// Each mail is delivered as an .eml file into <outbox>/<recipient>/. Usage: MailServer <outbox> <templates> <cert.pem>
using System.Buffers;
using System.Net;
using System.Net.Mail;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SmtpServer;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

string outbox = args[0], templates = args[1];
void Deliver(string address, byte[] eml)
{
    var mailbox = Directory.CreateDirectory(Path.Combine(outbox, address.ToLowerInvariant()));
    File.WriteAllBytes(Path.Combine(mailbox.FullName, Guid.NewGuid() + ".eml"), eml);
}

using var rsa = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
foreach (var name in new[] { "localhost", "smtp.zeptomail.com", "api.zeptomail.com" }) names.AddDnsName(name);
request.CertificateExtensions.Add(names.Build());
var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

// Mail is accepted without any AUTH step here, while the service's real relay asks for a login
// first.
var smtpOptions = new SmtpServerOptionsBuilder().ServerName("localhost")
    .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, 587)).Certificate(cert).SupportedSslProtocols(SslProtocols.None))
    .Build();
var services = new SmtpServer.ComponentModel.ServiceProvider();
services.Add(new Outbox(Deliver));
var smtp = new SmtpServer.SmtpServer(smtpOptions, services).StartAsync(CancellationToken.None);

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert)));
var app = builder.Build();
app.MapPost("/v1.1/email/template/batch", async (HttpRequest http) =>
{
    // Only the scheme prefix is checked; the real API also rejects a key it does not know.
    if (!http.Headers.Authorization.ToString().StartsWith("Zoho-enczapikey ")) return Results.StatusCode(401);
    var mail = JsonNode.Parse(await new StreamReader(http.Body).ReadToEndAsync());
    string alias = (string)mail["template_alias"], file = Path.Combine(templates, alias + ".html"), reason = null;
    var to = mail["to"].AsArray();
    if (!File.Exists(file)) reason = $"Template '{alias}' not found";
    else if (to.Any(r => !MailAddress.TryCreate((string)r["email_address"]["address"], out _))) reason = "Invalid recipient address";
    else foreach (var recipient in to)
    {
        string address = (string)recipient["email_address"]["address"];
        var lines = Regex.Replace(File.ReadAllText(file), @"\{\{(\w+)\}\}", m => recipient["merge_info"]?[m.Groups[1].Value]?.ToString() ?? "").Split('\n', 2);
        Deliver(address, Encoding.UTF8.GetBytes($"From: {mail["from"]["name"]} <{mail["from"]["address"]}>\r\nTo: <{address}>\r\n"
            + $"Subject: {lines[0].Trim()}\r\nMIME-Version: 1.0\r\nContent-Type: text/html; charset=utf-8\r\n\r\n{lines[1]}"));
    }
    var data = new[] { new { code = reason == null ? "EM_104" : "TM_4001", additional_info = Array.Empty<object>(), message = reason ?? "Email request received" } };
    return Results.Json(new { data, message = reason == null ? "OK" : "Invalid request", request_id = Guid.NewGuid().ToString("N"), @object = "email" });
});
await app.StartAsync();
File.WriteAllText(args[2], cert.ExportCertificatePem());
await Task.WhenAny(smtp, app.WaitForShutdownAsync());

class Outbox(Action<string, byte[]> deliver) : MessageStore
{
    public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        foreach (var recipient in transaction.To) deliver(recipient.AsAddress(), buffer.ToArray());
        return Task.FromResult(SmtpResponse.Ok);
    }
}
