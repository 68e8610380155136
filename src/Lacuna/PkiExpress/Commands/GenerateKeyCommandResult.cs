/*
 * Holds the output of key generation, a key string and an optional CSR, and renders them as text.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Lacuna.Pki;

namespace Lacuna.PkiExpress.Commands {
	class GenerateKeyCommandResult {

		public string Key { get; set; }
		public string Csr { get; set; }

		/// <summary>
		/// The key line is always written; the CSR follows after a blank line only when it is
		/// present and non-empty.
		/// </summary>
		public override string ToString() {
			var output = new StringBuilder();
			output.AppendLine(Key);
			if (!string.IsNullOrEmpty(Csr)) {
				output.AppendLine();
				output.AppendLine(Csr);
			}
			return output.ToString();
		}

	}
}
