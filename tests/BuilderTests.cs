/*
 * Tests Builder against real files in a fresh temporary folder, parsing its output back with
 * BouncyCastle. The first test generates a request and key, then checks the signature, subject,
 * key match and public exponent. It also checks that reusing the name throws and leaves both files
 * unchanged. The second test self-signs a certificate with the generated key and packs it into a
 * PKCS#12 file. It then reloads the store to compare certificate and modulus, and expects a
 * request file passed as key to be rejected.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using Xunit;

namespace AppGenerateCSR.Tests
{
    public class BuilderTests
    {
        /// <summary>
        /// Each call makes a new GUID-named folder, so the fixed names "site.csr" and "site.key" do
        /// not clash between tests or runs.
        /// </summary>
        static string newFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// ReadObject returns an object whose type follows the PEM block, so callers cast it to the
        /// BouncyCastle type they expect.
        /// </summary>
        static object readPem(string path)
        {
            return new PemReader(new StringReader(File.ReadAllText(path))).ReadObject();
        }

        [Fact]
        public void generateCSR_writesSignedRequestForKey_andRefusesExistingName()
        {
            string folder = newFolder();
            Builder builder = new Builder();
            builder.generateCSR("CN=example.com, O=Example, C=US", "secret", "site", folder);

            string pathCSR = Path.Combine(folder, "site.csr");
            string pathKey = Path.Combine(folder, "site.key");
            var request = (Pkcs10CertificationRequest)readPem(pathCSR);
            var keyPair = (AsymmetricCipherKeyPair)readPem(pathKey);
            Assert.True(request.Verify());
            // X509Name.ToString joins the components with a bare comma, so the expected text has
            // no spaces.
            Assert.Equal("CN=example.com,O=Example,C=US", request.GetCertificationRequestInfo().Subject.ToString());
            Assert.Equal(keyPair.Public, request.GetPublicKey());
            Assert.Equal(BigInteger.ValueOf(65537), ((RsaKeyParameters)keyPair.Public).Exponent);
            string csr = File.ReadAllText(pathCSR), key = File.ReadAllText(pathKey);
            Assert.Equal(csr, builder.generatedCSR);

            // A new Builder with a different subject but the same name must throw. The following
            // asserts confirm both earlier files still hold their original text.
            Exception ex = Assert.ThrowsAny<Exception>(() => new Builder().generateCSR("CN=other", "secret", "site", folder));
            Assert.Equal("The file site already exists.", ex.Message);
            Assert.Equal(csr, File.ReadAllText(pathCSR));
            Assert.Equal(key, File.ReadAllText(pathKey));
        }

        [Fact]
        public void generateP12_writesCertificateWithKey_andRejectsRequestAsKey()
        {
            string folder = newFolder();
            new Builder().generateCSR("CN=example.com", "secret", "site", folder);
            string pathKey = Path.Combine(folder, "site.key");
            var keyPair = (AsymmetricCipherKeyPair)readPem(pathKey);

            // Issuer and subject are the same name and the generated private key signs it. This
            // gives a certificate that matches the key without any separate issuer, valid from one
            // day before to one day after now.
            var generator = new X509V3CertificateGenerator();
            var subject = new Org.BouncyCastle.Asn1.X509.X509Name("CN=example.com");
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(subject);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(keyPair.Public);
            X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private));
            string pathCertificate = Path.Combine(folder, "site.crt");
            using (var writer = new StreamWriter(pathCertificate))
            {
                new PemWriter(writer).WriteObject(certificate);
            }

            var password = new System.Security.SecureString();
            foreach (char c in "secret")
            {
                password.AppendChar(c);
            }
            string pathP12 = Path.Combine(folder, "site.p12");
            new Builder().generateP12(pathCertificate, pathP12, pathKey, password);

            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            using (var stream = File.OpenRead(pathP12))
            {
                store.Load(stream, "secret".ToCharArray());
            }
            // The key-holding alias is found by scanning, so the test does not depend on the alias
            // name. If no key entry exists, alias stays null and the lookups below fail.
            string alias = null;
            foreach (string name in store.Aliases)
            {
                if (store.IsKeyEntry(name)) alias = name;
            }
            Assert.Equal(certificate, store.GetCertificate(alias).Certificate);
            var key = (RsaKeyParameters)store.GetKey(alias).Key;
            // Matching moduli tie the stored private key to the generated pair.
            Assert.Equal(((RsaKeyParameters)keyPair.Private).Modulus, key.Modulus);

            // The .csr file parses to a certification request rather than a key pair, and the test
            // expects this to surface as InvalidCastException.
            Assert.Throws<InvalidCastException>(() => new Builder().generateP12(pathCertificate, Path.Combine(folder, "x.p12"), Path.Combine(folder, "site.csr"), password));
        }
    }
}
