/*
 * Runs ClientArchive and ClientFenlalioCA against the real folders named by the MagicBucket,
 * ArchiveFolder and FenlalioCAFolder settings. Each archive test first drops content into the
 * MagicBucket through PutInBucket, which names it by the client's own id rule. It then moves or
 * reads that content through the client's public calls. Nothing is deleted afterwards, so tests
 * that need fresh files mix a Guid into the content or the key.
 */
namespace AlneDex.Archive.Tests
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    using AlneDex.Archive.Client;
    using AlneDex.FenlalioCA.Client;
    using AlneDex.Services.Archive;
    using Fenlalio.CommonLibrary.Collections;
    using Fenlalio.CommonLibrary.Services.Contracts.Documents;
    using Fenlalio.CommonLibrary.SOA;
    using NUnit.Framework;

    [TestFixture]
    public class ArchiveRulesTests
    {
        /// <summary>
        /// This is read once, when the fixture type loads. It is joined to ids by plain
        /// concatenation, as ClientArchive does, so the setting has to end in a folder separator.
        /// </summary>
        private static readonly string MagicBucket = ConfigurationManager.AppSettings["MagicBucket"];

        [Test]
        public void RetrieveFileOnlyForTheUsersWhoRegisteredTheDocument()
        {
            string fileId = PutInBucket("registered.txt", "registered");
            ClientArchive client = new ClientArchive();
            // With keepInBucket false the file moves into the "File" area and leaves the bucket
            // empty of it.
            Assert.IsTrue(client.StoreFile(0, fileId, false, false));
            // CUDDocument copies these codes onto each document it creates, so the owner becomes
            // user "owner" of company "OwnerCo".
            RequestMessageInfo requestInfo = new RequestMessageInfo { UserCode = "owner", CompanyCode = "OwnerCo" };
            CUDDocumentRequestMessage request = new CUDDocumentRequestMessage(requestInfo);
            request.EntitiesToCreate = new CustomListDataContract<DocumentCreateDataContract> { Items = new CustomList<DocumentCreateDataContract>() };
            request.EntitiesToCreate.Items.Add(DocumentsServiceContractsAdapter.TransformToCreateAttributeGroup(
                new DocumentDataContract { FileId = fileId, KeyLocation = "File" }));
            new DocumentsServiceClient().CUDDocument(request);

            // This call fails although "owner" is the owner's user code, because here it is typed
            // "Company", and the company is "OwnerCo". A code only counts together with the type
            // at the same index.
            Assert.IsFalse(client.RetrieveFile(fileId, new[] { "someoneElse", "owner" }, new[] { "User", "Company" }, false));
            // A refused retrieval copies nothing back into the bucket.
            Assert.IsFalse(File.Exists(MagicBucket + fileId));
            // A file with no registered document is refused even for a matching user and with
            // overwrite set.
            Assert.IsFalse(client.RetrieveFile(PutInBucket("unregistered.txt", "x"), new[] { "owner" }, new[] { "User" }, true));

            // The second pair, "OwnerCo" typed "Company", matches, so the stored file is copied
            // back under its id.
            Assert.IsTrue(client.RetrieveFile(fileId, new[] { "someoneElse", "OwnerCo" }, new[] { "User", "Company" }, false));
            Assert.AreEqual("registered", File.ReadAllText(MagicBucket + fileId));
        }

        [Test]
        public void StorageRules()
        {
            ClientArchive client = new ClientArchive();
            string nie = Guid.NewGuid().ToString();
            client.StoreNIEData(nie, "first");
            client.StoreNIEData(nie, "second");
            // Each store writes a new data file and rewrites the NIE's index file with that file's
            // id, so only the last data is found.
            Assert.AreEqual("second", Encoding.UTF8.GetString(client.RetrieveNIEData(nie)));

            // None of these ids is present, so the calls give false or null.
            Assert.IsFalse(client.FileExists("NotStored", "File"));
            Assert.IsFalse(client.StoreFile(0, "NotInBucket", false, false));
            Assert.IsFalse(client.StorePublicFile("NotInBucket", "Test", false, false));
            Assert.IsNull(client.RetrieveAssembly("NotAnAssembly"));
        }

        [Test]
        public void ZIPHoldsTheStoredFilesUnderTheirNames()
        {
            ClientArchive client = new ClientArchive();
            // The Guid gives each content a unique hash, so the prefix search in
            // RetrieveZIPFileURLParameters finds just this file.
            string first = PutInBucket("a.txt", "alpha " + Guid.NewGuid());
            string second = PutInBucket("b.txt", "beta " + Guid.NewGuid());
            Assert.IsTrue(client.StoreFile(0, first, false, false) && client.StoreFile(0, second, false, false));

            // FileHash is the id's first 64 characters, the hex SHA-256 of the content.
            string parameters = client.RetrieveZIPFileURLParameters(new[]
            {
                new FileToZIPInfo { KeyLocation = "File", FileHash = first.Substring(0, 64), OriginalName = "First.txt" },
                new FileToZIPInfo { KeyLocation = "File", FileHash = second.Substring(0, 64), OriginalName = "Second.txt" }
            }, "Both.zip", "TestUser", "TestCompany");

            // This skips the seven characters of "fileId=" and unescapes the rest, giving the
            // stored ZIP's id.
            string zipId = Uri.UnescapeDataString(parameters.Split('&').First(p => p.StartsWith("fileId=")).Substring(7));
            using (ZipArchive zip = new ZipArchive(new MemoryStream(client.RetrievePublicFileData(zipId))))
            {
                // Entries follow the input order and carry OriginalName, not the stored id.
                Assert.AreEqual(new[] { "First.txt", "Second.txt" }, zip.Entries.Select(entry => entry.Name).ToArray());
                // Hashing an entry gives back the content half of its id, which shows the bytes
                // were copied unchanged.
                Assert.AreEqual(first.Substring(0, 64), ClientArchive.ComputeHash(ReadEntry(zip, "First.txt")));
                Assert.AreEqual(second.Substring(0, 64), ClientArchive.ComputeHash(ReadEntry(zip, "Second.txt")));
            }
        }

        [Test]
        public void CertificatesAreIssuedAndKeptPerRequest()
        {
            ClientFenlalioCA ca = new ClientFenlalioCA();
            string certificate;
            // A fresh UID per run gives each request its own certificate and .pfx file.
            string otherRequest = "PR" + Guid.NewGuid().ToString("N");
            Assert.IsTrue(ca.GenerateCertificate("Test Co.", "PT", "Test", otherRequest, DocumentTypeDataContract.Reserved, "GOV", "PPITEST", out certificate));
            // The base64 text decodes to DER, which X509Certificate2 reads directly. The UID
            // appears in the subject as its serial number part.
            string subject = new X509Certificate2(Convert.FromBase64String(certificate)).Subject;
            StringAssert.Contains("CN=Test", subject);
            StringAssert.Contains("O=Test Co.", subject);
            StringAssert.Contains(otherRequest, subject);

            string request = "PR" + Guid.NewGuid().ToString("N");
            ca.GenerateCertificate("Test Co.", "PT", "Test", request, DocumentTypeDataContract.Reserved, "GOV", "PPITEST", out certificate);
            ClientArchive client = new ClientArchive();
            // EncryptFile first takes the file out of the bucket into "File", then stores the
            // envelope there under a new id.
            string encrypted = client.EncryptFile(PutInBucket("secret.txt", "secret"), "secret.txt", request, "user", "company", null, null, null, null);
            // The envelope is addressed only to request's key, so decrypting with the other
            // request's certificate is expected to throw.
            Assert.Throws<CryptographicException>(() => client.DecryptFile(encrypted, "secret.txt", otherRequest, "user", "company", null));
        }

        /// <summary>
        /// This builds the id by the client's rule: content hash, then name hash, 128 hex
        /// characters in all. The bucket file holds only the content.
        /// </summary>
        private static string PutInBucket(string fileName, string content)
        {
            byte[] data = Encoding.UTF8.GetBytes(content);
            string fileId = ClientArchive.ComputeHash(data) + ClientArchive.ComputeHash(fileName);
            File.WriteAllBytes(MagicBucket + fileId, data);
            return fileId;
        }

        /// <summary>
        /// GetEntry gives null for a missing name, so an absent entry fails here with a null
        /// reference.
        /// </summary>
        private static byte[] ReadEntry(ZipArchive zip, string name)
        {
            MemoryStream data = new MemoryStream();
            using (Stream entry = zip.GetEntry(name).Open())
            {
                entry.CopyTo(data);
            }
            return data.ToArray();
        }
    }
}
