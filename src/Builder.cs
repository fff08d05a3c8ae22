/*
 * Generates a 2048-bit RSA key pair and a PKCS#10 certificate request signed with SHA-256/RSA,
 * then writes both as PEM text to <nameFile>.csr and <nameFile>.key in a given directory, refusing
 * to overwrite existing files. generateCSR also leaves the PEM strings in the generatedCSR
 * property and the keys field. generateP12 works the other way: it reads a PEM private key back
 * through DecodePrivateKey, copies its CRT values into a .NET RSA provider, attaches that key to a
 * certificate file and saves a password-protected PFX, so the key file and the matching
 * certificate must exist before it is called.
 */
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using System;
using System.IO;
using System.Text;

namespace AppGenerateCSR
{
    class Builder
    {
        /// <summary>
        /// PEM text of the private key from the latest generateCSR call, kept alongside the file
        /// written to disk.
        /// </summary>
        private string keys;
        /// <summary>
        /// PEM text of the latest certificate request, readable by callers after generateCSR
        /// returns.
        /// </summary>
        public string generatedCSR { get; set; }

        /// <summary>
        /// x509Name is parsed as an X.500 distinguished name string, such as "CN=host, O=Org"; a
        /// string that does not parse throws before any key is made.
        /// </summary>
        public void generateCSR(string x509Name, string password, string nameFile, string path)
        {
            X509Name name = new X509Name(x509Name);
            RsaKeyPairGenerator rsaGen = new RsaKeyPairGenerator();
            // Public exponent 65537, 2048-bit modulus, and a prime-test certainty of 25.
            RsaKeyGenerationParameters rsakeyGenParams = new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new SecureRandom(), 2048, 25);

            rsaGen.Init(rsakeyGenParams);
            AsymmetricCipherKeyPair rsaKey = rsaGen.GenerateKeyPair();

            // The request is signed with the new private key, which lets a CA check that the
            // requester holds it; null means no extra attributes are included.
            Pkcs10CertificationRequest certificationRequest = new Pkcs10CertificationRequest(
                "SHA256WITHRSA",
                name,
                rsaKey.Public,
                null,
                rsaKey.Private);

            StringBuilder sBuilderCSR = new StringBuilder();
            PemWriter pemWriter = new PemWriter(new StringWriter(sBuilderCSR));
            pemWriter.WriteObject(certificationRequest);
            pemWriter.Writer.Flush();
            generatedCSR = sBuilderCSR.ToString();

            StringBuilder sBuilderKey = new StringBuilder();
            PemWriter keyWriter = new PemWriter(new StringWriter(sBuilderKey));
            keyWriter.WriteObject(rsaKey.Private);
            pemWriter.Writer.Flush();
            keys = sBuilderKey.ToString();

            // This writer supplies the final value of keys; closing it flushes the PEM text before
            // ToString reads it.
            StringWriter stringWriter = new StringWriter();
            PemWriter pemKeyWriter = new PemWriter(stringWriter);
            pemKeyWriter.WriteObject(rsaKey.Private);
            pemKeyWriter.Writer.Close();
            keys = stringWriter.ToString();

            // For example, path "C:\out" and nameFile "site" give "C:\out\site.csr" and
            // "C:\out\site.key" on Windows.
            string pathCSR = path + Path.DirectorySeparatorChar + nameFile + ".csr";
            string pathKey = path + Path.DirectorySeparatorChar + nameFile + ".key";

            // Both names are checked before either is written, so an existing pair is never
            // overwritten; if this throws, the new key pair is discarded.
            if (File.Exists(pathCSR) || File.Exists(pathKey))
            {
                throw new Exception("The file " + nameFile + " already exists.");
            }

            // Catch order matters: DirectoryNotFoundException and PathTooLongException derive from
            // IOException, and ArgumentNullException derives from ArgumentException, so the
            // specific handlers must come first. If the .csr is saved but the .key write fails,
            // the .csr stays on disk.
            try
            {
                //Save CSR
                using (StreamWriter sw = new StreamWriter(pathCSR, false))
                {
                    sw.Write(generatedCSR);
                }

                //Save Key
                using (StreamWriter sk = new StreamWriter(pathKey, false))
                {
                    sk.Write(keys);
                }
            }
            catch (System.ArgumentNullException exNull)
            {
                throw new Exception("Argument Null Exception", exNull);
            }

            catch (System.ArgumentException exArg)
            {
                throw new Exception("Erroneous path", exArg);
            }

            catch (System.IO.DirectoryNotFoundException exDif)
            {
                throw new Exception("Directory not found", exDif);
            }

            catch (System.IO.PathTooLongException exLong)
            {
                throw new Exception("Too long directory path", exLong);
            }

            catch (System.IO.IOException ex)
            {
                throw new Exception("The path to the file is given instead of the directory", ex);
            }

            catch (UnauthorizedAccessException ex)
            {
                throw new Exception("The program does not have permission to save files.", ex);
            }

            catch (Exception ex)
            {
                throw new Exception("The file can not be saved", ex);
            }
        }

        public void generateP12(string certificatePath, string pathP12ToSave, string keyPath, System.Security.SecureString password)
        {
            var keyInfo = new System.Security.Cryptography.CspParameters
            {
                KeyContainerName = "1"
            };
            var certificateProvider = new System.Security.Cryptography.RSACryptoServiceProvider(keyInfo);
            var keyPair = DecodePrivateKey(keyPath);
            // The cast needs a full RSA private key with CRT values; any other key type throws
            // InvalidCastException.
            var parameters = (RsaPrivateCrtKeyParameters)keyPair.Private;
            var certificateParameters = default(System.Security.Cryptography.RSAParameters);
            // ToByteArrayUnsigned gives big-endian bytes without a sign byte, the layout
            // RSAParameters uses.
            certificateParameters.D = parameters.Exponent.ToByteArrayUnsigned();
            certificateParameters.DP = parameters.DP.ToByteArrayUnsigned();
            certificateParameters.DQ = parameters.DQ.ToByteArrayUnsigned();
            certificateParameters.Exponent = parameters.PublicExponent.ToByteArrayUnsigned();
            certificateParameters.InverseQ = parameters.QInv.ToByteArrayUnsigned();
            certificateParameters.Modulus = parameters.Modulus.ToByteArrayUnsigned();
            certificateParameters.P = parameters.P.ToByteArrayUnsigned();
            certificateParameters.Q = parameters.Q.ToByteArrayUnsigned();
            certificateProvider.ImportParameters(certificateParameters);
            var publicCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificatePath);
            // CopyWithPrivateKey returns a new certificate carrying the key; it throws if the
            // certificate's public key does not match.
            publicCertificate = System.Security.Cryptography.X509Certificates.RSACertificateExtensions.CopyWithPrivateKey(publicCertificate, certificateProvider);
            Misc misc = new Misc();
            // Export takes the password as a plain string, so the SecureString is converted first.
            byte[] certAsPfx = publicCertificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, misc.convertToUNSecureString(password));
            System.IO.File.WriteAllBytes(pathP12ToSave, certAsPfx);
        }

        /// <summary>
        /// PemReader returns the first PEM object in the file; a traditional "RSA PRIVATE KEY"
        /// block, as written by generateCSR, decodes to a key pair, which the cast requires.
        /// </summary>
        static Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair DecodePrivateKey(string keyPath)
        {

            return (Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair)new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(System.IO.File.ReadAllText(keyPath, System.Text.Encoding.UTF8))).ReadObject();

        } //Private_Key_Function    
    }
}
