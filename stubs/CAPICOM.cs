// Stand-in for CAPICOM, the Windows COM library for certificates and S/MIME, which cannot be had
// here: a small working replacement holding only the members that MailMill calls. Each hands on to
// the framework's X509Store, X509Certificate2, X509Chain, SignedCms and EnvelopedCms. Contents and
// results that CAPICOM passes as binary strings hold one char per byte.
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace CAPICOM
{
	internal enum CAPICOM_STORE_LOCATION
	{
		CAPICOM_MEMORY_STORE = 0,
		CAPICOM_LOCAL_MACHINE_STORE = 1,
		CAPICOM_CURRENT_USER_STORE = 2,
		CAPICOM_ACTIVE_DIRECTORY_USER_STORE = 3,
		CAPICOM_SMART_CARD_USER_STORE = 4
	};

	internal enum CAPICOM_STORE_OPEN_MODE { CAPICOM_STORE_OPEN_READ_ONLY = 0 };

	internal enum CAPICOM_EKU { CAPICOM_EKU_OTHER = 0, CAPICOM_EKU_EMAIL_PROTECTION = 1 };

	internal enum CAPICOM_ENCODING_TYPE { CAPICOM_ENCODE_BASE64 = 0 };

	internal enum CAPICOM_ENCRYPTION_KEY_LENGTH { CAPICOM_ENCRYPTION_KEY_LENGTH_MAXIMUM = 0 };

	internal enum CAPICOM_ENCRYPTION_ALGORITHM
	{
		CAPICOM_ENCRYPTION_ALGORITHM_RC2 = 0,
		CAPICOM_ENCRYPTION_ALGORITHM_RC4 = 1,
		CAPICOM_ENCRYPTION_ALGORITHM_DES = 2,
		CAPICOM_ENCRYPTION_ALGORITHM_3DES = 3
	};

	internal interface ICertificate { }

	internal interface ICertificates : IEnumerable { }

	internal interface ICertificateStatus { bool Result { get; } }

	internal interface IPrivateKey { bool IsProtected(); }

	internal interface IEKUs : IEnumerable { }

	internal interface IExtendedKeyUsage
	{
		bool IsPresent { get; }
		object EKUs { get; }
	}

	internal interface ICertificate2 : ICertificate
	{
		string SubjectName { get; }
		object PrivateKey { get; }
		ICertificateStatus IsValid();
		bool HasPrivateKey();
		object ExtendedKeyUsage();
	}

	internal interface ISigner { ICertificate Certificate { get; set; } }

	internal interface IRecipients { void Add(ICertificate certificate); }

	internal interface Utilities { string ByteArrayToBinaryString(byte[] bytes); }

	//==========================================================
	internal class CertificateList : ArrayList, ICertificates, IEKUs, IRecipients
	{
		public void Add(ICertificate certificate)
		{
			base.Add(certificate);
		}
	}

	//==========================================================
	internal class EKU
	{
		internal CAPICOM_EKU Name;
	}

	//==========================================================
	internal class CertificateClass : ICertificate2, ICertificateStatus, IPrivateKey, IExtendedKeyUsage
	{
		internal readonly X509Certificate2 Certificate;

		public CertificateClass() : this(new X509Certificate2())
		{
		}

		internal CertificateClass(X509Certificate2 certificate)
		{
			this.Certificate = certificate;
		}

		public string SubjectName { get { return this.Certificate.Subject; } }

		/// <summary>
		/// Returns the certificate object itself, so the private key offers only IsProtected.
		/// CAPICOM gives a separate PrivateKey object with more members.
		/// </summary>
		public object PrivateKey { get { return this; } }

		public ICertificateStatus IsValid() { return this; }

		public bool Result { get { return this.Certificate.Verify(); } }

		public bool HasPrivateKey() { return this.Certificate.HasPrivateKey; }

		public bool IsProtected()
		{
			ICspAsymmetricAlgorithm key = this.Certificate.PrivateKey as ICspAsymmetricAlgorithm;
			return key != null && key.CspKeyContainerInfo.Protected;
		}

		public object ExtendedKeyUsage() { return this; }

		private X509EnhancedKeyUsageExtension Extension
		{
			get { return (X509EnhancedKeyUsageExtension)this.Certificate.Extensions["2.5.29.37"]; }
		}

		public bool IsPresent { get { return this.Extension != null; } }

		public object EKUs
		{
			get
			{
				CertificateList ekus = new CertificateList();
				if (this.Extension != null)
				{
					foreach (Oid oid in this.Extension.EnhancedKeyUsages)
					{
						EKU eku = new EKU();
						// Every usage other than email protection maps to OTHER. CAPICOM names
						// several more, such as server and client authentication and code signing.
						eku.Name = (oid.Value == "1.3.6.1.5.5.7.3.4") ? CAPICOM_EKU.CAPICOM_EKU_EMAIL_PROTECTION : CAPICOM_EKU.CAPICOM_EKU_OTHER;
						ekus.Add(eku);
					}
				}
				return ekus;
			}
		}

		internal static CertificateList FromCollection(X509Certificate2Collection collection)
		{
			CertificateList list = new CertificateList();
			foreach (X509Certificate2 certificate in collection)
			{
				list.Add(new CertificateClass(certificate));
			}
			return list;
		}
	}

	//==========================================================
	internal class StoreClass
	{
		private X509Certificate2Collection m_oCertificates = new X509Certificate2Collection();

		public void Open(CAPICOM_STORE_LOCATION location, string name, CAPICOM_STORE_OPEN_MODE mode)
		{
			// Only the local machine and current user stores exist here; the others stay empty.
			if (location != CAPICOM_STORE_LOCATION.CAPICOM_LOCAL_MACHINE_STORE && location != CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE)
			{
				return;
			}
			X509Store store = new X509Store(name, (location == CAPICOM_STORE_LOCATION.CAPICOM_LOCAL_MACHINE_STORE) ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadOnly);
			// A copy: under Mono, Close empties the store's own collection.
			m_oCertificates = new X509Certificate2Collection(store.Certificates);
			store.Close();
		}

		public ICertificates Certificates { get { return CertificateClass.FromCollection(m_oCertificates); } }
	}

	//==========================================================
	internal class Chain
	{
		private X509Chain m_oChain = new X509Chain();

		public bool Build(ICertificate certificate)
		{
			// CAPICOM checks signatures, times and a trusted root; revocation data cannot be had here.
			m_oChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			return m_oChain.Build(((CertificateClass)certificate).Certificate);
		}

		public ICertificates Certificates
		{
			get
			{
				X509Certificate2Collection collection = new X509Certificate2Collection();
				foreach (X509ChainElement element in m_oChain.ChainElements)
				{
					collection.Add(element.Certificate);
				}
				return CertificateClass.FromCollection(collection);
			}
		}
	}

	//==========================================================
	internal class UtilitiesClass : Utilities
	{
		public string ByteArrayToBinaryString(byte[] bytes)
		{
			return new string(Array.ConvertAll(bytes, b => (char)b));
		}

		internal static byte[] BinaryStringToByteArray(string text)
		{
			return Array.ConvertAll(text.ToCharArray(), c => (byte)c);
		}

		// CAPICOM_ENCODE_BASE64, the only encoding here: lines of 76 characters.
		internal static string EncodeBase64(byte[] bytes)
		{
			return Convert.ToBase64String(bytes, Base64FormattingOptions.InsertLineBreaks);
		}
	}

	//==========================================================
	internal class SignerClass : ISigner
	{
		public ICertificate Certificate { get; set; }
	}

	//==========================================================
	internal class SignedDataClass
	{
		public string Content;

		public string Sign(ISigner signer, bool detached, CAPICOM_ENCODING_TYPE encoding)
		{
			SignedCms cms = new SignedCms(new ContentInfo(UtilitiesClass.BinaryStringToByteArray(this.Content)), detached);
			CmsSigner cmsSigner = new CmsSigner(((CertificateClass)signer.Certificate).Certificate);
			// SHA-1, as the micalg of the signed part says.
			cmsSigner.DigestAlgorithm = new Oid("1.3.14.3.2.26");
			cms.ComputeSignature(cmsSigner);
			return UtilitiesClass.EncodeBase64(cms.Encode());
		}
	}

	//==========================================================
	internal class Algorithm
	{
		public CAPICOM_ENCRYPTION_KEY_LENGTH KeyLength;
		public CAPICOM_ENCRYPTION_ALGORITHM Name;
	}

	//==========================================================
	internal class EnvelopedDataClass
	{
		private static readonly string[] s_asAlgorithmOids = { "1.2.840.113549.3.2", "1.2.840.113549.3.4", "1.3.14.3.2.7", "1.2.840.113549.3.7" };

		public readonly CertificateList Recipients = new CertificateList();
		public readonly Algorithm Algorithm = new Algorithm();
		public string Content;

		public string Encrypt(CAPICOM_ENCODING_TYPE encoding)
		{
			// The maximum key length: 128 bits for RC2 and RC4; DES and 3DES have fixed key lengths.
			int iKeyLength = (this.Algorithm.Name <= CAPICOM_ENCRYPTION_ALGORITHM.CAPICOM_ENCRYPTION_ALGORITHM_RC4) ? 128 : 0;
			AlgorithmIdentifier algorithm = new AlgorithmIdentifier(new Oid(s_asAlgorithmOids[(int)this.Algorithm.Name]), iKeyLength);
			EnvelopedCms cms = new EnvelopedCms(new ContentInfo(UtilitiesClass.BinaryStringToByteArray(this.Content)), algorithm);
			CmsRecipientCollection recipients = new CmsRecipientCollection();
			foreach (CertificateClass certificate in this.Recipients)
			{
				recipients.Add(new CmsRecipient(certificate.Certificate));
			}
			cms.Encrypt(recipients);
			return UtilitiesClass.EncodeBase64(cms.Encode());
		}
	}
}
