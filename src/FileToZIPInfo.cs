namespace AlneDex.Services.Archive
{
    /// <summary>A stored file to put into a ZIP: where it is stored, its content hash and its name in the ZIP.</summary>
    public class FileToZIPInfo
    {
        public string KeyLocation { get; set; }
        public string FileHash { get; set; }
        public string OriginalName { get; set; }
    }
}
