/*
 * Integration tests that run the archive client against live services. Each test builds or
 * supplies content and stores it through ClientArchive or the documents service. It then reads the
 * content back and compares hashes, bytes, names or ids. BuildTestFile writes a random file into
 * the folder named by the MagicBucket app setting and renames it to an id made from the content
 * hash plus the hash of its name. CompleteEncryptionTest chains RequestCertificate, EncryptFile
 * and DecryptFile, which pass state through the instance fields, so those three must run in that
 * order.
 */
namespace AlneDex.Archive.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.IO;
    using System.Text;

    using Fenlalio.CommonLibrary.Services.Contracts.Documents;
    using Fenlalio.CommonLibrary.SOA;

    using AlneDex.Services.Archive;
    using NUnit.Framework;
    using System.Reflection;
    using Fenlalio.CommonLibrary.Common;
    using AlneDex.Archive.Client;
    using AlneDex.FenlalioCA.Client;

    [TestFixture]
    public class ArchiveServiceTests
    {
        /// <summary>
        /// Procedure request id shared by the certificate, encryption and decryption steps.
        /// RequestCertificate replaces it with a random value, so EncryptFiles sees either this
        /// default or the last value set on the same fixture instance.
        /// </summary>
        public string procedureRequestUID = "PR1";
        public string originalFileName = "";
        /// <summary>
        /// Id of the file stored before encryption. DecryptFile compares its result against this
        /// value.
        /// </summary>
        public string originalFileId = "";
        public string newFileName = "";
        /// <summary>
        /// Holds the encrypted file's id after EncryptFile, then the decrypted file's id after
        /// DecryptFile.
        /// </summary>
        public string newFileId = "";

        [Test]
        public void ZIPFileTest()
        {
            //Test zip file generation
            string zipName = "TestZip.zip";
            // Both entries point at "File" storage and are identified by content hash. The test
            // checks only that a non-empty URL comes back, not what the zip holds.
            FileToZIPInfo[] testInfoArray = new FileToZIPInfo[2];
            testInfoArray[0] = new FileToZIPInfo();
            testInfoArray[1] = new FileToZIPInfo();
            testInfoArray[0].KeyLocation = testInfoArray[1].KeyLocation = "File";
            testInfoArray[0].OriginalName = "FirstFile";
            testInfoArray[0].FileHash = "775F3B401DA323C697C8F08552982DDCC2D9428EBF99BA7EA74273321C9AE9EA";
            testInfoArray[1].OriginalName = "SecondFile";
            testInfoArray[1].FileHash = "44881B328E024C51C64FE002A2353228CFF39AED14A8FD3FE00644948DA8C5D6";

            string URI = null;

            ClientArchive ca = new ClientArchive();
            URI = ca.RetrieveZIPFileURLParameters(testInfoArray, zipName, "TestUser", "TestCompany");
            Assert.IsTrue(!string.IsNullOrEmpty(URI));

        }

        [Test]
        public void RetrievePublicFileData()
        {
            string fileName = null;
            string fileHash = null;

            ClientArchive client = new ClientArchive();

            // A size of 10 gives 10 × 1,048,576 = 10,485,760 random bytes. fileHash is computed
            // from the file on disk before upload and serves as the reference for the round trip.
            string fileId = BuildTestFile(out fileName, out fileHash, 10);

            // The file is stored as public, so the existence check looks in the "Public" location.
            Assert.IsTrue(client.StorePublicFile(fileId, "Test", false, false));
            Assert.IsTrue(client.FileExists(fileId, "Public"));

            byte[] result = client.RetrievePublicFileData(fileId);
            // This passes only if ComputeHash on bytes and ComputeHashFromFilePath on a file give
            // the same string for the same content.
            string resultFileHash = ClientArchive.ComputeHash(result);

            Assert.IsTrue(fileHash.Equals(resultFileHash));
        }

        [Test]
        public void RetrieveNIEData()
        {
            const string nie = "NIETest";
            const string nieContent = "NIE Test Content!";

            ClientArchive client = new ClientArchive();

            // The content is stored under the nie key and an id comes back. The check below looks
            // in "Temp", and the read that follows is by key, not by id.
            string fileId = client.StoreNIEData(nie, nieContent);

            Assert.IsNotNullOrEmpty(fileId);
            Assert.IsTrue(client.FileExists(fileId, "Temp"));

            byte[] result = client.RetrieveNIEData(nie);

            // The string comparison passes only if the store kept the text as UTF-8 bytes.
            UTF8Encoding encoding = new UTF8Encoding();
            string resultString = encoding.GetString(result);

            Assert.IsTrue(nieContent.Equals(resultString));
        }

        [Test]
        public void RetrieveNIEDataByByteArray()
        {
            const string nie = "NIETest";
            byte[] nieContent = { 0x00, 0x01, 0x00, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00, 0x01 };

            ClientArchive client = new ClientArchive();

            // This uses the byte-array overload with the same key as RetrieveNIEData, so the raw
            // bytes go in without any text conversion.
            string fileId = client.StoreNIEData(nie, nieContent);

            Assert.IsNotNullOrEmpty(fileId);
            Assert.IsTrue(client.FileExists(fileId, "Temp"));

            byte[] result = client.RetrieveNIEData(nie);

            // NUnit compares arrays element by element, so the result must match in length and in
            // every byte.
            Assert.AreEqual(nieContent, result);
        }

        [Test]
        public void RetrieveResourcesAssembly()
        {
            string resource = "AlneDex.ProcedureProfilesCreditQueueConfig";
            string executingType = "AlneDex.ProcedureProfilesCreditQueueConfig.CreditQueueChooser";
            string methodInfo = "Execute";

            Console.WriteLine("##### Data Check - Started");
            ClientArchive ca = new ClientArchive();
            // Fetches the assembly image by resource name. The following steps load it and check
            // its name, its type and its method.
            byte[] ret = ca.RetrieveAssembly(resource);

            Console.Write("Check if data is not null: ");
            Assert.IsNotNull(ret);
            Console.WriteLine("Passed.");

            Console.WriteLine("##### Data Check - Finished");
            Console.WriteLine("");

            Console.WriteLine("##### Assembly Check - Started");
            // Loads the raw image into the current AppDomain. It stays loaded for the rest of the
            // test run.
            Assembly assembly = AppDomain.CurrentDomain.Load(ret);

            Console.Write("Check if assembly is not null: ");
            Assert.IsNotNull(assembly);
            Console.WriteLine("Passed.");

            Console.Write("Check if assembly is CreditQueueConfig: ");
            Assert.IsTrue(assembly.FullName == "AlneDex.ProcedureProfilesCreditQueueConfig, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null");
            Console.WriteLine("Passed.");

            Console.WriteLine("Assembly: " + assembly);
            Console.WriteLine("##### Assembly Check - Finished");
            Console.WriteLine("");

            Console.WriteLine("##### Executing Type Check - Started");
            Type executingTypeType = assembly.GetType(executingType);

            Console.Write("Check if executingType is not null: ");
            Assert.IsNotNull(executingTypeType);
            Console.WriteLine("Passed.");

            Console.Write("Check if executingType is CreditQueueConfig: ");
            Assert.IsTrue(executingTypeType.FullName == "AlneDex.ProcedureProfilesCreditQueueConfig.CreditQueueChooser");
            Console.WriteLine("Passed.");

            Console.WriteLine("Executing Type: " + executingTypeType);
            Console.WriteLine("##### Executing Type Check - Finished");
            Console.WriteLine("");

            
            Console.WriteLine("##### Method Info Check - Started");
            // GetMethod by name finds only a public method. It throws AmbiguousMatchException if
            // Execute is overloaded.
            MethodInfo methodInfoType = executingTypeType.GetMethod(methodInfo);

            Console.Write("Check if MethodInfo is not null: ");
            Assert.IsNotNull(methodInfoType);
            Console.WriteLine("Passed.");

            Console.Write("Check if Method is Execute: ");
            Assert.IsTrue(methodInfoType.Name == "Execute");
            Console.WriteLine("Passed.");

            Console.WriteLine("Method Info: " + methodInfoType);
            Console.WriteLine("##### Method Info Check - Finished");
            Console.WriteLine("");
        }

        [Test]
        public void RetreiveFileTest()
        {
            string fileName = string.Empty;
            string hash = string.Empty;

            string fileId = BuildTestFile(out fileName, out hash);

            // Size is fixed at 1,048,576, which matches the default one-megabyte file from
            // BuildTestFile.
            DocumentDataContract doc = new DocumentDataContract
            {
                FileId = fileId,
                Name = fileName,
                Type = "txt",
                KeyLocation = "File",
                Size = 1048576, //1mega
                IsSigned = false,
                IsEncrypted = false,
                IsCompressed = false,
                HasEmbeddedSignature = false,
                UploadedDateTime = DateTime.UtcNow,
                State = DocumentStateDataContract.Available,
                File = new FileDataContract
                {
                    FileId = fileId,
                    Name = fileName,
                    Hash = hash,
                    Storage = "File",
                    State = FileStateDataContract.Available
                }
            };

            // The same request info goes into both documents-service calls below.
            RequestMessageInfo requestInfo = new RequestMessageInfo
            {
                ApplicationName = ApplicationNamesEnum.ArchiveServices,
                UserCode = "testUser",
                CompanyCode = "Fenlalio"
            };

            DocumentsServiceClient client = new DocumentsServiceClient();
            CUDDocumentRequestMessage requestMessage = new CUDDocumentRequestMessage(requestInfo);
            // Both the list wrapper and its Items collection must be created before Add, or Add
            // has nothing to add to.
            requestMessage.EntitiesToCreate = new Fenlalio.CommonLibrary.SOA.CustomListDataContract<DocumentCreateDataContract>();
            requestMessage.EntitiesToCreate.Items = new Fenlalio.CommonLibrary.Collections.CustomList<DocumentCreateDataContract>();
            requestMessage.EntitiesToCreate.Items.Add(DocumentsServiceContractsAdapter.TransformToCreateAttributeGroup(doc));
            // Creates the document record. Its first created id is then used to link the stored
            // file.
            var response = client.CUDDocument(requestMessage);
            Assert.IsNotNull(response);
            Assert.IsTrue(response.CreatedEntities.Count > 0);

            ClientArchive clientArchive = new ClientArchive();
            // Links the new document id to the physical file id.
            Assert.IsTrue(clientArchive.StoreFile(response.CreatedEntities.First().Id, fileId, true, false));

            var getDocumentByFileHashNameRequestMessage = new GetDocumentByFileHashNameRequestMessage(requestInfo)
            {
                FileId = fileId
            };

            var document = client.GetDocumentByFileHashName(getDocumentByFileHashNameRequestMessage);

            Assert.IsNotNull(document.QueryResult);
            
            // The final retrieval runs as the same user code that created the document.
            Assert.IsTrue(clientArchive.RetrieveFile(fileId, new[] { "testUser" }, new[] { "User" }, true));
        }

        private string BuildTestFile(out string fileName, out string fileHash, int size = 1)
        {
            // a new seed on each call, so two files built in the same millisecond still differ
            Random rnd = new Random(Guid.NewGuid().GetHashCode());

            // 1,048,576 bytes per unit, so the default size of 1 gives one megabyte.
            int numSize = 1048576 * size;
            byte[] buffer = new byte[numSize];

            // The random name is temporary. The file is renamed to its id at the end of this
            // method.
            fileName = "tempTestFile-" + rnd.Next() + ".tmp";

            // The setting is joined to the name with no separator, so it must end with a path
            // separator.
            string tempDir = ConfigurationManager.AppSettings["MagicBucket"];
            FileStream stream = File.Create(tempDir + fileName);

            // random fill up
            rnd.NextBytes(buffer);
            stream.Write(buffer, 0, buffer.Length);
            // The stream must be closed before the file is hashed from disk and before File.Move,
            // which fails while the file is still open.
            stream.Close();

            fileHash = ClientArchive.ComputeHashFromFilePath(tempDir + fileName);
            var fileNameHashString = ClientArchive.ComputeHash(fileName);
            // The id is the content hash followed by the hash of the temporary name. For content
            // hash H and name hash N, the id is "HN", and that becomes the file's name on disk.
            var fileId = fileHash + fileNameHashString;
            File.Move(tempDir + fileName, tempDir + fileId);

            return fileId;
        }

        [Test]
        public void CompleteEncryptionTest()
        {
            string fileHash = string.Empty;
            originalFileId = BuildTestFile(out originalFileName, out fileHash);

            ClientArchive ca = new ClientArchive();
            // Stores the file with document id 0, so no document record is created for it first.
            Assert.IsTrue(ca.StoreFile(0, originalFileId, false, false));

            RequestCertificate();
            EncryptFile();
            DecryptFile();
        }

        public void RequestCertificate()
        {
            Random r = new Random();
            // A new random id on each run, so every run requests a fresh certificate under its own
            // procedure request.
            procedureRequestUID = "PR" + r.Next();

            ClientFenlalioCA client = new ClientFenlalioCA();

            string certificationContent;
            // On failure, the message reports which procedure request id was used.
            Assert.IsTrue(client.GenerateCertificate("Test Co.", "PT", "Test", procedureRequestUID, DocumentTypeDataContract.Reserved, "GOV", "PPITEST", 
                out certificationContent), 
                "Certificate Generation failed with ProcedureRequestUID=" + procedureRequestUID);
        }

        public void EncryptFile()
        {
            ClientArchive ca = new ClientArchive();
            // Encrypts with the certificate just issued for procedureRequestUID. A non-empty
            // returned id counts as success.
            newFileId = ca.EncryptFile(originalFileId, originalFileName, procedureRequestUID, CommonSettings.SystemUserCode, CommonSettings.SystemCompanyCode,
                null, null, null, null);
            Assert.IsTrue(newFileId.Length > 0, "Encryption Error");
        }

        [Test]
        public void EncryptFiles()
        {
            Dictionary<string, string> fileIds = new Dictionary<string, string>();
            string fileName = string.Empty;
            string fileHash = string.Empty;
            string fileId = null;

            // Five random files give five distinct ids, so Add never meets a duplicate key.
            for (int i = 0; i < 5; i++)
            {
                fileId = BuildTestFile(out fileName, out fileHash);
                fileIds.Add(fileId, fileName);
            }

            ClientArchive ca = new ClientArchive();
            // The returned dictionary replaces the input. The test expects exactly five entries,
            // each with a non-empty value.
            fileIds = ca.EncryptFiles(fileIds, procedureRequestUID, CommonSettings.SystemUserCode, CommonSettings.SystemCompanyCode,
                null, null, null, null);

            Assert.IsTrue(fileIds.Count == 5, "Encryption Error");
            foreach (var fileInfo in fileIds)
                Assert.IsTrue(!string.IsNullOrEmpty(fileInfo.Value), "Encryption Error");
        }

        public void DecryptFile()
        {
            ClientArchive ca = new ClientArchive();
            // Decrypts the file produced by EncryptFile and overwrites newFileId with the
            // decrypted file's id.
            newFileId = ca.DecryptFile(newFileId, originalFileName, procedureRequestUID, CommonSettings.SystemUserCode, CommonSettings.SystemCompanyCode, null);
            Assert.IsTrue(newFileId.Length > 0, "Decryption Error");
            // Ids come from the content hash and name hash, so an equal id means the same bytes
            // under the same name, provided DecryptFile forms its id the same way.
            Assert.IsTrue(newFileId.CompareTo(originalFileId) == 0, "File is not identical to the original");
        }
    }
}
