// Stand-in for the Fenlalio certificate authority: issues a self-signed X.509 certificate with a new RSA key
// for a procedure request and keeps both, as <procedure request UID>.pfx, in the folder that the
// FenlalioCAFolder setting names.
namespace Fenlalio.CertificateAuthority
{
    using System;
    using System.Configuration;
    using System.IO;
    using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;

    public class FenlalioCertificateAuthority
    {
        /// <summary>Issues a certificate for the request with the given X.500 subject and answers its DER bytes.</summary>
        public byte[] IssueCertificate(string procedureRequestUID, string subject)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();

            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(63, random).Add(BigInteger.One));
            generator.SetIssuerDN(new X509Name(subject));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(keys.Public);
            X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(procedureRequestUID, new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            using (Stream file = File.Create(PfxPath(procedureRequestUID)))
            {
                store.Save(file, new char[0], random);
            }
            return certificate.GetEncoded();
        }

        /// <summary>The certificate issued for the request, with its private key.</summary>
        public X509Certificate2 GetCertificate(string procedureRequestUID)
        {
            return new X509Certificate2(PfxPath(procedureRequestUID), string.Empty);
        }

        private static string PfxPath(string procedureRequestUID)
        {
            return Path.Combine(ConfigurationManager.AppSettings["FenlalioCAFolder"], procedureRequestUID + ".pfx");
        }
    }
}
