using System.Collections.Generic;
using WinDatabase.Core;

namespace zalnotor.DatabaseModels
{
    /// <summary>
    /// A course's downloaded files and libraries, with the CRCs they were downloaded at.
    /// </summary>
    public class CourseBase : IModel
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public List<ContentFile> ContentFiles { get; set; } = new List<ContentFile>();
        public List<Library> Libraries { get; set; } = new List<Library>();
    }

    public class ContentFile
    {
        public string Path { get; set; }
        public string Crc { get; set; }
    }

    public class Library
    {
        public string Name { get; set; }
        public string Crc { get; set; }
    }
}
