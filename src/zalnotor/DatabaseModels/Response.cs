using WinDatabase.Core;
using zalnotor.Utils;

namespace zalnotor.DatabaseModels
{
    /// <summary>
    /// A server answer cached for a command; Hash is the MD5 of the text as it was set, so a text changed since
    /// can be detected.
    /// </summary>
    public class Response : IModel
    {
        public long Id { get; set; }
        /// <summary>
        /// The full command, server included (e.g. "server?cmd=login&amp;..."), as given to SetCommand.
        /// </summary>
        public string Command { get; set; }
        public string Text { get; set; }
        public string Hash { get; set; }

        /// <summary>
        /// The stored command. Callers pass the server (or the command) they look under; a stored command
        /// already holds its server, so it is returned as stored.
        /// </summary>
        public string GetCommand(string server)
        {
            return Command;
        }

        public void SetCommand(string command)
        {
            Command = command;
        }

        public string GetResponse()
        {
            return Text;
        }

        public void SetResponse(string text)
        {
            Text = text;
            Hash = Security.GetHashMD5(text);
        }
    }
}
