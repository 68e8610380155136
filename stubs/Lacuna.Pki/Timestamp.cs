// Stand-in for the outside PKI library's timestamp requester: an RFC 3161 request over HTTP POST,
// made and checked through BouncyCastle's TSP classes.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;

namespace Lacuna.Pki {

	public enum AuthenticationMethods {
		None,
	}

	public interface ITimestampRequester {
		/// <summary>
		/// Returns the encoded timestamp token (a CMS ContentInfo) over the digest.
		/// </summary>
		byte[] GetTimestamp(byte[] digest, DigestAlgorithm digestAlgorithm);
	}

	public class TimestampRequester : ITimestampRequester {

		private readonly string url;
		private readonly AuthenticationHeaderValue authorization;
		private readonly PKCertificateWithKey clientCertificate;

		public TimestampRequester(string url, AuthenticationMethods authenticationMethod) {
			this.url = url;
		}

		public TimestampRequester(string url, string username, string password) : this(url, AuthenticationMethods.None) {
			this.authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
		}

		public TimestampRequester(string url, string token) : this(url, AuthenticationMethods.None) {
			this.authorization = new AuthenticationHeaderValue("Bearer", token);
		}

		public TimestampRequester(string url, PKCertificateWithKey clientCertificate) : this(url, AuthenticationMethods.None) {
			this.clientCertificate = clientCertificate;
		}

		public byte[] GetTimestamp(byte[] digest, DigestAlgorithm digestAlgorithm) {
			var generator = new TimeStampRequestGenerator();
			generator.SetCertReq(true);
			var request = generator.Generate(digestAlgorithm.Oid, digest, new BigInteger(64, new SecureRandom()));
			var handler = new HttpClientHandler();
			if (this.clientCertificate != null) {
				handler.ClientCertificates.Add(this.clientCertificate.CertificateWithKey);
			}
			using (var client = new HttpClient(handler) { Timeout = PkiConfig.TimestampRequestTimeout }) {
				var content = new ByteArrayContent(request.GetEncoded());
				content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
				var message = new HttpRequestMessage(HttpMethod.Post, this.url) { Content = content };
				message.Headers.Authorization = this.authorization;
				var httpResponse = client.Send(message);
				httpResponse.EnsureSuccessStatusCode();
				var response = new TimeStampResponse(httpResponse.Content.ReadAsByteArrayAsync().Result);
				if (response.Status > 1 || response.TimeStampToken == null) {
					throw new TspException("The timestamp authority refused the request: " + response.GetStatusString());
				}
				// Checks the token's nonce and message imprint against the request.
				response.Validate(request);
				return response.TimeStampToken.GetEncoded();
			}
		}
	}
}
