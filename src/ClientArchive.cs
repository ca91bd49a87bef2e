namespace AlneDex.Archive.Client
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    using AlneDex.Services.Archive;
    using Fenlalio.CertificateAuthority;
    using Fenlalio.CommonLibrary.Common;
    using Fenlalio.CommonLibrary.Services.Contracts.Documents;
    using Fenlalio.CommonLibrary.SOA;

    /// <summary>
    /// The archive's client. Files come in through the MagicBucket folder under their ids and are kept in the
    /// storage areas ("File", "Public", "Temp", "Assemblies") that are the sub-folders of the ArchiveFolder.
    /// A file's id is its content hash followed by its name's hash.
    /// </summary>
    public class ClientArchive
    {
        private static string MagicBucket
        {
            get { return ConfigurationManager.AppSettings["MagicBucket"]; }
        }

        public static string ComputeHash(byte[] data)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(data)).Replace("-", string.Empty);
            }
        }

        public static string ComputeHash(string text)
        {
            return ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        public static string ComputeHashFromFilePath(string path)
        {
            return ComputeHash(File.ReadAllBytes(path));
        }

        public bool FileExists(string fileId, string storageArea)
        {
            return File.Exists(AreaPath(storageArea, fileId));
        }

        /// <summary>Takes the file out of the MagicBucket into the "File" area.</summary>
        public bool StoreFile(long documentId, string fileId, bool keepInBucket, bool overwrite)
        {
            return TakeFromBucket(fileId, "File", keepInBucket, overwrite);
        }

        /// <summary>Takes the file out of the MagicBucket into the "Public" area.</summary>
        public bool StorePublicFile(string fileId, string description, bool keepInBucket, bool overwrite)
        {
            return TakeFromBucket(fileId, "Public", keepInBucket, overwrite);
        }

        public byte[] RetrievePublicFileData(string fileId)
        {
            return File.ReadAllBytes(AreaPath("Public", fileId));
        }

        /// <summary>Stores the text's UTF-8 bytes as the NIE's data and answers their file id.</summary>
        public string StoreNIEData(string nie, string data)
        {
            return StoreNIEData(nie, Encoding.UTF8.GetBytes(data));
        }

        /// <summary>Stores the bytes as the NIE's data, in the "Temp" area, and answers their file id.</summary>
        public string StoreNIEData(string nie, byte[] data)
        {
            string fileId = Store("Temp", data, nie);
            File.WriteAllText(NIEIndexPath(nie), fileId);
            return fileId;
        }

        /// <summary>The data last stored under the NIE.</summary>
        public byte[] RetrieveNIEData(string nie)
        {
            return File.ReadAllBytes(AreaPath("Temp", File.ReadAllText(NIEIndexPath(nie))));
        }

        /// <summary>The bytes of the assembly that the archive holds under that name, or null.</summary>
        public byte[] RetrieveAssembly(string assemblyName)
        {
            string path = AreaPath("Assemblies", assemblyName + ".dll");
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        /// <summary>
        /// Makes a ZIP of the stored files, stores it in the "Public" area and answers the URL parameters that
        /// name it for the user and company.
        /// </summary>
        public string RetrieveZIPFileURLParameters(FileToZIPInfo[] files, string zipName, string userCode, string companyCode)
        {
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (FileToZIPInfo file in files)
                {
                    string path = Directory.GetFiles(AreaPath(file.KeyLocation, string.Empty), file.FileHash + "*").First();
                    using (Stream entry = archive.CreateEntry(file.OriginalName).Open())
                    using (Stream stored = File.OpenRead(path))
                    {
                        stored.CopyTo(entry);
                    }
                }
            }
            string fileId = Store("Public", zip.ToArray(), zipName);
            return "fileId=" + Uri.EscapeDataString(fileId) + "&fileName=" + Uri.EscapeDataString(zipName)
                + "&userCode=" + Uri.EscapeDataString(userCode) + "&companyCode=" + Uri.EscapeDataString(companyCode);
        }

        /// <summary>
        /// Puts the stored file back into the MagicBucket when one of the users, each a code with its type
        /// ("User" or "Company"), registered its document.
        /// </summary>
        public bool RetrieveFile(string fileId, string[] userCodes, string[] userTypes, bool overwrite)
        {
            RequestMessageInfo requestInfo = new RequestMessageInfo
            {
                ApplicationName = ApplicationNamesEnum.ArchiveServices,
                UserCode = CommonSettings.SystemUserCode,
                CompanyCode = CommonSettings.SystemCompanyCode
            };
            DocumentDataContract document = new DocumentsServiceClient().GetDocumentByFileHashName(
                new GetDocumentByFileHashNameRequestMessage(requestInfo) { FileId = fileId }).QueryResult;
            if (document == null || !userCodes.Where((code, i) => (userTypes[i] == "User" && code == document.UserCode)
                || (userTypes[i] == "Company" && code == document.CompanyCode)).Any())
            {
                return false;
            }
            File.Copy(AreaPath(document.KeyLocation, fileId), MagicBucket + fileId, overwrite);
            return true;
        }

        /// <summary>Encrypts the file for the procedure request's certificate and answers the encrypted file's id.</summary>
        public string EncryptFile(string fileId, string fileName, string procedureRequestUID, string userCode, string companyCode,
            string option1, string option2, string option3, string option4)
        {
            EnvelopedCms envelope = new EnvelopedCms(new ContentInfo(File.ReadAllBytes(FindFile(fileId))));
            envelope.Encrypt(new CmsRecipient(new FenlalioCertificateAuthority().GetCertificate(procedureRequestUID)));
            return Store("File", envelope.Encode(), fileName);
        }

        /// <summary>Encrypts each file (id to file name) and answers each id with its encrypted file's id.</summary>
        public Dictionary<string, string> EncryptFiles(Dictionary<string, string> fileIds, string procedureRequestUID, string userCode,
            string companyCode, string option1, string option2, string option3, string option4)
        {
            return fileIds.ToDictionary(file => file.Key, file => EncryptFile(file.Key, file.Value, procedureRequestUID, userCode,
                companyCode, option1, option2, option3, option4));
        }

        /// <summary>Decrypts the file with the procedure request's private key and answers the plain file's id.</summary>
        public string DecryptFile(string fileId, string fileName, string procedureRequestUID, string userCode, string companyCode,
            string option1)
        {
            EnvelopedCms envelope = new EnvelopedCms();
            envelope.Decode(File.ReadAllBytes(FindFile(fileId)));
            envelope.Decrypt(new X509Certificate2Collection(new FenlalioCertificateAuthority().GetCertificate(procedureRequestUID)));
            return Store("File", envelope.ContentInfo.Content, fileName);
        }

        private static string AreaPath(string storageArea, string name)
        {
            return Path.Combine(ConfigurationManager.AppSettings["ArchiveFolder"], storageArea, name);
        }

        private static string NIEIndexPath(string nie)
        {
            return AreaPath("Temp", "NIE" + ComputeHash(nie));
        }

        private static string Store(string storageArea, byte[] data, string fileName)
        {
            string fileId = ComputeHash(data) + ComputeHash(fileName);
            File.WriteAllBytes(AreaPath(storageArea, fileId), data);
            return fileId;
        }

        /// <summary>A file that comes in under an id that the area holds already is the same file.</summary>
        private static bool TakeFromBucket(string fileId, string storageArea, bool keepInBucket, bool overwrite)
        {
            string source = MagicBucket + fileId;
            if (!File.Exists(source))
            {
                return false;
            }
            string target = AreaPath(storageArea, fileId);
            if (overwrite || !File.Exists(target))
            {
                File.Copy(source, target, true);
            }
            if (!keepInBucket)
            {
                File.Delete(source);
            }
            return true;
        }

        /// <summary>The file's path in the "File" area, taking it out of the MagicBucket first where it is there.</summary>
        private static string FindFile(string fileId)
        {
            TakeFromBucket(fileId, "File", false, false);
            return AreaPath("File", fileId);
        }
    }
}
