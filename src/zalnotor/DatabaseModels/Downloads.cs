using System.Collections.Generic;
using System.Linq;
using WinDatabase.Core;

namespace zalnotor.DatabaseModels
{
    /// <summary>
    /// The back download of a course lesson. A file's Status is 0 while pending, 200 when downloaded,
    /// negative when stopped and any other value on error.
    /// </summary>
    public class Downloads : IModel
    {
        public long Id { get; set; }
        public string Course { get; set; }
        public string Lesson { get; set; }
        /// <summary>
        /// Below 1 until the lesson's file list is known.
        /// </summary>
        public int Version { get; set; }
        public List<DownloadFile> DownloadFiles { get; set; } = new List<DownloadFile>();

        /// <summary>
        /// Files not stopped.
        /// </summary>
        public int CountFilesToDownload
        {
            get { return DownloadFiles.ToArray().Count(f => f.Status >= 0); }
        }

        /// <summary>
        /// Files still pending.
        /// </summary>
        public int CountDownloadingFiles
        {
            get { return DownloadFiles.ToArray().Count(f => f.Status == 0); }
        }

        public int CountDownloadedFiles
        {
            get { return DownloadFiles.ToArray().Count(f => f.Status == 200); }
        }
    }

    public class DownloadFile
    {
        public string File { get; set; }
        public string Version { get; set; }
        public int Status { get; set; }

        public DownloadFile()
        {
        }

        public DownloadFile(string file, string version, int status)
        {
            File = file;
            Version = version;
            Status = status;
        }
    }
}
