using System.Collections.Generic;
using WinDatabase.Core;

namespace zalnotor.DatabaseModels
{
    /// <summary>
    /// A lesson runtime version and the CRCs of its files already downloaded.
    /// </summary>
    public class Runtime : IModel
    {
        public long Id { get; set; }
        public short Version { get; set; }
        public List<RuntimeFile> RuntimeFiles { get; set; } = new List<RuntimeFile>();
    }

    public class RuntimeFile
    {
        public string Path { get; set; }
        public string Crc { get; set; }
    }
}
