/*
 * Console test routines that run the program's signing and verification classes end to end: JWS
 * signing, XAdES and plain XML-DSig signing, RSA-OAEP encryption, visible PDF signing with a
 * timestamp, PDF signature checking and export of CA certificates to JSON. The class has no fields
 * and every method is static. The test routines take their inputs from hard-coded relative paths
 * and from certificates found by email in the current user's store through GetCertificatByEmail.
 * Several flows run in two stages. The first stage saves an intermediate file and yields the bytes
 * to sign, those bytes are signed outside the signer class, and a second signer built from the
 * saved file merges the result. The intermediate file therefore has to stay unchanged between the
 * stages. Several flows then read the signed output back from disk to verify it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using iText.Kernel.Pdf;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Microsoft.Xades;
using iText.Kernel.Colors;
using iText.Kernel.Pdf.Annot;
using iText.Kernel.Geom;
using iText.Signatures;
using iText.IO.Source;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;
using iText.IO.Font;
using System.Diagnostics;
using iText.Commons.Utils;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace TalriTro
{
    /// <summary>
    /// Holds no state. Each routine builds its own signer objects, so the routines can run in any
    /// order. The XAdES baseline tests are the exception in one way: they all write the same output
    /// path, and each run overwrites the previous result.
    /// </summary>
    public class TestCases
    {
        public TestCases() { }

        /// <summary>
        /// Times one run of TestSignPdf. Restart right after StartNew sets the elapsed time back to
        /// zero, so the printed duration covers only the signing call. The final ReadLine blocks
        /// until Enter is pressed, which keeps the console open to read the result.
        /// </summary>
        static void TestSignPdfDuration()
        {
            Stopwatch sw = Stopwatch.StartNew();
            sw.Restart();
            TestSignPdf();
            Console.WriteLine("Duration:{0}", sw.Elapsed);
            String temp = System.Console.ReadLine();

        }


        /// <summary>
        /// Scans the personal store of the current user in enumeration order and returns the first
        /// certificate whose subject email equals the argument, or null when none matches. String
        /// == is an ordinal, case-sensitive comparison, so an address that differs only in case
        /// does not match. The callers here use the result without a null check, so the certificate
        /// has to be installed before any test runs.
        /// </summary>
        static X509Certificate2 GetCertificatByEmail(string email)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            var x509Certificates = store.Certificates.GetEnumerator();
            while (x509Certificates.MoveNext())
            {
                var x509 = x509Certificates.Current;
                // With forIssuer set to false, GetNameInfo reads the email from the subject, not
                // from the issuer.
                if (x509.GetNameInfo(X509NameType.EmailName, false) == email)
                {
                    return x509;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs a JWS round trip. The signer is built from the store certificate and the private
        /// key text, and Encode receives both an inline JSON literal and the path of the JSON file.
        /// The resulting Signature string is written to disk. A fresh JWSSigner with no key then
        /// decodes that file and prints the recovered payload, the type and the algorithm.
        /// </summary>
        static void TestJws()
        {
            // This one flag controls both halves of the test. It sets DetachPayload on the signing
            // side, and later it picks the Decode call on the verifying side. Changing it in only
            // one place would decode with the wrong second argument.
            bool detachPayload = false;
            String userEmail = "signer@mail.example";
            String privateKeyFile = @"..\..\testdata\signer@mail.example.key";
            String fileToSign = @"..\..\testdata\signer@mail.example.json";
            String fileToWriteSignature = @"..\..\testdata\signer@mail.example.json.jws";

            //read data
            String strPrivateKey = System.IO.File.ReadAllText(privateKeyFile); //read private key
            // Only the label is printed; the key text read on the line above is never written to
            // the console.
            Console.WriteLine("PRIVATE KEY");

            X509Certificate2 cert = GetCertificatByEmail(userEmail);
            Console.WriteLine(String.Format("{0},{1}", cert.GetNameInfo(X509NameType.SimpleName, false), cert.SerialNumber));

            //signing
            var signer = new JWSSigner(cert, strPrivateKey); //new custom signer
            signer.DetachPayload = detachPayload;
            // When Encode fails, the message is printed and the method returns. Because of that,
            // the verify half never reads a signature file left over from an earlier run.
            try
            {
                signer.Encode(@"{""iss"":""joe"",
                            ""exp"":1300819380,
                            ""http://example.com/is_root"":true}", fileToSign);

                var sig = signer.Signature;
                System.IO.File.WriteAllText(fileToWriteSignature, sig);
                Console.WriteLine("SIGNATURE");
                Console.WriteLine(sig);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return;
            }

            //after calling Encode, can just call signer.Signature.. but below is to Verify exists signature
            //verifying
            //read sig
            signer = new JWSSigner(); //new class for verifying
            // Verification reads the text that was just persisted instead of reusing
            // signer.Signature in memory, so it checks what actually reached the disk.
            var sigToVerify = System.IO.File.ReadAllText(fileToWriteSignature);
            String recoveredPayload = null; // for payload to verify sha256(recoveredPayload) == signer.digest
            try
            {
                // A detached signature carries no payload. In that case Decode is given the
                // private key text as its second argument; an attached signature gets null.
                if (detachPayload)
                    signer.Decode(sigToVerify, strPrivateKey);
                else
                    signer.Decode(sigToVerify, null);
                // Payload, JWSType and JWSAlg are read only after Decode returns. Any Decode
                // failure skips them and lands in the catch below, which prints the message.
                recoveredPayload = signer.Payload;

                Console.WriteLine("RESULT={0}", recoveredPayload);
                Console.WriteLine("JWS Type={0}", signer.JWSType);
                Console.WriteLine("JWS Algorithm={0}", signer.JWSAlg);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Runs a deferred JWS flow. PreEncode writes a first-stage signature, and the static
        /// GetSignature pulls from it the digest to sign. The digest is signed here with the
        /// certificate's own private key, EncodeDeffered merges that value into the stored first
        /// stage, and the merged file is then verified like the one in TestJws.
        /// </summary>
        static void TestJws2()
        {
            bool detachPayload = false;
            String userEmail = "signer@mail.example";
            String privateKeyFile = @"..\..\testdata\signer@mail.example.key";
            String fileToSign = @"..\..\testdata\signer@mail.example.json";
            String fileToWriteSignature = @"..\..\testdata\signer@mail.example.json.jws";

            //read data
            String strPrivateKey = System.IO.File.ReadAllText(privateKeyFile); //read private key
            Console.WriteLine("PRIVATE KEY");

            X509Certificate2 cert = GetCertificatByEmail(userEmail);
            Console.WriteLine(String.Format("{0},{1}", cert.GetNameInfo(X509NameType.SimpleName, false), cert.SerialNumber));

            //signing
            var signer = new JWSSigner(cert, strPrivateKey); //new custom signer
            signer.DetachPayload = detachPayload;
            // The manual signing step below reads this same property to choose between PSS and
            // PKCS#1 padding. Setting it once keeps the header that PreEncode produces and the
            // padding actually used in agreement.
            signer.RSAPSSPadding = true;
            try
            {
                signer.PreEncode(@"{""iss"":""joe"",
                            ""exp"":1300819380,
                            ""http://example.com/is_root"":true}", fileToSign);

                var sig = signer.Signature;
                System.IO.File.WriteAllText(fileToWriteSignature, sig);
                Console.WriteLine("SIGNATURE");
                Console.WriteLine(sig);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return;
            }

            //Ky bang tay
            var sigToVerify = System.IO.File.ReadAllText(fileToWriteSignature);
            // SignHash does not hash its input. The value returned here is therefore treated as an
            // already computed SHA-256 digest of the first-stage data, not as the data itself.
            var digest = JWSSigner.GetSignature(sigToVerify); //lay duoc hash de bang tay ky


            // Stays null when the certificate key matches neither OID checked below, and that null
            // is then handed to EncodeDeffered unchanged.
            byte[] manualSignature = null;


            // The choice follows the OID of the certificate's public key algorithm. The RSA branch
            // then uses GetRSAPrivateKey and the other branch uses GetECDsaPrivateKey.
            if (cert.PublicKey.Oid.Value == "1.2.840.113549.1.1.1") //rsa
            {
                // The using block disposes the private key object as soon as the one signature is
                // produced.
                using (RSA signKey = cert.GetRSAPrivateKey())
                {

                    if (signer.RSAPSSPadding)
                        manualSignature = signKey.SignHash(digest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
                    else
                        manualSignature = signKey.SignHash(digest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            else if (cert.PublicKey.Oid.Value == "1.2.840.10045.2.1") //EC
            {
                // ECDsa.SignHash takes no hash name and signs the digest bytes directly. By
                // default it returns the signature in the IEEE P1363 layout, r followed by s.
                using (ECDsa signKey = cert.GetECDsaPrivateKey())
                {
                    manualSignature = signKey.SignHash(digest);
                }
            }



            // A new signer combines the stored first-stage JWS with the external signature, and
            // the result replaces the file read above.
            signer = new JWSSigner(cert, strPrivateKey); //new custom signer
            signer.EncodeDeffered(sigToVerify, manualSignature);
            // Overwrites the first-stage file, so the path now holds the final merged signature,
            // and that is what the verification below reads.
            System.IO.File.WriteAllText(fileToWriteSignature, signer.Signature);


            //verifying
            //read sig
            signer = new JWSSigner(); //new class for verifying
            // Reloads the merged output from disk, so verification sees exactly what
            // EncodeDeffered produced.
            sigToVerify = System.IO.File.ReadAllText(fileToWriteSignature);
            String recoveredPayload = null; // for payload to verify sha256(recoveredPayload) == signer.digest
            try
            {
                if (detachPayload)
                    signer.Decode(sigToVerify, strPrivateKey);
                else
                    signer.Decode(sigToVerify, null);
                recoveredPayload = signer.Payload;

                Console.WriteLine("RESULT={0}", recoveredPayload);
                Console.WriteLine("JWS Type={0}", signer.JWSType);
                Console.WriteLine("JWS Algorithm={0}", signer.JWSAlg);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Splits one detached XAdES signature across two certificates. The structure is computed
        /// and timestamp-extended with fileCert, then saved to an intermediate file. The value
        /// returned by GetSignatureValue is signed with the private key of the store certificate. A
        /// second XadesSigner over the reloaded intermediate file writes that result in with
        /// UpdateSignature, extends again and saves the final file.
        /// </summary>
        static void TestManualXadesDetached()
        {
            String smartcaEmail = "signer2@mail.example";
            string unsigned_xades_file = @"..\..\..\TestCases\TestCases\eidas_test_file_manual_detached\manual_generate_detached\2022-06-20-14-07-48-573-93044f33-24af-464a-8b5a-521addca08e5.unsigned_xades.xml";
            string xades_file = @"..\..\..\TestCases\TestCases\eidas_test_file_manual_detached\manual_generate_detached\2022-06-20-14-07-48-577-7f7fa0f5-d3b2-4eb6-970b-71f404a50302.tmp.xml";
            string xades_file2 = @"..\..\..\TestCases\TestCases\eidas_test_file_manual_detached\manual_generate_detached\signed_xades.xml";
            // Loaded from a file path without a password. It is used as the certificate for both
            // XadesSigner instances, while the actual signature bytes come from the key of
            // smartcaCert.
            X509Certificate2 fileCert = new X509Certificate2(@"..\..\key_store\windows\signer3@mail.example");
            var smartcaCert = GetCertificatByEmail(smartcaEmail);


            // Whitespace nodes are kept, so the canonicalised bytes that are digested match what
            // the later loads of the saved file see.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(unsigned_xades_file);
            XadesSigner xs = new XadesSigner(fileCert, doc);
            xs.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            xs.SignaturePackaging = SignaturePackaging.EXTERNALLY_DETACHED;
            xs.ComputeSignature();
            // The last argument differs from the one xs2 uses below; its meaning is defined in
            // XadesSigner.
            xs.ExtendXades("http://203.0.113.10/tsa/service.tsp", "B-T", 1);


            // The intermediate file has to be written before doc2 loads it below. UpdateSignature
            // edits that reloaded copy, not xs's document in memory.
            xs.Save(xades_file);


            // Gets the bytes to sign for the signature made with fileCert. They are signed with
            // the key of smartcaCert, and the result is written back into the saved document by
            // UpdateSignature.
            byte[] signatureValue = xs.GetSignatureValue();
            // Stays null when neither key branch runs, and Convert.ToBase64String then throws
            // ArgumentNullException on the next print.
            byte[] signed = null;
            if (smartcaCert.PublicKey.Oid.Value == "1.2.840.113549.1.1.1") //rsa
            {
                using (RSA signKey = smartcaCert.GetRSAPrivateKey())
                {
                    // PSS is chosen only when the SignatureMethod URI is the RSA-MGF1 one. With
                    // the rsa-sha256 set above, PKCS#1 v1.5 is always used.
                    if (xs.SignatureMethod == "http://www.w3.org/2007/05/xmldsig-more#sha256-rsa-MGF1")
                        signed = signKey.SignHash(signatureValue, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
                    else
                        signed = signKey.SignHash(signatureValue, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            else if (smartcaCert.PublicKey.Oid.Value == "1.2.840.10045.2.1") //EC
            {
                // As in the JWS flow, the EC branch signs the given bytes as a ready digest and
                // returns the r‖s layout.
                using (ECDsa signKey = smartcaCert.GetECDsaPrivateKey())
                {
                    signed = signKey.SignHash(signatureValue);
                }
            }
            Console.WriteLine(Convert.ToBase64String(signed));
            // Reloaded with whitespace preserved so its content matches the bytes Save wrote.
            // Loading it any other way could change the canonical form around the signature.
            XmlDocument doc2 = new XmlDocument { PreserveWhitespace = true };
            doc2.Load(xades_file);
            XadesSigner xs2 = new XadesSigner(fileCert, doc2);


            // The id is taken from xs, but the update is applied to xs2. This works because doc2
            // was loaded from xs's saved output, so both documents carry the same SignatureValue
            // id.
            xs2.UpdateSignature(xs.GetSignatureValueId(), signed);
            xs2.ExtendXades("http://203.0.113.10/tsa/service.tsp", "B-T", 0);
            xs2.Save(xades_file2);
        }

        /// <summary>
        /// Signs the sample file in one step with INTERNALLY_DETACHED packaging, adds a B-T
        /// timestamp, saves the result and then validates it by loading the saved file fresh.
        /// </summary>
        static void TestXadesInternallyDetachedBaseline()
        {
            String smartcaEmail = "signer@mail.example";
            string f1 = @"..\..\..\TestCases\TestCases\eidas_test_file_lib\2022-05-06-09-54-19-585-aa00c417-1b61-4a21-b73d-62deac730854.xml.key";
            string f1_output2 = @"..\..\..\TestCases\TestCases\eidas_test_file_lib\2022-05-06-09-54-19-585-aa00c417-1b61-4a21-b73d-62deac730854.xml.output2.xml";
            X509Certificate2 cert = GetCertificatByEmail(smartcaEmail);


            XmlDocument doc2 = new XmlDocument { PreserveWhitespace = true };
            doc2.Load(f1);
            XadesSigner xs2 = new XadesSigner(cert, doc2) { SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", SignaturePackaging = SignaturePackaging.INTERNALLY_DETACHED };
            xs2.ComputeSignature();
            xs2.ExtendXades("http://203.0.113.10/tsa/service.tsp", "B-T", 0);
            xs2.Save(f1_output2);

            ValidateXadesEidas(f1_output2);
        }

        /// <summary>
        /// Same flow with ENVELOPED packaging. This constructor takes the file path directly, so no
        /// XmlDocument with preserved whitespace is set up here.
        /// </summary>
        static void TestXadesEnvelopedBaseline()
        {
            String smartcaEmail = "signer@mail.example";
            string f1 = @"..\..\..\TestCases\TestCases\eidas_test_file_lib\2022-05-06-09-54-19-585-aa00c417-1b61-4a21-b73d-62deac730854.xml.key";
            string f1_output2 = @"..\..\..\TestCases\TestCases\eidas_test_file_lib\2022-05-06-09-54-19-585-aa00c417-1b61-4a21-b73d-62deac730854.xml.output2.xml";


            XadesSigner xs2 = new XadesSigner(GetCertificatByEmail(smartcaEmail), f1) { SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", SignaturePackaging = SignaturePackaging.ENVELOPED };
            xs2.ComputeSignature();
            xs2.ExtendXades("http://203.0.113.10/tsa/service.tsp", "B-T", 0);
            xs2.Save(f1_output2);

            ValidateXadesEidas(f1_output2);
        }

        /// <summary>
        /// Variant with the RSA-MGF1 SignatureMethod URI and EXTERNALLY_DETACHED packaging, signed
        /// with the key of the first store certificate.
        /// </summary>
        static void TestXadesExternallyDetachedPssBaseline()
        {
            String smartcaEmail = "signer@mail.example";
            string f1 = @"..\..\..\TestCases\TestCases\eidas_test_file_lib\2022-05-06-09-54-19-585-aa00c417-1b61-4a21-b73d-62deac730854.xml.key";
            string f1_output2 = @"..\..\..\TestCases\TestCases\eidas_test_file_lib\2022-05-06-09-54-19-585-aa00c417-1b61-4a21-b73d-62deac730854.xml.output2.xml";
            X509Certificate2 cert = GetCertificatByEmail(smartcaEmail);


            XmlDocument doc2 = new XmlDocument { PreserveWhitespace = true };
            doc2.Load(f1);
            XadesSigner xs2 = new XadesSigner(cert, doc2) { SignatureMethod = "http://www.w3.org/2007/05/xmldsig-more#sha256-rsa-MGF1", SignaturePackaging = SignaturePackaging.EXTERNALLY_DETACHED };
            xs2.ComputeSignature();
            xs2.ExtendXades("http://203.0.113.10/tsa/service.tsp", "B-T", 0);
            xs2.Save(f1_output2);

            ValidateXadesEidas(f1_output2);
        }

        /// <summary>
        /// Same externally detached flow, but with the rsa-sha256 URI and a different store
        /// certificate. It writes the same output path as the three tests above.
        /// </summary>
        static void TestXadesExternallyDetachedBaseline()
        {
            String smartcaEmail = "signer2@mail.example";
            string f1 = @"..\..\..\TestCases\TestCases\eidas_test_file_lib\2022-05-06-09-54-19-585-aa00c417-1b61-4a21-b73d-62deac730854.xml.key";
            string f1_output2 = @"..\..\..\TestCases\TestCases\eidas_test_file_lib\2022-05-06-09-54-19-585-aa00c417-1b61-4a21-b73d-62deac730854.xml.output2.xml";
            X509Certificate2 cert = GetCertificatByEmail(smartcaEmail);


            XmlDocument doc2 = new XmlDocument { PreserveWhitespace = true };
            doc2.Load(f1);
            XadesSigner xs2 = new XadesSigner(cert, doc2) { SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", SignaturePackaging = SignaturePackaging.EXTERNALLY_DETACHED };
            xs2.ComputeSignature();
            xs2.ExtendXades("http://203.0.113.10/tsa/service.tsp", "B-T", 0);
            xs2.Save(f1_output2);

            ValidateXadesEidas(f1_output2);
        }

        /// <summary>
        /// Builds a XadesSigner from the document alone, with no certificate, and prints the string
        /// that Validate returns. Whitespace is preserved on load so the signed bytes are read back
        /// unchanged.
        /// </summary>
        static void ValidateXadesEidas(string xmlFile)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(xmlFile);
            XadesSigner xs = new XadesSigner(doc);


            Console.WriteLine(xs.Validate());
        }

        /// <summary>
        /// Loads a stored PSS-signed file with whitespace preserved and runs Validate on it. The
        /// returned string is kept in result.
        /// </summary>
        static void TestVerifyEidasXadesSignature()
        {
            String xades_file = @"..\..\testdata\test42_pss_signed.xml";

            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(xades_file);
            XadesSigner xs = new XadesSigner(doc);
            String result = xs.Validate();

        }

        /// <summary>
        /// Signs the unsigned XAdES sample with the plain SignedXml path into signed_file.xml. It
        /// then verifies signed_file_to_verify.xml, which is a different file from the one just
        /// written.
        /// </summary>
        static void TestSignAndVerifyXml()
        {
            string unsigned_file = @"..\..\..\TestCases\TestCases\eidas_test_file_manual_detached\manual_generate_detached\2022-06-20-14-07-48-573-93044f33-24af-464a-8b5a-521addca08e5.unsigned_xades.xml";
            string signed_file = @"..\..\testdata\signed_file.xml";
            X509Certificate2 cert = GetCertificatByEmail("signer@mail.example");
            SignXmlFile(unsigned_file, signed_file, cert);
            Console.WriteLine(VerifyXmlFile(@"..\..\testdata\signed_file_to_verify.xml"));
        }

        /// <summary>
        /// Produces an enveloped XML-DSig signature over the whole document. The reference has an
        /// empty URI, which covers the whole document, plus the enveloped-signature transform. The
        /// certificate goes into KeyInfo. The Signature element is appended as the last child of
        /// the root, and the document is saved as UTF-8.
        /// </summary>
        public static void SignXmlFile(string FileName, string SignedFileName, X509Certificate2 cert)
        {
            XmlDocument doc = new XmlDocument();
            // Insignificant whitespace is dropped when the document is loaded. The document is
            // then written out in that reduced form, so the saved file matches what was digested.
            doc.PreserveWhitespace = false;
            // A null XmlResolver stops the reader from fetching external DTDs or entities while
            // the file loads.
            using (XmlTextReader reader = new XmlTextReader(FileName) { XmlResolver = null }) doc.Load(reader);

            // GetRSAPrivateKey returns null for a certificate without an RSA private key, and
            // ComputeSignature then fails with no key to sign with. The certificate therefore
            // needs an accessible RSA private key.
            SignedXml signedXml = new SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };

            Reference reference = new Reference();
            // The empty URI references the document that will contain the signature. The enveloped
            // transform removes the Signature element before digesting, which is why appending it
            // afterwards does not change the digest.
            reference.Uri = "";
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);
            signedXml.AddReference(reference);

            KeyInfoX509Data keyInfoData = new KeyInfoX509Data(cert);
            signedXml.KeyInfo.AddClause(keyInfoData);

            signedXml.ComputeSignature();
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            // GetXml returns an element owned by a different XmlDocument, so it has to be imported
            // before AppendChild accepts it.
            doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));

            // Canonical XML does not include the XML declaration, so removing it after signing
            // leaves the digested content unchanged.
            if (doc.FirstChild is XmlDeclaration)
            {
                doc.RemoveChild(doc.FirstChild);
            }

            // UTF8Encoding(false) writes the file without a byte order mark.
            XmlTextWriter writer = new XmlTextWriter(SignedFileName, new UTF8Encoding(false));
            doc.WriteTo(writer);
            writer.Close();
        }

        /// <summary>
        /// Finds the first element with the qualified name Signature anywhere in the document,
        /// loads it into a XadesSignedXml and returns the result of CheckSignature.
        /// GetElementsByTagName matches the name with its prefix, so a prefixed ds:Signature would
        /// not be found. With no match, nodeList[0] is null and LoadXml fails.
        /// </summary>
        public static bool VerifyXmlFile(string Name)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(Name);
            XadesSignedXml signedXml = new XadesSignedXml(doc);
            XmlNodeList nodeList = doc.GetElementsByTagName("Signature");
            signedXml.LoadXml((XmlElement)nodeList[0]);
            return signedXml.CheckSignature();
        }

        /// <summary>
        /// Uses RSA-OAEP with SHA-256. A k-byte key accepts at most k − 2·32 − 2 bytes of input;
        /// for a 2048-bit key that is 256 − 66 = 190 bytes, and longer input throws
        /// CryptographicException.
        /// </summary>
        static byte[] EncryptRSAData(RSA rsa, byte[] plainData)
        {
            return rsa.Encrypt(plainData, RSAEncryptionPadding.OaepSHA256);
        }

        /// <summary>
        /// Has to use the same OAEP SHA-256 padding as EncryptRSAData, or the decryption fails.
        /// </summary>
        static byte[] DecryptRSAData(RSA rsa, byte[] encryptedData)
        {
            return rsa.Decrypt(encryptedData, RSAEncryptionPadding.OaepSHA256);
        }

        /// <summary>
        /// Repeats a fixed phrase as many times as the number typed in, encrypts the text with the
        /// certificate's public key, decrypts it with the private key and prints both. The text is
        /// encoded as UTF-16, two bytes per character, so only a few repetitions fit under the OAEP
        /// size limit. An entry of 0 encrypts an empty string, and a non-numeric entry makes
        /// Convert.ToInt32 throw FormatException.
        /// </summary>
        static void TestEncrypt()
        {
            String userEmail = "signer4@mail.example";
            X509Certificate2 cert = GetCertificatByEmail(userEmail);
            Console.Write("Input Number Of words: ");
            int i = Convert.ToInt32(System.Console.ReadLine());

            string plainText = "";
            for (int j = 1; j <= i; j++)
            {
                plainText += "chuỗi cần mã hóa 123 #$@! "; ;
            }
            Console.WriteLine(String.Format("plainText length={0}", plainText));

            // Nothing here catches an input that is too long for the key. The resulting
            // CryptographicException leaves the method before anything is decrypted.
            var encrypted = EncryptRSAData(cert.GetRSAPublicKey(), Encoding.Unicode.GetBytes(plainText));
            Console.WriteLine(String.Format("encrypted={0}", Convert.ToBase64String(encrypted)));

            var decryptedBytes = DecryptRSAData(cert.GetRSAPrivateKey(), encrypted);
            Console.WriteLine(String.Format("decrypted={0}", Encoding.Unicode.GetString(decryptedBytes)));
            string fined = Console.ReadLine();
        }

        /// <summary>
        /// Passes a source PDF, an output path and, as its third argument, the value stored in
        /// userEmail, which holds a file path. Any failure is printed in full, stack trace
        /// included.
        /// </summary>
        static void TestEcc()
        {
            string userEmail = @"..\..\testdataok3\signer5@mail.example";
            string file = @"..\..\testdataok3\file.pdf";
            string file1 = @"..\..\testdataok3\hash";

            try
            {
                EccSigner.SignPdf(file, file1, userEmail);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }


        /// <summary>
        /// Finds where a visible signature box signatureWidth units wide should go, placed relative to
        /// text matching fieldName. Throws SignatureException when no match is found.
        /// </summary>
        static void GetSigShowPageAndLocation(String srcFile, String fieldName, int signatureWidth, out int showOnPage, out int sigLocationX, out int sigLocationY)
        {
            showOnPage = 1;
            sigLocationX = 0;
            sigLocationY = 0;
            // When a guide hit exists, matches whose X is below 200 are skipped by the filter
            // further down.
            int TEXT_LEFT_SPACE = 200;
            if (String.IsNullOrEmpty(fieldName) == true) throw new ArgumentException("fieldName is empty");

            List<RegexTextIndexHelper.GetTextByRegexPageLocationModel> fieldNameMatches = null;
            // The guide is searched across the whole document. Only its first hit is used later,
            // both for the page number and for the Y limit.
            List<RegexTextIndexHelper.GetTextByRegexPageLocationModel> guideMatches = RegexTextIndexHelper.GetTextByRegexPageLocation(srcFile, "guide", 0, false);
            bool isGuideMissing = false;
            // isGuideMissing is true when "guide" was not found. In that case
            // the whole document is searched (page 0) and the last match is taken with no position
            // filter.
            if (guideMatches.Count == 0)
            {
                isGuideMissing = true;
                fieldNameMatches = RegexTextIndexHelper.GetTextByRegexPageLocation(srcFile, fieldName, 0, true);
            }
            else
            {
                // Restricts the field search to the page of the first guide hit.
                fieldNameMatches = RegexTextIndexHelper.GetTextByRegexPageLocation(srcFile, fieldName, guideMatches[0].Page, true);
            }

            // Throws when fieldName is not found at all. In that case the out values keep the
            // defaults set above.
            if (fieldNameMatches.Count == 0)
            {
                throw new Org.BouncyCastle.Security.SignatureException("Could not find page to show signature");
            }
            bool isfindLocation = false;
            // Stops at the first page entry that passes the checks, because of the break below.
            // Later pages are never considered even if they also contain matches.
            for (int i = 0; i < fieldNameMatches.Count; i++)
            {
                RegexTextIndexHelper.GetTextByRegexPageLocationModel pageMatch = fieldNameMatches[i];
                if (isGuideMissing == false)
                {
                    // With a "guide" hit, only matches on the guide's page count. The search
                    // above was already limited to that page, so this only filters when that
                    // argument does not restrict the results.
                    if (pageMatch.Page != guideMatches[0].Page) continue;
                }
                RegexTextIndexHelper.FoundLocationModel location = pageMatch.Locations[0];
                // Scans the matches from last to first, so the first one that passes the filters
                // is the last match on the page. When no match passes, location keeps
                // Locations[0] from the line above.
                for (int j = pageMatch.Locations.Count - 1; j >= 0; j--)
                {
                    RegexTextIndexHelper.FoundLocationModel v = pageMatch.Locations[j];
                    if (isGuideMissing == false)
                    {
                        // A match is kept only when X ≥ 200 and its Y is strictly below the Y of
                        // the first guide location. For example, with the guide at Y=500, a match
                        // at X=250, Y=480 passes, while one at X=150 or Y=510 is skipped.
                        if (v.X < TEXT_LEFT_SPACE) continue;
                        if (v.Y >= guideMatches[0].Locations[0].Y) continue;
                        location = v;
                        break;
                    }
                    else
                    {
                        location = v;
                        break;
                    }
                }

                showOnPage = pageMatch.Page;
                // Centres a box signatureWidth wide on the matched text: X = left + (Width - signatureWidth) /
                // 2. For a match at X=300 with Width=100 and signatureWidth=180 this gives 300 +
                // (100-180)/2 = 260, so the box starts 40 units left of the text and can go
                // negative near the left margin.
                sigLocationX = (int)(location.X + (location.Width - signatureWidth) / 2);                
                // Places the box three text heights above the match, plus 10. For Y=480 and
                // Height=12 this gives 480 + 36 + 10 = 526, and the cast to int truncates any
                // fraction.
                sigLocationY = (int)(location.Y + 3 * location.Height) + 10;
                isfindLocation = true;
                break;
            }

            // Reached only when a guide exists but no match on the guide's page passed the checks,
            // so it throws the same error as an empty search.
            if (isfindLocation == false)
            {
                throw new Org.BouncyCastle.Security.SignatureException("Could not find page to show signature");
            }
        }

        /// <summary>
        /// Single-step visible CAdES signing with SHA-256 and a timestamp. It puts a 250×100 box at
        /// (0, 0) on page 1, showing the image together with the descriptive text.
        /// </summary>
        static void TestSignPdf()
        {
            string srcPDF = @"..\..\..\testSmartSignVeltara\testdata\file_input.pdf";
            string dstPDF = @"..\..\..\testSmartSignVeltara\testdata\orderMatching_signed.pdf";
            string imageFile = @"..\..\..\testSmartSignVeltara\testdata\veltaraGif.gif";
            X509Certificate2 cert = GetCertificatByEmail("signer2@mail.example");

            string hashAlg = DigestAlgorithms.SHA256;
            int signatureWidth = 250;
            int signatureHeight = 100;
            int showOnPage = 1;
            int sigLocationX = 0;
            int sigLocationY = 0;
            // Arguments, in order: timestamp server URL, user name and password (both null), an
            // estimated token size of 4096 bytes, and the digest algorithm used for the timestamp
            // request.
            TSAClientBouncyCastle tsaClient = new TSAClientBouncyCastle("http://203.0.113.10/tsa/service.tsp", null, null, 4096, hashAlg);

            PdfSigner signer = new PdfSigner(srcPDF, dstPDF, cert);
            signer.HashAlgorithm = hashAlg;
            signer.Standard = iText.Signatures.PdfSigner.CryptoStandard.CADES;
            signer.DescriptionFontSize = 10;
            signer.SetSignatureText("Signer", "Signing time", true, true);
            signer.SignatureImage = PdfSigner.GetImageData(imageFile);
            signer.RenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
            signer.Sign(showOnPage, sigLocationX, sigLocationY, signatureWidth, signatureHeight, tsaClient);
        }

        /// <summary>
        /// Two-stage visible PDF signing. The box position is found by searching for the text
        /// signTime. Step 1 writes dstPDF with a prepared field and returns the field name, a
        /// document hash and the bytes to sign. Those bytes are signed with the store certificate
        /// through an external signature. Step 2 reopens dstPDF into dstFile2 and embeds the
        /// signature together with a timestamp.
        /// </summary>
        static void TestSmartSignVeltara()
        {
            string srcPDF = @"..\..\..\testSmartSignVeltara\testdata\file_input.pdf";
            string keySignature = "signTime";
            string dstPDF = @"..\..\..\testSmartSignVeltara\testdata\orderMatching.pdf";
            String dstFile2 = @"..\..\..\testSmartSignVeltara\testdata\orderMatching_signed.pdf";
            string imageFile = @"..\..\..\testSmartSignVeltara\testdata\veltaraGif.gif";

            X509Certificate2 cert = GetCertificatByEmail("signer2@mail.example");

            string hashAlg = DigestAlgorithms.SHA256;
            int signatureWidth = 180;
            int signatureHeight = 100;
            int showOnPage = 1;
            int sigLocationX = 0;
            int sigLocationY = 0;
            // Overwrites the zero defaults. If the text is not found, it throws before any PDF is
            // written.
            GetSigShowPageAndLocation(srcPDF, keySignature, signatureWidth, out showOnPage, out sigLocationX, out sigLocationY);

            PdfSigner signer = new PdfSigner(srcPDF, dstPDF, cert);
            signer.HashAlgorithm = hashAlg;
            signer.RSAPSSMode = true;
            signer.Standard = iText.Signatures.PdfSigner.CryptoStandard.CADES;
            signer.DescriptionFontSize = 0;
            signer.DescriptionStyleItalic = false;
            signer.TextColor = ColorConstants.BLUE;
            signer.SignatureImage = PdfSigner.GetImageData(imageFile);
            signer.RenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;

            // Writes dstPDF with the visible box but no signature value yet. fieldName,
            // docBytesHash and bytes2Sign below all belong to this one run, and step 2 needs them
            // unchanged.
            signer.SignDefferredStep1(showOnPage, sigLocationX, sigLocationY, signatureWidth, signatureHeight, true); 
            Console.WriteLine("===============Buoc 1 done");
            String fieldName = signer.FieldName;
            byte[] docBytesHash = signer.GetDocBytesHash();
            // bytes2Sign is what gets signed. docBytesHash is not signed here; it is handed back
            // to the final step together with the signature.
            byte[] bytes2Sign = signer.GetDataToBeSign();
            Console.WriteLine("Field name ======>{0}", fieldName);
            Console.WriteLine("B1 = {0} L = {1}", Convert.ToBase64String(docBytesHash), docBytesHash.Length);
            Console.WriteLine("B2 = {0} L = {1}", Convert.ToBase64String(bytes2Sign), bytes2Sign.Length);
            byte[] signatureValue = null;
            IExternalSignature externalSignature = null;
            // externalSignature stays null for a key of any other algorithm, and the Sign call
            // below would then throw NullReferenceException.
            if (cert.PublicKey.Oid.Value == "1.2.840.113549.1.1.1") //rsa
            {
                externalSignature = new RSASignature(cert, hashAlg);
            }
            else if (cert.PublicKey.Oid.Value == "1.2.840.10045.2.1") //EC
            {
                externalSignature = new ECDSASignature(cert, hashAlg);
            }

            signatureValue = externalSignature.Sign(bytes2Sign);
            Console.WriteLine("B3 = {0} L = {1}", Convert.ToBase64String(signatureValue), signatureValue.Length);
            // The same algorithm name is passed to SignDefferredFinal, so the final step records
            // the algorithm that actually produced the signature.
            Console.WriteLine("Thuat toan = {0} ", externalSignature.GetEncryptionAlgorithm());
            TSAClientBouncyCastle tsaClient = new TSAClientBouncyCastle("http://203.0.113.10/tsa/service.tsp", null, null, 4096, hashAlg);
            // Reads the step-1 output, not srcPDF, because the prepared field only exists in
            // dstPDF.
            PdfSigner signer2 = new PdfSigner(dstPDF, dstFile2, cert);
            signer2.HashAlgorithm = hashAlg;
            signer2.Standard = iText.Signatures.PdfSigner.CryptoStandard.CADES;
            signer2.SignDefferredFinal(fieldName, docBytesHash, signatureValue, externalSignature.GetEncryptionAlgorithm(), tsaClient);
            Console.WriteLine("===============Buoc 2 done");
        }

        /// <summary>
        /// Runs a RegexTextLocationListener over every page's content stream, searching for
        /// approved. The empty dictionary adds no content operators beyond the processor's
        /// defaults.
        /// </summary>
        static void TestTextLocationListener()
        {
            Stopwatch.StartNew().Restart();
            PdfDocument pdfDoc = new PdfDocument(new PdfReader(@"..\..\testdata\text_search.pdf"));
            int page = 1;
            // Page numbers in iText start at 1, so the loop covers 1 through the page count
            // inclusive.
            while (page <= pdfDoc.GetNumberOfPages())
            {
                PdfCanvasProcessor processor = new PdfCanvasProcessor(new RegexTextIndexHelper.RegexTextLocationListener(page, "approved", true), new Dictionary<string, IContentOperator>());
                processor.ProcessContent(pdfDoc.GetPage(page).GetContentBytes(), pdfDoc.GetPage(page).GetResources());
                page++;
            }
            pdfDoc.Close();
        }

        /// <summary>
        /// Reads the raw PDF bytes one line at a time and counts the lines that begin with
        /// %%MARKER, ignoring case. After each hit it moves back to the start of that line and
        /// reads it as a token before continuing.
        /// </summary>
        static int CountMarkerLines(string pdfFile)
        {
            PdfDocument pdfDoc = new PdfDocument(new PdfReader(pdfFile));
            // The tokenizer works on its own view of the reader's bytes, so seeking it does not
            // move any position inside pdfDoc.
            PdfTokenizer tokenizer = new PdfTokenizer(new RandomAccessFileOrArray(pdfDoc.GetReader().GetSafeFile().CreateSourceView()));
            int count = 0;
            try
            {
                tokenizer.Seek(0L);
                // The buffer starts at 8 bytes. Reset clears it before each line so the bytes of
                // one line never mix with the previous one.
                ByteBuffer line = new ByteBuffer(8);
                while (true)
                {
                    // The line start is saved before reading so that a hit can seek back to it.
                    long position = tokenizer.GetPosition();
                    line.Reset();
                    if (!tokenizer.ReadLineSegment(line))
                    {
                        break;
                    }
                    if (line.Get(0) == '%')
                    {
                        if (PdfEncodings.ConvertToString(line.ToByteArray(), null).StartsWith("%%MARKER", StringComparison.InvariantCultureIgnoreCase))
                        {
                            count++;
                            tokenizer.Seek(position);
                            tokenizer.NextToken();
                        }
                    }
                }
            }
            finally
            {
                // Both the tokenizer and the document are closed even when reading throws. The
                // count is returned only on a normal exit.
                tokenizer.Close();
                pdfDoc.Close();
            }
            return count;
        }

        /// <summary>
        /// Parses certificates from embedded resources into two lists. It then verifies every
        /// signature in the test PDF and writes the result list as JSON to the console and to
        /// ValidateTime.json. Finally it runs the suspect-xref scan and writes that report as JSON
        /// as well.
        /// </summary>
        private static void TestVerifyPdf()
        {
            string src = @"..\..\..\testPdfValidate\testdata\TestCase.pdf";
            X509CertificateParser parser = new X509CertificateParser();
            List<X509Certificate> ls = new List<X509Certificate>();
            ls.Add(parser.ReadCertificate(Properties.Resources.BCY_ROOT_G2));
            ls.Add(parser.ReadCertificate(Properties.Resources.VELTARA_ROOTCA_BIN));
            ls.Add(parser.ReadCertificate(Properties.Resources.ROOTCA_G2_TEST_BIN));
            ls.Add(parser.ReadCertificate(Properties.Resources.MIC_BIN));
            ls.Add(parser.ReadCertificate(Properties.Resources.NCA_ROOT_G2_BIN));
            List<X509Certificate> arr = new List<X509Certificate>()
            {
                parser.ReadCertificate(Properties.Resources.BCY_ROOT_G2),
            };
            arr.Add(parser.ReadCertificate(Properties.Resources.VELTARA_ROOTCA_BIN));
            arr.Add(parser.ReadCertificate(Properties.Resources.CP_BIN));
            arr.Add(parser.ReadCertificate(Properties.Resources.BCY_CP_G2));
            arr.Add(parser.ReadCertificate(Properties.Resources.ROOTCA_G2_TEST_BIN));
            arr.Add(parser.ReadCertificate(Properties.Resources.CPCA_G2_BIN));
            arr.Add(parser.ReadCertificate(Properties.Resources.MIC_BIN));
            arr.Add(parser.ReadCertificate(Properties.Resources.NCA_ROOT_G2_BIN));

            // The verifier is built from the file path alone, and VerifySignature returns one
            // PdfSignatureInfo per result.
            PdfVerifier verification = new PdfVerifier(src);
            List<PdfSignatureInfo> rs = verification.VerifySignature();
            Console.WriteLine("Tong so chu ky");
            Console.WriteLine(JsonUtil.SerializeToString(rs));
            File.WriteAllText(@"..\..\..\testPdfValidate\testdata\ValidateTime.json", JsonUtil.SerializeToString(rs));

            Console.WriteLine("Scanning for suspect xrefs");
            // The report is keyed by PDFSuspectType, and the value for each key is a string.
            Dictionary<PDFSuspectType, string> report = PdfSuspectFinder.SuspectCheck(src);            
            Console.WriteLine(JsonUtil.SerializeToString(report));

            File.WriteAllText(@"..\..\..\testPdfValidate\testdata\SuspectTest.json", JsonUtil.SerializeToString(report));
        }

        /// <summary>
        /// Writes CACert.json with five root certificates and nine sub-CA certificates, each as the
        /// Base64 of its DER encoding from GetEncoded. The lists keep the order in which the Add
        /// calls appear.
        /// </summary>
        private static void TestVerifyPdf2()
        {
            X509CertificateParser parser = new X509CertificateParser();
            X509Certificate ls1 = parser.ReadCertificate(Properties.Resources.VELTARA_ROOTCA_BIN);
            X509Certificate ls2 = parser.ReadCertificate(Properties.Resources.BCY_ROOT_G2);
            X509Certificate ls4 = parser.ReadCertificate(Properties.Resources.MIC_BIN);
            X509Certificate ls5 = parser.ReadCertificate(Properties.Resources.NCA_ROOT_G2_BIN);
            X509Certificate ls6 = parser.ReadCertificate(Properties.Resources.ROOTCA_G2_TEST_BIN);

            X509Certificate ls7 = parser.ReadCertificate(Properties.Resources.CP_BIN);
            X509Certificate ls8 = parser.ReadCertificate(Properties.Resources.BCY_CP_G2);
            X509Certificate ls9 = parser.ReadCertificate(Properties.Resources.CPCA_G2_BIN);
            X509Certificate l1 = parser.ReadCertificate(Properties.Resources.BCY_SS_G2);
            X509Certificate l2 = parser.ReadCertificate(Properties.Resources.BCY_DCS_G2);
            X509Certificate l3 = parser.ReadCertificate(Properties.Resources.BCA_BIN);
            X509Certificate l4 = parser.ReadCertificate(Properties.Resources.BNG_BIN);
            X509Certificate l5 = parser.ReadCertificate(Properties.Resources.BTC_BIN);
            X509Certificate l6 = parser.ReadCertificate(Properties.Resources.DCS_BIN);
            CA_CERT obj = new CA_CERT();

            obj.RootCAs.Add(Convert.ToBase64String(ls1.GetEncoded()));
            obj.RootCAs.Add(Convert.ToBase64String(ls2.GetEncoded()));
            obj.RootCAs.Add(Convert.ToBase64String(ls4.GetEncoded()));
            obj.RootCAs.Add(Convert.ToBase64String(ls5.GetEncoded()));
            obj.RootCAs.Add(Convert.ToBase64String(ls6.GetEncoded()));

            obj.SubCAs.Add(Convert.ToBase64String(ls7.GetEncoded()));
            obj.SubCAs.Add(Convert.ToBase64String(ls8.GetEncoded()));
            obj.SubCAs.Add(Convert.ToBase64String(ls9.GetEncoded()));
            obj.SubCAs.Add(Convert.ToBase64String(l1.GetEncoded()));
            obj.SubCAs.Add(Convert.ToBase64String(l2.GetEncoded()));
            obj.SubCAs.Add(Convert.ToBase64String(l3.GetEncoded()));
            obj.SubCAs.Add(Convert.ToBase64String(l4.GetEncoded()));
            obj.SubCAs.Add(Convert.ToBase64String(l5.GetEncoded()));
            obj.SubCAs.Add(Convert.ToBase64String(l6.GetEncoded()));

            // Indented formatting makes the JSON multi-line. The file is overwritten on every run.
            File.WriteAllText (@"..\..\..\testPdfValidate\testdata\CACert.json", Newtonsoft.Json.JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.Indented));

        }


        /// <summary>
        /// Copies filename to outpdf and adds a text annotation with a title and contents on page
        /// 1. The rectangle has zero width and height and sits at (400, 795). Close writes the
        /// output file, so nothing reaches outpdf until it runs.
        /// </summary>
        public static void AddTextAnnotation01(String filename, String outpdf)
        {
            PdfTextAnnotation ann = new PdfTextAnnotation(new Rectangle(400, 795, 0, 0));
            ann.SetTitle(new PdfString("This is a title"));
            ann.SetContents("This is a text pop-up");
            PdfDocument pdfDoc = new PdfDocument(new PdfReader(filename), new PdfWriter(outpdf));
            // AddAnnotation returns the same page object, so the assignment only keeps a reference
            // to page 1.
            PdfPage page = pdfDoc.GetPage(1).AddAnnotation(ann);
            pdfDoc.Close();
        }
    }

}
