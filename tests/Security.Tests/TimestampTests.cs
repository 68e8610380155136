/*
 * Runs the stub timestamp server as a child process on a free loopback port, then completes CAdES
 * signatures with the cades-t policy against it. The server prints one Authorization line per
 * request, which the test reads to see which credentials were sent. The token in the output is
 * checked to stamp the signature value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lacuna.PkiExpress;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Xunit;

namespace Security.Tests {

	/// <summary>
	/// Completions whose policy asks for a timestamp, against the stand-in authority of stubs/.
	/// </summary>
	public class TimestampTests : IDisposable {

		private readonly ProgramRun p = new ProgramRun();
		private readonly X509Certificate2 user;
		private readonly Process tsa;
		private readonly string tsaUrl;
		private readonly byte[] data = { 1, 2, 3 };

		public TimestampTests() {
			var users = this.p.MakeCertificates();
			this.user = users[0];
			File.WriteAllBytes(this.p.Path("doc.bin"), this.data);
			// Port 0 makes the system pick a free port. The listener is stopped so the server can
			// bind that port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var address = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			this.tsaUrl = "http://" + address + "/";
			this.tsa = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "TsaServer.dll"), address }) { RedirectStandardOutput = true });
			// Waits for the server's first line so no request is sent before it listens.
			this.tsa.StandardOutput.ReadLine();
		}

		public void Dispose() {
			this.tsa.Kill();
		}

		[Theory]
		[InlineData("alice:pa:ss", null, "Basic YWxpY2U6cGE6c3M=")]
		[InlineData(null, "tok123", "Bearer tok123")]
		[InlineData(null, null, "")]
		public void CadesTCarriesTheTokenAndSendsTheCredentials(string basicAuth, string token, string authorization) {
			var signature = CompleteSigCadesTests.Start(this.p, this.user, this.data, "cades-t", false, this.tsaUrl, basicAuth, token);
			Assert.Equal(0, this.p.Run("CompleteSig", "doc.bin", "td.json", signature, "out.p7s", "-tr", "ca.cer").Code);
			Assert.Equal("Authorization: " + authorization, this.tsa.StandardOutput.ReadLine());
			var signer = new CmsSignedData(File.ReadAllBytes(this.p.Path("out.p7s"))).GetSignerInfos().GetSigners().Single();
			var attribute = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
			var timestamp = new TimeStampToken(new CmsSignedData(attribute.AttrValues[0].GetEncoded()));
			// The token's message imprint must be SHA-256 of the signer's signature value.
			Assert.Equal(SHA256.HashData(signer.GetSignature()), timestamp.TimeStampInfo.GetMessageImprintDigest());
		}

		[Theory]
		[InlineData(false, "alice:pass", (int)ReturnCodes.TimestampOptionsRequired)]
		[InlineData(true, "alicepass", (int)ReturnCodes.BadSyntax)]
		[InlineData(true, ":", (int)ReturnCodes.BadSyntax)]
		public void MissingOrBadCredentialsFail(bool withUrl, string basicAuth, int code) {
			var signature = CompleteSigCadesTests.Start(this.p, this.user, this.data, "cades-t", false, withUrl ? this.tsaUrl : null, basicAuth);
			Assert.Equal(code, this.p.Run("CompleteSig", "doc.bin", "td.json", signature, "out.p7s", "-tr", "ca.cer").Code);
		}
	}
}
