// Stands in for the LMS and content servers as a program: Server <port> [dataFolder], runs until killed.
using System;
using System.Threading;

namespace Server
{
	public static class Program
	{
		public static int Main (string[] args)
		{
			int port;
			if (args.Length < 1 || !int.TryParse (args [0], out port)) {
				Console.Error.WriteLine ("usage: Server <port> [dataFolder]");
				return 2;
			}
			string data = args.Length > 1 ? args [1] : StubServer.DefaultDataFolder;
			using (var server = new StubServer (data, port)) {
				server.Log = Console.Out;
				server.Start ();
				Console.WriteLine ("listening on " + server.Address);
				Thread.Sleep (Timeout.Infinite);
			}
			return 0;
		}
	}
}
