// Part of the stand-in for the game's servers: TLS and the frame format that the in-app
// notification (IAN) server and the lobby server share with the game's CarGameServer class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace CarGame.GameServer
{
    /// <summary>
    /// The server certificate: one for "localhost" and 127.0.0.1, made at start and signed by a local
    /// authority. The authority is made on the first start and kept, with its key, in this user's .NET
    /// certificate store (CurrentUser\My); its public part goes to CurrentUser\Root, which .NET trusts for
    /// this user, so the game's CarGameServer.ValidateRemoteCertificate accepts the server.
    /// </summary>
    public static class Tls
    {
        private const string AuthorityName = "CN=Stand-in game server local authority";

        public static X509Certificate2 CreateCertificate()
        {
            X509Certificate2 authority = LocalAuthority();
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                byte[] serialNumber = RandomNumberGenerator.GetBytes(8);
                using (X509Certificate2 signed = request.Create(authority, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serialNumber))
                using (X509Certificate2 certificate = signed.CopyWithPrivateKey(rsa))
                {
                    // A round trip through PKCS#12 gives a certificate whose key SslStream can use
                    // on every platform.
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
                }
            }
        }

        /// <summary>The authority kept in CurrentUser\My, made there on first use, and trusted in CurrentUser\Root.</summary>
        private static X509Certificate2 LocalAuthority()
        {
            using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                my.Open(OpenFlags.ReadWrite);
                root.Open(OpenFlags.ReadWrite);
                X509Certificate2 authority = null;
                foreach (X509Certificate2 kept in my.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, AuthorityName, false))
                {
                    if (kept.HasPrivateKey && kept.NotAfter > DateTime.Now.AddYears(1)) authority = kept;
                }
                if (authority == null)
                {
                    using (RSA rsa = RSA.Create(2048))
                    {
                        var request = new CertificateRequest(AuthorityName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
                        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
                        using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)))
                        {
                            authority = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
                        }
                    }
                    my.Add(authority);
                }
                root.Add(X509CertificateLoader.LoadCertificate(authority.RawData));
                return authority;
            }
        }
    }

    /// <summary>
    /// One TLS connection carrying frames: a 4-byte big-endian length N, then N bytes of UTF-8 JSON
    /// holding one object (CarGameServer.CreateProtocolMessage). Frames are sent through a queue
    /// written by one task, so Send never blocks and never overlaps another write.
    /// </summary>
    public sealed class FrameConnection
    {
        public const int MaxFrameLength = 1 << 20;
        private static int lastId;

        private readonly TcpClient client;
        private readonly SslStream stream;
        private readonly Logger log;
        private readonly Channel<byte[]> outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        private int closed;

        private FrameConnection(TcpClient client, SslStream stream, string kind, Logger log)
        {
            this.client = client;
            this.stream = stream;
            this.log = log;
            Kind = kind;
            Id = Interlocked.Increment(ref lastId);
            _ = WriteLoop();
        }

        public int Id { get; }
        public string Kind { get; }
        public bool IsClosed => Volatile.Read(ref closed) != 0;

        public static async Task<FrameConnection> AcceptAsync(TcpClient client, X509Certificate2 certificate, string kind, Logger log, CancellationToken cancellation)
        {
            var stream = new SslStream(client.GetStream(), false);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = certificate,
                    ClientCertificateRequired = false,
                    EnabledSslProtocols = SslProtocols.None,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                }, timeout.Token);
            }
            return new FrameConnection(client, stream, kind, log);
        }

        /// <summary>
        /// The next object from the client, or null when the connection has ended. Empty frames
        /// are skipped; a frame that is not a JSON object is logged and skipped.
        /// </summary>
        public async Task<JsonObject> ReadAsync(CancellationToken cancellation)
        {
            var header = new byte[4];
            while (true)
            {
                try
                {
                    await stream.ReadExactlyAsync(header, cancellation);
                }
                catch (EndOfStreamException)
                {
                    return null;
                }
                int length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
                if (length < 0 || length > MaxFrameLength)
                {
                    throw new InvalidDataException("Frame length " + length + " is out of range.");
                }
                if (length == 0)
                {
                    continue;
                }
                var content = new byte[length];
                try
                {
                    await stream.ReadExactlyAsync(content, cancellation);
                }
                catch (EndOfStreamException)
                {
                    return null;
                }
                string text = Encoding.UTF8.GetString(content);
                JsonObject obj = null;
                try
                {
                    obj = JsonNode.Parse(text) as JsonObject;
                }
                catch (JsonException)
                {
                }
                if (obj == null)
                {
                    log.Line(Kind + " #" + Id + " in (not a JSON object, ignored): " + text);
                    continue;
                }
                log.Line(Kind + " #" + Id + " in  " + Logger.Redact(obj));
                return obj;
            }
        }

        public void Send(JsonObject obj)
        {
            if (IsClosed)
            {
                return;
            }
            string text = obj.ToJsonString();
            log.Line(Kind + " #" + Id + " out " + Logger.Redact(obj));
            byte[] data = Encoding.UTF8.GetBytes(text);
            var frame = new byte[data.Length + 4];
            frame[0] = (byte)(data.Length >> 24);
            frame[1] = (byte)(data.Length >> 16);
            frame[2] = (byte)(data.Length >> 8);
            frame[3] = (byte)data.Length;
            Buffer.BlockCopy(data, 0, frame, 4, data.Length);
            outgoing.Writer.TryWrite(frame);
        }

        /// <summary>Closes the connection once the frames already queued have been written.</summary>
        public void Close()
        {
            if (Interlocked.Exchange(ref closed, 1) == 0)
            {
                outgoing.Writer.TryComplete();
            }
        }

        /// <summary>Closes the connection at once, dropping queued frames.</summary>
        public void Abort()
        {
            Interlocked.Exchange(ref closed, 1);
            outgoing.Writer.TryComplete();
            Dispose();
        }

        private async Task WriteLoop()
        {
            try
            {
                await foreach (byte[] frame in outgoing.Reader.ReadAllAsync())
                {
                    await stream.WriteAsync(frame);
                    await stream.FlushAsync();
                }
            }
            catch (Exception)
            {
                // The peer is gone; the read side sees the end of the connection as well.
            }
            Interlocked.Exchange(ref closed, 1);
            Dispose();
        }

        private void Dispose()
        {
            try
            {
                stream.Dispose();
            }
            catch (Exception)
            {
            }
            client.Dispose();
        }
    }

    /// <summary>
    /// Accepts TCP connections on 127.0.0.1 only, does the TLS handshake and hands each
    /// connection to the handler. Port 0 picks a free port; Port tells the bound one.
    /// </summary>
    public sealed class TlsFrameListener
    {
        private readonly string kind;
        private readonly int requestedPort;
        private readonly X509Certificate2 certificate;
        private readonly Logger log;
        private readonly Func<FrameConnection, CancellationToken, Task> handler;
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private readonly HashSet<FrameConnection> connections = new HashSet<FrameConnection>();
        private TcpListener listener;

        public TlsFrameListener(string kind, int port, X509Certificate2 certificate, Logger log, Func<FrameConnection, CancellationToken, Task> handler)
        {
            this.kind = kind;
            requestedPort = port;
            this.certificate = certificate;
            this.log = log;
            this.handler = handler;
        }

        public int Port { get; private set; }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, requestedPort);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = AcceptLoop();
        }

        public void Stop()
        {
            stopping.Cancel();
            if (listener != null)
            {
                listener.Stop();
            }
            FrameConnection[] open;
            lock (connections)
            {
                open = new FrameConnection[connections.Count];
                connections.CopyTo(open);
            }
            foreach (FrameConnection connection in open)
            {
                connection.Abort();
            }
        }

        private async Task AcceptLoop()
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(stopping.Token);
                }
                catch (Exception)
                {
                    break;
                }
                _ = Serve(client);
            }
        }

        private async Task Serve(TcpClient client)
        {
            client.NoDelay = true;
            string remote = client.Client.RemoteEndPoint == null ? "?" : client.Client.RemoteEndPoint.ToString();
            FrameConnection connection = null;
            try
            {
                connection = await FrameConnection.AcceptAsync(client, certificate, kind, log, stopping.Token);
                lock (connections)
                {
                    connections.Add(connection);
                }
                log.Line(kind + " #" + connection.Id + " connected from " + remote);
                await handler(connection, stopping.Token);
            }
            catch (Exception e) when (!stopping.IsCancellationRequested)
            {
                log.Line(kind + (connection == null ? " handshake with " + remote : " #" + connection.Id) + " failed: " + e.GetType().Name + ": " + e.Message);
            }
            catch (Exception)
            {
                // Cut by Stop.
            }
            finally
            {
                if (connection == null)
                {
                    client.Dispose();
                }
                else
                {
                    connection.Close();
                    lock (connections)
                    {
                        connections.Remove(connection);
                    }
                    log.Line(kind + " #" + connection.Id + " closed");
                }
            }
        }
    }
}
