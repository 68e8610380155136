/*
 * Static helpers shared by the command-line commands. They turn user-supplied options into signing
 * objects: input strings become byte arrays and digest algorithms, store options become a single
 * certificate with its key, and policy identifiers become XML, PAdES or CAdES policy wrappers
 * whose network needs are checked against the offline flag. They also build trust arbitrators and
 * timestamp requesters and set process-wide download timeouts. Failures are raised as
 * CommandException with a ReturnCodes value, so each kind of failure maps to a distinct exit code.
 * File reads go through EnsureFileExists first, which keeps "not found" apart from other I/O
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Lacuna.RestPki.Api;
using Lacuna.Pki;
using Lacuna.PkiExpress.Commands;
using Lacuna.Pki.Xml;
using Lacuna.Pki.Stores;
using Lacuna.Pki.Cades;
using Lacuna.Pki.Pades;

namespace Lacuna.PkiExpress {
	static class Util {

        /// <summary>
        /// Base64 DER encoding of the test root certificate that LacunaTestPkiRoot decodes on
        /// demand.
        /// </summary>
        private const string LacunaTestPkiRootContent = "MIIGGTCCBAGgAwIBAgIBATANBgkqhkiG9w0BAQ0FADBfMQswCQYDVQQGEwJCUjETMBEGA1UECgwKSUNQLUJyYXNpbDEdMBsGA1UECwwUTGFjdW5hIFNvZnR3YXJlIC0gTFMxHDAaBgNVBAMME0xhY3VuYSBSb290IFRlc3QgdjEwHhcNMTUwMTE2MTk1MjQ1WhcNMjUwMTE2MTk1MTU1WjBfMQswCQYDVQQGEwJCUjETMBEGA1UECgwKSUNQLUJyYXNpbDEdMBsGA1UECwwUTGFjdW5hIFNvZnR3YXJlIC0gTFMxHDAaBgNVBAMME0xhY3VuYSBSb290IFRlc3QgdjEwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQCDm5ey0c4ij8xnDnV2EBATjJbZjteEh8BBiGtVx4dWpXbWQ6hEw8E28UyLsF6lCM2YjQge329g7hMANnrnrNCvH1ny4VbhHMe4eStiik/GMTzC79PYS6BNfsMsS6+W18a45eyi/2qTIHhJYN8xS4/7pAjrVpjL9dubALdiwr26I3a4S/h9vD2iKJ1giWnHU74ckVp6BiRXrz2ox5Ps7p420VbVU6dTy7QR2mrhAus5va9VeY1LjvCH9S9uSf6kt+HP1Kj7hlOOlcnluXmuD/IN68/CQeC+dLOr0xKmDvYv7GWluXhxpUZmh6NaLzSGzGNACobOezKmby06s4CvsmMKQuZrTx113+vJkYSgI2mBN5v8LH60DzuvIhMvDLWPZCwfnyGCNHBwBbdgzBWjsfuSFJyaKdJLmpu5OdWNOLjvexqEC9VG83biYr+8XMiWl8gUW8SFqEpNoLJ59nwsRf/R5R96XTnG3mdVugcyjR9xe/og1IgJFf9Op/cBgCjNR/UAr+nizHO3Q9LECnu1pbTtGZguGDMABc+/CwKyxirwlRpiu9DkdBlNRgdd5IgDkcgFkTjmA41ytU0LOIbxpKHn9/gZCevq/8CyMa61kgjzg1067BTslex2xUZm44oVGrEdx5kg/Hz1Xydg4DHa4qlG61XsTDJhM84EvnJr3ZTYOwIDAQABo4HfMIHcMDwGA1UdIAQ1MDMwMQYFYEwBAQAwKDAmBggrBgEFBQcCARYaaHR0cDovL2xhY3VuYXNvZnR3YXJlLmNvbS8wOwYDVR0fBDQwMjAwoC6gLIYqaHR0cDovL2NhdGVzdC5sYWN1bmFzb2Z0d2FyZS5jb20vY3Jscy9yb290MB8GA1UdIwQYMBaAFPtdXjCI7ZOfGUg8mrCoEw9z9zywMB0GA1UdDgQWBBT7XV4wiO2TnxlIPJqwqBMPc/c8sDAPBgNVHRMBAf8EBTADAQH/MA4GA1UdDwEB/wQEAwIBBjANBgkqhkiG9w0BAQ0FAAOCAgEAN/b8hNGhBrWiuE67A8kmom1iRUl4b8FAA8PUmEocbFv/BjLpp2EPoZ0C+I1xWT5ijr4qcujIMsjOCosmv0M6bzYvn+3TnbzoZ3tb0aYUiX4ZtjoaTYR1fXFhC7LJTkCN2phYdh4rvMlLXGcBI7zA5+Ispm5CwohcGT3QVWun2zbrXFCIigRrd3qxRbKLxIZYS0KW4X2tetRMpX6DPr3MiuT3VSO3WIRG+o5Rg09L9QNXYQ74l2+1augJJpjGYEWPKzHVKVJtf1fj87HN/3pZ5Hr2oqDvVUIUGFRj7BSel9BgcgVaWqmgTMSEvQWmjq0KJpeqWbYcXXw8lunuJoENEItv+Iykv3NsDfNXgS+8dXSzTiV1ZfCdfAjbalzcxGn522pcCceTyc/iiUT72I3+3BfRKaMGMURu8lbUMxd/38Xfut3Kv5sLFG0JclqD1rhI15W4hmvb5bvol+a/WAYT277jwdBO8BVSnJ2vvBUzH9KAw6pAJJBCGw/1dZkegLMFibXdEzjAW4z7wyx2c5+cmXzE/2SFV2cO3mJAtpaO99uwLvj3Y3quMBuIhDGD0ReDXNAniXXXVPfE96NUcDF2Dq2g8kj+EmxPy6PGZ15p1XZO1yiqsGEVreIXqgcU1tPUv8peNYb6jHTHuUyXGTzbsamGZFEDsLG7NRxg0eZWP1w=";

        /// <summary>
        /// Cache for LacunaTestPkiRoot, null until the property is first read.
        /// </summary>
        private static PKCertificate _lacunaTestPkiRoot;

        public const string DEFAULT_RESTPKI_ENDPOINT = "https://localhost/";
        public const int DEFAULT_HTTP_TIMEOUT = 100;
        public const int DEFAULT_RETRY_TIMEOUT = 30;
        
        /// <summary>
        /// Encoding used when PEM files are read or written as text.
        /// </summary>
        public static readonly Encoding PemFileEncoding = Encoding.ASCII;
        private static readonly Serilog.ILogger logger = Serilog.Log.ForContext(typeof(Util));

        public static PKCertificate LacunaTestPkiRoot {
            get {
                // Decodes the embedded certificate on first access and reuses the cached object
                // afterwards.
                if (_lacunaTestPkiRoot == null)
                {
                    _lacunaTestPkiRoot = PKCertificate.Decode(Convert.FromBase64String(LacunaTestPkiRootContent));
                }
                return _lacunaTestPkiRoot;
            }
        }

		public static string GetThumbprint(PKCertificate c) {
            // Renders the certificate's SHA-1 thumbprint as lowercase hex, the same form
            // GetCertificateWithKey accepts through TryParseBinary.
            return Util.ConvertToHexString(c.ThumbprintSHA1);
		}

		public static string ConvertToHexString(byte[] content) {
			// Two lowercase hex digits per byte, with no separators: byte 0x0A becomes "0a", and
			// an empty array gives an empty string.
			return string.Join(string.Empty, content.Select(b => b.ToString("x2")));
		}

		public static string ConvertToBase64UrlString(byte[] content) {
			// Produces unpadded base64url. For example, bytes FB FF encode to "+/8=", which
			// becomes "-_8".
			var output = new StringBuilder(Convert.ToBase64String(content));
			output.Replace("=", string.Empty);
			output.Replace("/", "_");
			output.Replace("+", "-");
			return output.ToString();
		}

        /// <summary>
        /// Accepts hex first, then base64, so a string that is valid in both forms, such as "abcd",
        /// is decoded as hex. A null or empty string returns false with value set to null.
        /// </summary>
        public static bool TryParseBinary(string s, out byte[] value) {
            if (!string.IsNullOrEmpty(s)) {
                try {
                    // If hex decoding throws, the exception is swallowed and the base64 attempt
                    // runs next.
                    value = Pki.PkiUtil.DecodeHexString(s);
                    return true;
                } catch { }
                try {
                    // Plain and URL-safe Base64, with or without padding.
                    var b64 = s.Replace('-', '+').Replace('_', '/');
                    // Pads to a multiple of four characters: length 6 gets (4 - 2) % 4 = 2 '='
                    // signs, and length 8 gets (4 - 0) % 4 = 0.
                    value = Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
                    return true;
                } catch { }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Tries four lookups in order, digest OID, digest name, signature-algorithm OID and
        /// signature-algorithm name. The last two reduce a signature algorithm to its digest, so a
        /// signature algorithm identifier also resolves.
        /// </summary>
        public static bool TryParseAlgorithm(string s, out DigestAlgorithm alg) {
            if (DigestAlgorithm.TryGetInstanceByOid(s, out alg)) {
                return true;
            }
            if (DigestAlgorithm.TryGetInstanceByName(s, out alg)) {
                return true;
            }
            try {
                // The signature-algorithm lookups signal failure by throwing, so each is wrapped
                // and any exception moves on to the next attempt.
                alg = SignatureAlgorithm.GetInstanceByOid(s).DigestAlgorithm;
                return true;
            } catch { }
            try {
                alg = SignatureAlgorithm.GetInstanceByName(s).DigestAlgorithm;
                return true;
            } catch { }
            return false;
        }

		/// <summary>
		/// Picks the certificate source and sets storeDescription, a Portuguese phrase that
		/// GetCertificateWithKey inserts into its error messages.
		/// </summary>
		public static List<PKCertificateWithKey> GetStoreCertificates(CommonOptions options, out string storeDescription) {
			// A PKCS#12 file path takes precedence, and the Machine flag is then ignored.
			if (!string.IsNullOrEmpty(options.Pkcs12)) {
                var store = Pkcs12CertificateStore.Load(Util.ReadFile(options.Pkcs12), options.Password);
                storeDescription = "arquivo PKCS#12 " + options.Pkcs12;
                return store.GetCertificatesWithKey();
			}
			
            WindowsCertificateStore windowsStore;
            if (options.Machine) {
                // computer's certificate store
                windowsStore = WindowsCertificateStore.LoadPersonalLocalMachine();
                storeDescription = "repositório de certificados do computador";
            } else {
                // current user's certificate store
                windowsStore = WindowsCertificateStore.LoadPersonalCurrentUser();
                storeDescription = "repositório de certificados do usuário atual";
            }
            return windowsStore.GetCertificatesWithKey();			
		}

        public static PKCertificateWithKey GetCertificateWithKey(CommonOptions options) {
            string storeDescription;
            // Loads the store chosen by the options and then selects from it using the thumbprint
            // option.
            return GetCertificateWithKey(GetStoreCertificates(options, out storeDescription), storeDescription, options.Thumbprint);
        }

        /// <summary>
        /// Checks run in a fixed order: the thumbprint is parsed before the list is examined, so a
        /// malformed thumbprint is reported even when the store is empty.
        /// </summary>
        public static PKCertificateWithKey GetCertificateWithKey(List<PKCertificateWithKey> certs, string storeDescription, string thumbprint) {
            byte[] certThumb = null;
            if (!string.IsNullOrEmpty(thumbprint)) {
                // TryParseBinary lets the thumbprint be given in hex or base64.
                if (!TryParseBinary(thumbprint, out certThumb)) {
                    throw new CommandException("Thumbprint de certificado informada é inválida: " + thumbprint, ReturnCodes.BadThumbprint);
                }
            }
            if (!certs.ListAny()) {
                throw new CommandException("Não foram encontrados certificados no " + storeDescription, ReturnCodes.CertNotFound);
            }
            // Without a thumbprint, the selection succeeds only when the store holds exactly one
            // certificate with a key.
            if (certThumb == null) {
                if (certs.Count > 1) {
                    throw new CommandException("Foram encontrados mais de um certificado no " + storeDescription + ". Por favor utilize a opção -thumb para especificar o certificado desejado", ReturnCodes.CertThumbNeeded);
                }
                return certs.First();
            } else {
                // Matches the decoded thumbprint byte for byte against each certificate's SHA-1
                // thumbprint.
                var cert = certs.Find(c => ByteUtils.ByteArraySequenceEqual(c.Certificate.ThumbprintSHA1, certThumb));
                if (cert == null) {
                    throw new CommandException("Não foi encontrado certificado no " + storeDescription + " com thumbprint " + thumbprint, ReturnCodes.CertNotFound);
                }
                return cert;
            }
        }

        public static PKCertificate ReadCertificateFile(string path) {
            // Errors from reading the file pass through with their own codes. Only decoding
            // failures are mapped to BadCertificate.
            byte[] content = ReadFile(path);
            try {
                return PKCertificate.Decode(content);
            } catch (Exception ex) {
                throw new CommandException(string.Format("Não foi possível decodificar o arquivo de certificado {0}. Detalhes: {1}", path, ex), ReturnCodes.BadCertificate);
            }
        }

		public static byte[] ReadFile(string path) {
            // Checking existence first lets a missing file report FileNotFound instead of the
            // generic IOError raised below.
            EnsureFileExists(path);
            try {
                return File.ReadAllBytes(path);
            } catch (Exception ex) {
                throw new CommandException(string.Format("Não foi possível ler o arquivo {0}. Detalhes: {1}", path, ex), ReturnCodes.IOError);
            }
		}

		public static void EnsureFileExists(string path) {
			if (!File.Exists(path)) {
                throw new CommandException("Arquivo não encontrado: " + path, ReturnCodes.FileNotFound);
			}
		}

		public static Stream OpenFileRead(string path) {
            EnsureFileExists(path);
            // The caller owns the returned stream and must dispose of it.
            return File.OpenRead(path);
		}

		public static Stream OpenFileWrite(string path) {
			// File.Create truncates an existing file or creates a new one. No existence check is
			// needed here.
			return File.Create(path);
		}

		public static string ReadFileText(string path, Encoding encoding) {
			byte[] content = Util.ReadFile(path);
			// Decodes the whole file in one step with the caller's encoding, for example
			// PemFileEncoding.
			return encoding.GetString(content);
		}

		/// <summary>
		/// Builds Portuguese display lines for a certificate. The "s" format prints the validity
		/// dates in the sortable yyyy-MM-ddTHH:mm:ss pattern.
		/// </summary>
		public static List<string> GetOutput(CertificateModel cert) {
			return new List<string> {
                "Assunto: " + cert.SubjectDisplayName,
				"Emissor: " + cert.IssuerDisplayName,
				string.Format("Válido a partir de: {0:s}", cert.ValidityStart),
                string.Format("Válido até: {0:s}", cert.ValidityEnd),
				"Número de série: " + cert.SerialNumber,
				"Impressão digital: " + cert.Thumbprint,
			};
		}

		public static bool IsCms(byte[] content) {
			// Inputs shorter than 17 bytes are rejected outright, before BitConverter is asked for
			// 17 bytes.
			if (content.Length < 17) return false;
			// Produces uppercase hex pairs joined by dashes, for example "30-82-...", covering
			// only the first 17 bytes.
			var str = BitConverter.ToString(content, 0, 17);
			// Looks for the fixed 11-byte sequence starting at any of byte positions 0 to 6. A
			// match always lines up with byte boundaries, because the dashes sit at every third
			// character and the pattern has a dash at its third character.
			return str.IndexOf("06-09-2A-86-48-86-F7-0D-01-07-02") >= 0;
		}

        /// <summary>
        /// Unless TrustClear is set, both the Brazilian and Windows roots are trusted. With
        /// TrustClear, each is added only when its own flag asks for it. The test root and a custom
        /// root file are added regardless. For example, TrustClear together with TrustTest trusts
        /// only the test root, and TrustClear alone yields an arbitrator with no entries.
        /// </summary>
        public static ITrustArbitrator GetTrustArbitrator(CommonOptions options) {
            var trustArbitrator = new LinkedTrustArbitrator();
            if (!options.TrustClear || options.TrustBrazil) {
                trustArbitrator.Add(TrustArbitrators.PkiBrazil);
            }
            if (!options.TrustClear || options.TrustSystem) {
                trustArbitrator.Add(TrustArbitrators.Windows);
            }
            if (options.TrustTest) {
                trustArbitrator.Add(new TrustedRoots(LacunaTestPkiRoot));
            }
            if (!string.IsNullOrEmpty(options.TrustRoot)) {
                // Failures reading or decoding the root file surface as CommandException from
                // ReadCertificateFile.
                PKCertificate rootCert = ReadCertificateFile(options.TrustRoot);
                trustArbitrator.Add(new TrustedRoots(rootCert));
            }
            return trustArbitrator;
        }

        /// <summary>
        /// Maps a policy identifier to an XML policy. Matching is case-insensitive, and null is
        /// treated like an empty string, which selects the default. Only pkibr-true-date needs the
        /// network, so it is the only case that fails when offline is set.
        /// </summary>
        public static IXmlPolicyMapper GetXmlPolicy(string policy, bool offline, ITrustArbitrator trustArbitrator, out bool requireTimestamp) {
            requireTimestamp = false;
            XmlPolicyWrapper xmlPolicy;
            bool requireNetwork = false;
            switch ((policy ?? string.Empty).ToLower()) {
                case "":
                    xmlPolicy = new XmlPolicyWrapper(XmlPoliciesForGeneration.GetXmlDSigBasic(null));
                    requireNetwork = false;
                    break;
                case "nfepn":
                    xmlPolicy = new XmlPolicyWrapper(XmlPoliciesForGeneration.GetNFePadraoNacional());
                    requireNetwork = false;
                    break;
                case "cades-bes":
                    xmlPolicy = new XmlPolicyWrapper(XmlPoliciesForGeneration.GetXmlDSigBasic(null));
                    // The "cades-bes" and "cades-t" identifiers both build on the basic XMLDSig
                    // policy with IsCodSpec set. They differ only in that "cades-bes" also prefers
                    // SHA-1.
                    xmlPolicy.IsCodSpec = true;
                    xmlPolicy.PreferredDigestAlgorithm = DigestAlgorithm.SHA1;
                    requireNetwork = false;
                    break;
                case "cades-t":
                    xmlPolicy = new XmlPolicyWrapper(XmlPoliciesForGeneration.GetXmlDSigBasic(null));
                    xmlPolicy.IsCodSpec = true;
                    requireNetwork = false;
                    break;
                case "xades-basic":
                    xmlPolicy = new XmlPolicyWrapper(XmlPoliciesForGeneration.GetXadesBasic(trustArbitrator));
                    requireNetwork = false;
                    break;
                case "pkibr-basic":
                    xmlPolicy = new XmlPolicyWrapper(XmlPoliciesForGeneration.GetPkiBrazilAdrBasica(true));
                    requireNetwork = false;
                    break;
                case "pkibr-true-date":
                    requireTimestamp = true;
                    requireNetwork = true;
                    xmlPolicy = new XmlPolicyWrapper(XmlPoliciesForGeneration.GetPkiBrazilAdrTempo());
                    break;
                default:
                    throw new CommandException("Identificador de política XML não reconhecido: " + policy + ". Para uma lista dos identificadores válidos utilize o assistente (opção -w).", ReturnCodes.BadPolicy);
            }
            // Runs after the switch so that every recognized policy is checked. Unrecognized
            // identifiers have already thrown.
            CheckPolicyNetworkRequirement(requireNetwork, offline);
            // Every XML policy gets the caller's trust arbitrator and offline flag, whatever
            // policy it came from.
            xmlPolicy.OverrideTrustArbitrator = trustArbitrator;
            xmlPolicy.Offline = offline;
            return xmlPolicy;
        }

        /// <summary>
        /// requireNetwork starts true, so pades-basic, pades-t, pkibr-basica and pkibr-true-date
        /// all throw when offline is set. The default and pkibr-basic remain usable offline, with
        /// LTV enabled only when online.
        /// </summary>
        public static IPadesPolicyMapper GetPadesPolicy(string policy, bool offline, ITrustArbitrator trustArbitrator, out bool requireTimestamp) {
            requireTimestamp = false;
            PadesPolicyWrapper padesPolicy;
            bool requireNetwork = true;
            switch ((policy ?? string.Empty).ToLower()) {
                case "":
                    // The default policy never needs the network, because requireNetwork is set to
                    // !offline and is therefore false exactly when offline is true.
                    requireNetwork = !offline;
                    padesPolicy = new PadesPolicyWrapper(PadesPoliciesForGeneration.GetPadesBasic(trustArbitrator));
                    padesPolicy.OverrideEnableLtv = !offline;
                    break;
                case "pades-basic":
                    padesPolicy = new PadesPolicyWrapper(PadesPoliciesForGeneration.GetPadesBasic(trustArbitrator));
                    padesPolicy.OverrideEnableLtv = false;
                    break;
                case "pades-t":
                    requireTimestamp = true;
                    padesPolicy = new PadesPolicyWrapper(PadesPoliciesForGeneration.GetPadesT(trustArbitrator));
                    break;
                case "pkibr-basic":
                    requireNetwork = false;
                    padesPolicy = new PadesPolicyWrapper(PadesPoliciesForGeneration.GetPkiBrazilAdrBasica());
                    padesPolicy.OverrideTrustArbitrator = trustArbitrator;
                    padesPolicy.OverrideEnableLtv = !offline;
                    break;
                case "pkibr-basica":
                    padesPolicy = new PadesPolicyWrapper(PadesPoliciesForGeneration.GetPkiBrazilAdrBasica());
                    padesPolicy.OverrideTrustArbitrator = trustArbitrator;
                    padesPolicy.OverrideEnableLtv = false;
                    break;
                case "pkibr-true-date":
                    requireTimestamp = true;
                    padesPolicy = new PadesPolicyWrapper(PadesPoliciesForGeneration.GetPkiBrazilAdrTempo());
                    padesPolicy.OverrideTrustArbitrator = trustArbitrator;
                    break;
                default:
                    throw new CommandException("Identificador de política PAdES não reconhecido: " + policy + ". Para uma lista dos identificadores válidos utilize o assistente (opção -w).", ReturnCodes.BadPolicy);
            }
            CheckPolicyNetworkRequirement(requireNetwork, offline);
            return padesPolicy;
        }

        /// <summary>
        /// requireNetwork starts true, so only the default and "cades-bes" are accepted offline.
        /// Some wrappers receive a factory lambda that builds the policy spec, while others receive
        /// a spec that is already built.
        /// </summary>
        public static ICadesPolicyMapper GetCadesPolicy(string policy, bool offline, ITrustArbitrator trustArbitrator, out bool requireTimestamp) {
            requireTimestamp = false;
            CadesPolicyWrapper cadesPolicy;
            bool requireNetwork = true;
            switch ((policy ?? string.Empty).ToLower()) {
                case "":
                    requireNetwork = false;
                    cadesPolicy = new CadesPolicyWrapper(() => CadesPolicySpec.PkiBrazil.GetAdrBasicaV22(true)) {
                        OverrideTrustArbitrator = trustArbitrator,
                        OverrideIncludeCrlsInSignedData = false
                    };
                    break;
                case "cades-bes-dadosabertos":
                    cadesPolicy = new CadesPolicyWrapper(CadesPoliciesForGeneration.GetPkiBrazilAdrBasica()) {
                        OverrideTrustArbitrator = trustArbitrator,
                        OverrideIncludeCrlsInSignedData = true
                    };
                    break;
                case "cades-t":
                    requireTimestamp = true;
                    cadesPolicy = new CadesPolicyWrapper(CadesPoliciesForGeneration.GetPkiBrazilAdrTempo()){
                        OverrideTrustArbitrator = trustArbitrator
                    };
                    break;
                case "cades-at":
                    requireTimestamp = true;
                    cadesPolicy = new CadesPolicyWrapper(CadesPoliciesForGeneration.GetPkiBrazilAdrCompleta()){
                        OverrideTrustArbitrator = trustArbitrator
                    };
                    break;
                case "cades-bes":
                    requireNetwork = false;
                    cadesPolicy = new CadesPolicyWrapper(() => CadesPolicySpec.GetCadesBes(trustArbitrator)){
                        OverrideIncludeCrlsInSignedData = false
                    };
                    break;
                case "cades-bes-icp":
                    cadesPolicy = new CadesPolicyWrapper(() => CadesPolicySpec.GetCadesBes(trustArbitrator)){
                        OverrideIncludeCrlsInSignedData = true
                    };
                    break;
                case "cades-t-icp":
                    requireTimestamp = true;
                    cadesPolicy = new CadesPolicyWrapper(() => CadesPolicySpec.GetCadesT(trustArbitrator));
                    break;
                default:
                    throw new CommandException("Identificador de política CAdES não reconhecido: " + policy + ". Para uma lista dos identificadores válidos utilize o assistente (opção -w).", ReturnCodes.BadPolicy);
            }
            CheckPolicyNetworkRequirement(requireNetwork, offline);
            // Reached only for policies that passed the network check. When offline, the signature
            // embeds the certificate chain without its root.
            if (offline) {
                cadesPolicy.OverrideIncludeCertificatesInSignedData = InclusionLevel.ChainExceptRoot;
            }
            return cadesPolicy;
		}

		public static ITimestampRequester GetTimestampRequester(CommonOptions options) {
            // Both overloads forward the same four TSA settings, read either from command options
            // or from transferred data.
            return GetTimestampRequester(options.TsaUrl, options.TsaBasicAuth, options.TsaSSLThumbprint, options.TsaToken);
		}

		public static ITimestampRequester GetTimestampRequester(TransferData transferData) {
            return GetTimestampRequester(transferData.TsaUrl, transferData.TsaBasicAuth, transferData.TsaSSLThumbprint, transferData.TsaToken);
		}

		/// <summary>
		/// Authentication is chosen by priority: basic auth first, then a client certificate
		/// selected by thumbprint, then a token, and finally no authentication. The URL is required
		/// in every case.
		/// </summary>
		public static ITimestampRequester GetTimestampRequester(string tsaUrl, string tsaBasicAuth, string tsaSSLThumbprint, string tsaToken) {
			if (string.IsNullOrEmpty(tsaUrl)) {
				throw new CommandException("Opções para obtenção de carimbo do tempo não foram informadas.", ReturnCodes.TimestampOptionsRequired);
			}
			if (!string.IsNullOrEmpty(tsaBasicAuth)) {
                int pos = tsaBasicAuth.IndexOf(':');
				if (pos == -1) {
                    throw new BadSyntaxException("O formato da opção -tsu é inválido. A string de autenticação básica deve estar no formato usuario:senha");
				}
                // Splits at the first colon only, so "user:pa:ss" gives username "user" and
                // password "pa:ss".
                string username = tsaBasicAuth.Substring(0, pos);
                string password = tsaBasicAuth.Substring(pos + 1);

				// Rejects only the case where both parts are empty, such as ":". "user:" passes
				// with an empty password.
				if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password)) {
                    throw new BadSyntaxException("Usuário e senha não informados. Uso: -tsu https://host/path:usuario:senha -> exemplo: -tsu https://localhost:8080:user:pass");
				}
                return new TimestampRequester(tsaUrl, username, password);
            } else if (!string.IsNullOrEmpty(tsaSSLThumbprint)) {
                // The client certificate always comes from the current user's personal store.
                // Lookup failures raise the same CommandException codes as signer certificate
                // selection.
                var tsaCert = GetCertificateWithKey(WindowsCertificateStore.LoadPersonalCurrentUser().GetCertificatesWithKey(), "repositório de certificados do usuário atual", tsaSSLThumbprint);
                return new TimestampRequester(tsaUrl, tsaCert);
			} else if (!string.IsNullOrEmpty(tsaToken)) {
                return new TimestampRequester(tsaUrl, tsaToken);
			} else {
                return new TimestampRequester(tsaUrl, AuthenticationMethods.None);
            }
		}

        public static string GetAssemblyVersionString(System.Reflection.Assembly assembly) {
            return GetVersionString(GetAssemblyVersion(assembly));
        }

        public static System.Version GetAssemblyVersion(System.Reflection.Assembly assembly) {
            return assembly.GetName().Version;
        }

        public static string GetVersionString(Version version) {
            return version.Revision != 0 ? version.ToString() : string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
        }

        public static void SetOfflineValidation(CadesSigner signer) {
            // The three overloads apply the same offline certificate-validation configurator to
            // each signer type.
            signer.SetCertificateValidationConfigurator(PkiUtil.OfflineSignerConfigurator);
        }

        public static void SetOfflineValidation(PadesSigner signer) {
            signer.SetCertificateValidationConfigurator(PkiUtil.OfflineSignerConfigurator);
        }

        public static void SetOfflineValidation(XmlSigner signer) {
            signer.SetCertificateValidationConfigurator(PkiUtil.OfflineSignerConfigurator);
        }

        public static void CheckPolicyNetworkRequirement(bool requireNetwork, bool offline) {
            // Non-short-circuit & gives the same result as && here, because both operands are
            // plain bools.
            if (requireNetwork & offline) {
                throw new CommandException("A política de assinatura informada requer acesso a rede, porém a opção -off foi informada", ReturnCodes.PolicyRequiresNetwork);
            }
        }

        /// <summary>
        /// Fills in a signature-timestamp policy only when the PAdES signer specs have none, so an
        /// existing timestamp policy is left untouched.
        /// </summary>
        public static void PadesTimestampPoliciesEditor(PadesPolicySpec padesPolicy, ITrustArbitrator arbitrator) {
            if (padesPolicy.SignerSpecs.CmsSignatureTimestampPolicy == null) {
                padesPolicy.SignerSpecs.CmsSignatureTimestampPolicy = new CadesPolicySpec(){
                    DigestAlgorithms = new List<DigestAlgorithm>(padesPolicy.DigestAlgorithms),
                    SignatureAlgorithms = new List<SignatureAlgorithm>(padesPolicy.SignatureAlgorithms),
                    AttributeGeneration = new CadesPolicySpec.AttributeGenerationSpec() {},
                    AttributeValidation = new CadesPolicySpec.AttributeValidationSpec() {},
                };
                padesPolicy.SignerSpecs.CmsSignatureTimestampPolicy.AddTrustArbitrator(arbitrator, false);
            }
        }

        /// <summary>
        /// Does the same for a CAdES policy, creating its signature-timestamp policy only when it
        /// is missing.
        /// </summary>
        public static void CadesTimestampPoliciesEditor(CadesPolicySpec cadesPolicy, ITrustArbitrator arbitrator) {
            if (cadesPolicy.SignatureTimestampPolicy == null) {
                cadesPolicy.SignatureTimestampPolicy = new CadesPolicySpec() {
                    AttributeValidation = new CadesPolicySpec.AttributeValidationSpec() { },
                    DigestAlgorithms = new List<DigestAlgorithm>(cadesPolicy.DigestAlgorithms),
                    SignatureAlgorithms = new List<SignatureAlgorithm>(cadesPolicy.SignatureAlgorithms),
                    AttributeGeneration = new CadesPolicySpec.AttributeGenerationSpec() { },
                };
                cadesPolicy.SignatureTimestampPolicy.AddTrustArbitrator(arbitrator, false);
            }
        }

        /// <summary>
        /// Each timeout option is parsed as a number of seconds, so "2.5" means 2.5 seconds.
        /// double.TryParse uses the current culture, so the decimal separator follows the machine's
        /// locale. Empty options leave the current PkiConfig value unchanged. The settings are
        /// process-wide and affect every later download or timestamp request.
        /// </summary>
        public static void ConfigureTimeouts(CommonOptions options) {
            if (!string.IsNullOrEmpty(options.CrlDownloadTimeout)) {
                double val;
                if (!double.TryParse(options.CrlDownloadTimeout, out val)) {
                    throw new CommandException("Timeout para download de lista de certificados revogados inválido: " + options.CrlDownloadTimeout, ReturnCodes.InvalidTimeoutValue);
                }
                PkiConfig.CrlDownloadTimeout = TimeSpan.FromSeconds(val);
            }
            if (!string.IsNullOrEmpty(options.CAIssuersDownloadTimeout)) {
                double val;
                if (!double.TryParse(options.CAIssuersDownloadTimeout, out val)) {
                    throw new CommandException("Timeout para download de certificados de emissores inválido: " + options.CAIssuersDownloadTimeout, ReturnCodes.InvalidTimeoutValue);
                }
                PkiConfig.CAIssuersDownloadTimeout = TimeSpan.FromSeconds(val);
            }
            if (!string.IsNullOrEmpty(options.TimestampRequestTimeout)) {
                double val;
                if (!double.TryParse(options.TimestampRequestTimeout, out val)) {
                    throw new CommandException("Timeout para solicitação de carimbo do tempo inválido: " + options.TimestampRequestTimeout, ReturnCodes.InvalidTimeoutValue);
                }
                PkiConfig.TimestampRequestTimeout = TimeSpan.FromSeconds(val);
            }
        }

	}
}
