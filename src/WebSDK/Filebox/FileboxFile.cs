using System;

namespace TORVINIA.MailCarrier.WebSDK.Filebox
{
    /// <summary>
    /// The description of a file to store into a filebox folder (FileboxFolder.AddFile).
    /// </summary>
    public class FileboxFile
    {
        public string Name { get; set; } = "";
        public long Size { get; set; }
        public string Description { get; set; } = "";
        public string Creator { get; set; } = "";
        public DateTime CreateTime { get; set; }
    }
}
