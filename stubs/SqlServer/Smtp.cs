// Part of the SMTP stand-in (see Program.cs): the SmtpServer package does the protocol; this stores each message.
using System.Buffers;
using System.Net;
using SmtpServer;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace StatsGenerator.Stubs;

class Smtp : MessageStore
{
    readonly string folder;

    Smtp(string folder) => this.folder = folder;

    public static Task RunAsync(int port, string folder)
    {
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, port)))
            .Build();
        var services = new ServiceProvider();
        services.Add(new Smtp(folder));
        return new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
    }

    /// <summary>
    /// Each message is written to a file and answered with OK, never delivered, unlike a real SMTP
    /// server, which relays it to its recipients.
    /// </summary>
    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        string name = $"{DateTime.Now:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml";
        await using (var file = File.Create(Path.Combine(folder, name + ".part")))
        {
            foreach (var segment in buffer)
                await file.WriteAsync(segment, cancellationToken);
        }
        File.Move(Path.Combine(folder, name + ".part"), Path.Combine(folder, name));
        return SmtpResponse.Ok;
    }
}
