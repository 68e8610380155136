using System.Text;
using Newtonsoft.Json;

namespace Lacuna.PkiExpress {
	/// <summary>
	/// What the start step of a two-step signature hands to CompleteSig: JSON, byte arrays in
	/// Base64.
	/// </summary>
	class TransferData {

		public enum Formats {
			Cades,
			Pades,
			Xml,
		}

		public Formats Format { get; set; }
		public byte[] Certificate { get; set; }
		public string Policy { get; set; }
		public byte[] ToSignData { get; set; }
		public byte[] PkiTransferData { get; set; }
		public bool Detached { get; set; }
		public string XmlElementId { get; set; }
		public string TsaUrl { get; set; }
		public string TsaBasicAuth { get; set; }
		public string TsaSSLThumbprint { get; set; }
		public string TsaToken { get; set; }
		/// <summary>
		/// In seconds.
		/// </summary>
		public double? TimestampRequestTimeout { get; set; }

		public static TransferData Decode(byte[] content) {
			return JsonConvert.DeserializeObject<TransferData>(Encoding.UTF8.GetString(content));
		}
	}
}
