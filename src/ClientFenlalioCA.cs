namespace AlneDex.FenlalioCA.Client
{
    using System;

    using Fenlalio.CertificateAuthority;
    using Fenlalio.CommonLibrary.Services.Contracts.Documents;

    public class ClientFenlalioCA
    {
        /// <summary>
        /// Asks the Fenlalio certificate authority for a certificate for the procedure request and gives its DER
        /// bytes, in base64, in certificateContent.
        /// </summary>
        public bool GenerateCertificate(string organization, string country, string commonName, string procedureRequestUID,
            DocumentTypeDataContract documentType, string sector, string application, out string certificateContent)
        {
            string subject = "CN=" + commonName + ", SERIALNUMBER=" + procedureRequestUID + ", OU=" + documentType + ", OU=" + sector
                + ", OU=" + application + ", O=" + organization + ", C=" + country;
            certificateContent = Convert.ToBase64String(new FenlalioCertificateAuthority().IssueCertificate(procedureRequestUID, subject));
            return true;
        }
    }
}
