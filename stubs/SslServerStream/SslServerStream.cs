// Stand-in for Mono.Security.Protocol.Tls.SslServerStream and PrivateKeySelectionCallback
// from the old Mono.Security TLS stack, which Mono 6.8 no longer ships. Written from the
// calls in src/HTTPProcessor.cs, with only the members used there. It wraps
// System.Net.Security.SslStream (server side, TLS 1.0-1.2).
//
// The handshake happens on the first Read or Write, because HTTPProcessor attaches
// PrivateKeyCertSelectionDelegate after the constructor. The delegate is then called with
// (server certificate, null) for the RSA key; the certificate and key are joined in an
// in-memory PKCS#12 and loaded as an X509Certificate2, since assigning
// X509Certificate2.PrivateKey is not supported on Mono 6.8.

using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Mono.Security.Protocol.Tls
{
    public delegate AsymmetricAlgorithm PrivateKeySelectionCallback(X509Certificate certificate, string targetHost);

    public class SslServerStream : Stream
    {
        private static readonly object cacheLock = new object();
        private static byte[] cachedCertData;
        private static AsymmetricAlgorithm cachedKey;
        private static X509Certificate2 cachedCert;

        private readonly Stream innerStream;
        private readonly X509Certificate serverCertificate;
        private readonly bool clientCertificateRequired;
        private readonly bool ownsStream;
        private readonly object handshakeLock = new object();
        private SslStream sslStream;
        private bool disposed;

        public SslServerStream(Stream stream, X509Certificate serverCertificate, bool clientCertificateRequired, bool ownsStream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");
            if (serverCertificate == null)
                throw new ArgumentNullException("serverCertificate");
            if (!stream.CanRead || !stream.CanWrite)
                throw new ArgumentException("The stream must be readable and writable.", "stream");
            this.innerStream = stream;
            this.serverCertificate = serverCertificate;
            this.clientCertificateRequired = clientCertificateRequired;
            this.ownsStream = ownsStream;
        }

        /// <summary>Supplies the server certificate's private key during the handshake.</summary>
        public PrivateKeySelectionCallback PrivateKeyCertSelectionDelegate { get; set; }

        public override bool CanRead { get { return !disposed; } }
        public override bool CanWrite { get { return !disposed; } }
        public override bool CanSeek { get { return false; } }

        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Handshaken().Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Handshaken().Write(buffer, offset, count);
        }

        public override void Flush()
        {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);
            // Nothing is buffered before the handshake, so Flush does not start one.
            if (sslStream != null)
                sslStream.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && !disposed)
                {
                    disposed = true;
                    if (sslStream != null)
                        sslStream.Dispose(); // closes innerStream only if ownsStream
                    else if (ownsStream)
                        innerStream.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private SslStream Handshaken()
        {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);
            lock (handshakeLock)
            {
                if (sslStream == null)
                {
                    X509Certificate2 cert = CertificateWithKey();
                    SslStream ssl = new SslStream(innerStream, !ownsStream);
                    try
                    {
                        ssl.AuthenticateAsServer(cert, clientCertificateRequired,
                            SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                    }
                    catch
                    {
                        ssl.Dispose();
                        throw;
                    }
                    sslStream = ssl;
                }
                return sslStream;
            }
        }

        // The certificate joined with the key from the delegate; reused while both stay the same.
        private X509Certificate2 CertificateWithKey()
        {
            PrivateKeySelectionCallback select = PrivateKeyCertSelectionDelegate;
            AsymmetricAlgorithm key = select == null ? null : select(serverCertificate, null);
            if (key == null)
                throw new IOException("Server certificate Private Key unavailable.");

            byte[] certData = serverCertificate.GetRawCertData();
            lock (cacheLock)
            {
                if (cachedCert != null && ReferenceEquals(key, cachedKey) && SameBytes(certData, cachedCertData))
                    return cachedCert;

                string password = Guid.NewGuid().ToString("N");
                Mono.Security.X509.PKCS12 p12 = new Mono.Security.X509.PKCS12();
                p12.Password = password;
                p12.AddCertificate(new Mono.Security.X509.X509Certificate(certData));
                p12.AddPkcs8ShroudedKeyBag(key);
                X509Certificate2 cert = new X509Certificate2(p12.GetBytes(), password);
                if (!cert.HasPrivateKey)
                    throw new IOException("Server certificate Private Key could not be attached.");

                cachedCertData = certData;
                cachedKey = key;
                cachedCert = cert;
                return cert;
            }
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }
    }
}
