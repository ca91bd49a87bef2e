// Stand-in for the maker's documents service (Fenlalio.CommonLibrary.Services.Contracts.Documents): the
// contracts that the archive's client and its fixture use, and a small in-process service that keeps the
// documents it creates for as long as the process runs.
namespace Fenlalio.CommonLibrary.Services.Contracts.Documents
{
    using System;
    using System.Linq;

    using Fenlalio.CommonLibrary.Collections;
    using Fenlalio.CommonLibrary.SOA;

    public enum DocumentStateDataContract
    {
        Available
    }

    public enum FileStateDataContract
    {
        Available
    }

    public enum DocumentTypeDataContract
    {
        Reserved
    }

    public class FileDataContract
    {
        public string FileId { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
        public string Storage { get; set; }
        public FileStateDataContract State { get; set; }
    }

    public class DocumentDataContract
    {
        public long Id { get; set; }
        public string FileId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string KeyLocation { get; set; }
        public long Size { get; set; }
        public bool IsSigned { get; set; }
        public bool IsEncrypted { get; set; }
        public bool IsCompressed { get; set; }
        public bool HasEmbeddedSignature { get; set; }
        public DateTime UploadedDateTime { get; set; }
        public DocumentStateDataContract State { get; set; }
        public FileDataContract File { get; set; }
        // The user and company of the request that registered the document.
        public string UserCode { get; set; }
        public string CompanyCode { get; set; }
    }

    public class DocumentCreateDataContract
    {
        public DocumentDataContract Attributes { get; set; }
    }

    public static class DocumentsServiceContractsAdapter
    {
        public static DocumentCreateDataContract TransformToCreateAttributeGroup(DocumentDataContract document)
        {
            return new DocumentCreateDataContract { Attributes = document };
        }
    }

    public class CUDDocumentRequestMessage : RequestMessage
    {
        public CUDDocumentRequestMessage(RequestMessageInfo requestInfo) : base(requestInfo)
        {
        }

        public CustomListDataContract<DocumentCreateDataContract> EntitiesToCreate { get; set; }
    }

    public class CUDDocumentResponseMessage
    {
        public CustomList<DocumentDataContract> CreatedEntities { get; } = new CustomList<DocumentDataContract>();
    }

    public class GetDocumentByFileHashNameRequestMessage : RequestMessage
    {
        public GetDocumentByFileHashNameRequestMessage(RequestMessageInfo requestInfo) : base(requestInfo)
        {
        }

        public string FileId { get; set; }
    }

    public class GetDocumentByFileHashNameResponseMessage
    {
        public DocumentDataContract QueryResult { get; set; }
    }

    public class DocumentsServiceClient
    {
        private static readonly CustomList<DocumentDataContract> documents = new CustomList<DocumentDataContract>();

        public CUDDocumentResponseMessage CUDDocument(CUDDocumentRequestMessage request)
        {
            CUDDocumentResponseMessage response = new CUDDocumentResponseMessage();
            lock (documents)
            {
                foreach (DocumentCreateDataContract entity in request.EntitiesToCreate.Items)
                {
                    DocumentDataContract document = entity.Attributes;
                    document.Id = documents.Count + 1;
                    document.UserCode = request.RequestInfo.UserCode;
                    document.CompanyCode = request.RequestInfo.CompanyCode;
                    documents.Add(document);
                    response.CreatedEntities.Add(document);
                }
            }
            return response;
        }

        public GetDocumentByFileHashNameResponseMessage GetDocumentByFileHashName(GetDocumentByFileHashNameRequestMessage request)
        {
            lock (documents)
            {
                return new GetDocumentByFileHashNameResponseMessage { QueryResult = documents.LastOrDefault(document => document.FileId == request.FileId) };
            }
        }
    }
}
