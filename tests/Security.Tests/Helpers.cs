/*
 * ProgramRun isolates each test. Dir is a new temporary folder, and Run starts the built program
 * through dotnet in that folder with HOME pointed at it, so settings saved by one run are seen
 * only by later runs of the same instance. MakeCertificates provides a CA, written as ca.cer, and
 * user certificates with keys, which the tests use to sign start-step data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests {

	/// <summary>
	/// Runs the built program as a user would, in a folder of its own that is also its HOME.
	/// </summary>
	public class ProgramRun {

		public string Dir { get; } = Directory.CreateTempSubdirectory("security-test").FullName;

		public string Path(string name) => System.IO.Path.Combine(this.Dir, name);

		/// <summary>
		/// The cast selects the IEnumerable overload instead of calling this method again.
		/// </summary>
		public (int Code, string Out, string Err, byte[] Bytes) Run(params string[] args) => this.Run((System.Collections.Generic.IEnumerable<string>)args);

		public (int Code, string Out, string Err, byte[] Bytes) Run(System.Collections.Generic.IEnumerable<string> args) {
			var info = new ProcessStartInfo("dotnet") { WorkingDirectory = this.Dir, RedirectStandardOutput = true, RedirectStandardError = true };
			info.ArgumentList.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "Security.dll"));
			foreach (var arg in args) {
				info.ArgumentList.Add(arg);
			}
			info.Environment["HOME"] = this.Dir;
			using (var process = Process.Start(info)) {
				var bytes = new MemoryStream();
				// Reads stderr asynchronously while stdout is copied, so a child that fills the
				// stderr pipe cannot block while stdout is being read.
				var err = process.StandardError.ReadToEndAsync();
				process.StandardOutput.BaseStream.CopyTo(bytes);
				process.WaitForExit();
				// Out is stdout decoded as UTF-8. Bytes is the raw stdout, for binary output such
				// as a PFX.
				return (process.ExitCode, System.Text.Encoding.UTF8.GetString(bytes.ToArray()), err.Result, bytes.ToArray());
			}
		}

		/// <summary>
		/// The user certificates, with their keys, that a CA issued; the CA's is written to ca.cer.
		/// </summary>
		public X509Certificate2[] MakeCertificates(params string[] userNames) {
			var caKey = RSA.Create(2048);
			var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			// Marks the certificate as a critical CA with no path-length limit, and the next line
			// limits its key to signing certificates.
			caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
			caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
			var ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
			// With no names given, a single "Test User" is issued. The serial number ends with the
			// index, so two users get different serials.
			var users = (userNames.Length == 0 ? new[] { "Test User" } : userNames).Select((name, i) => {
				var userKey = RSA.Create(2048);
				var userRequest = new CertificateRequest("CN=" + name, userKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				// CopyWithPrivateKey attaches the user's key, so tests can sign as that user.
				return userRequest.Create(ca, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddDays(30), new byte[] { 1, 2, 3, (byte)i }).CopyWithPrivateKey(userKey);
			}).ToArray();
			File.WriteAllBytes(this.Path("ca.cer"), ca.RawData);
			return users;
		}
	}
}
