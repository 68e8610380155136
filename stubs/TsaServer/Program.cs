// Stand-in for a timestamp authority: answers RFC 3161 requests (HTTP POST) on a loopback address
// with tokens signed by a key and certificate made at start, and prints the Authorization header
// of each request. Usage: TsaServer <address:port> [certificate-file to write]
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;

var key = RSA.Create(2048);
var request = new CertificateRequest("CN=Test Timestamp Authority", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
if (args.Length > 1) {
	File.WriteAllBytes(args[1], certificate.RawData);
}
var bcCertificate = DotNetUtilities.FromX509Certificate(certificate);
var tokenGenerator = new TimeStampTokenGenerator(DotNetUtilities.GetRsaKeyPair(key).Private, bcCertificate, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
tokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new[] { bcCertificate }));
var responseGenerator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);

var listener = new HttpListener();
listener.Prefixes.Add("http://" + args[0] + "/");
listener.Start();
Console.WriteLine("Listening on http://" + args[0] + "/");
for (var serial = 1; ; serial++) {
	var context = listener.GetContext();
	Console.WriteLine("Authorization: " + context.Request.Headers["Authorization"]);
	var body = new MemoryStream();
	context.Request.InputStream.CopyTo(body);
	var response = responseGenerator.Generate(new TimeStampRequest(body.ToArray()), BigInteger.ValueOf(serial), DateTime.UtcNow);
	context.Response.ContentType = "application/timestamp-reply";
	context.Response.OutputStream.Write(response.GetEncoded());
	context.Response.Close();
}
