// Stands in for the LMS and content servers' HTTP side: HTTP/1.1 on 127.0.0.1, also answering as an HTTP proxy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Server
{
	public sealed class Post
	{
		internal Post (string path, IReadOnlyDictionary<string, string> form)
		{
			Path = path;
			Form = form;
		}

		public string Path { get; }
		public IReadOnlyDictionary<string, string> Form { get; }
	}

	internal sealed class Request
	{
		internal string Method;
		internal string Path;
		internal Dictionary<string, string> Query;
		internal Dictionary<string, string> Form;

		// A parameter from the posted form, else from the query string; "" when absent.
		internal string this [string name] {
			get {
				string value;
				if (Form.TryGetValue (name, out value) || Query.TryGetValue (name, out value))
					return value;
				return string.Empty;
			}
		}
	}

	internal sealed class Response
	{
		internal int Status;
		internal string ContentType;
		internal byte[] Body;

		internal static Response Text (string text, int status = 200)
		{
			return new Response { Status = status, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes (text) };
		}

		internal static Response NotFound ()
		{
			return Text ("Not Found", 404);
		}
	}

	public sealed partial class StubServer : IDisposable
	{
		TcpListener listener;
		readonly List<Post> posts = new List<Post> ();
		readonly List<string> requests = new List<string> ();
		Thread acceptThread;

		public static string DefaultDataFolder {
			get { return System.IO.Path.Combine (AppContext.BaseDirectory, "data"); }
		}

		// Binds 127.0.0.1:port (0 picks a free port) at once, so Port and Address are known before Start.
		public StubServer (string dataFolder, int port = 0)
		{
			listener = new TcpListener (IPAddress.Loopback, port);
			listener.Start ();
			LoadData (dataFolder);
		}

		public int Port {
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public string Address {
			get { return "127.0.0.1:" + Port; }
		}

		// When set, each request is written to it with the status of its answer.
		public TextWriter Log { get; set; }

		public IReadOnlyList<Post> Posts {
			get { lock (posts) return posts.ToArray (); }
		}

		// Request lines as received ("GET http://host/path?query" when sent as a proxy request).
		public IReadOnlyList<string> Requests {
			get { lock (requests) return requests.ToArray (); }
		}

		public void Start ()
		{
			listener.Start ();
			acceptThread = new Thread (AcceptLoop) { IsBackground = true, Name = "StubServer " + Address };
			acceptThread.Start ();
		}

		// A later Start listens again on the same port.
		public void Stop ()
		{
			int port = Port;
			listener.Stop ();
			listener = new TcpListener (IPAddress.Loopback, port);
		}

		public void Dispose ()
		{
			Stop ();
		}

		void AcceptLoop ()
		{
			while (true) {
				TcpClient client;
				try {
					client = listener.AcceptTcpClient ();
				} catch (SocketException) {
					return;
				} catch (ObjectDisposedException) {
					return;
				}
				Task.Run (() => Serve (client));
			}
		}

		void Serve (TcpClient client)
		{
			using (client) {
				try {
					client.ReceiveTimeout = 30000;
					NetworkStream net = client.GetStream ();
					var input = new BufferedStream (net);
					string[] head = ReadHead (input);
					if (head.Length == 0)
						return;
					string[] requestLine = head [0].Split (' ');
					if (requestLine.Length < 2)
						return;
					string method = requestLine [0].ToUpperInvariant ();
					string target = requestLine [1];
					lock (requests)
						requests.Add (method + " " + target);
					// An HTTP proxy answers CONNECT by opening a tunnel to the named host, which
					// is how HTTPS goes through it; this stub answers 501 instead, so HTTPS sent
					// through it gets no tunnel.
					if (method == "CONNECT") {
						Write (net, method, Response.Text ("CONNECT is not supported", 501));
						return;
					}
					var headers = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);
					for (int i = 1; i < head.Length; i++) {
						int colon = head [i].IndexOf (':');
						if (colon > 0)
							headers [head [i].Substring (0, colon).Trim ()] = head [i].Substring (colon + 1).Trim ();
					}
					string value;
					if (headers.TryGetValue ("Expect", out value) && value.Equals ("100-continue", StringComparison.OrdinalIgnoreCase)) {
						byte[] cont = Encoding.ASCII.GetBytes ("HTTP/1.1 100 Continue\r\n\r\n");
						net.Write (cont, 0, cont.Length);
					}
					byte[] body = new byte[0];
					if (headers.TryGetValue ("Content-Length", out value))
						body = ReadBody (input, int.Parse (value));

					Request request = ParseRequest (method, target, body);
					if (method == "POST") {
						lock (posts)
							posts.Add (new Post (request.Path, request.Form));
					}
					Response response;
					try {
						response = Answer (request);
					} catch (Exception ex) {
						response = Response.Text (ex.Message, 500);
					}
					Write (net, method, response);
					TextWriter log = Log;
					if (log != null)
						log.WriteLine (method + " " + target + " -> " + response.Status);
				} catch (IOException) {
				} catch (SocketException) {
				}
			}
		}

		static string[] ReadHead (Stream input)
		{
			var lines = new List<string> ();
			var line = new StringBuilder ();
			int b;
			while ((b = input.ReadByte ()) != -1) {
				if (b == '\n') {
					string text = line.ToString ().TrimEnd ('\r');
					line.Clear ();
					if (text.Length == 0) {
						if (lines.Count > 0)
							break;
						continue;
					}
					lines.Add (text);
				} else {
					line.Append ((char)b);
				}
			}
			return lines.ToArray ();
		}

		static byte[] ReadBody (Stream input, int length)
		{
			byte[] body = new byte[length];
			int read = 0;
			while (read < length) {
				int n = input.Read (body, read, length - read);
				if (n == 0)
					throw new IOException ("connection closed inside the body");
				read += n;
			}
			return body;
		}

		// The target is "/path?query" or, for a proxy request, "http://host[:port]/path?query"; only the path counts.
		static Request ParseRequest (string method, string target, byte[] body)
		{
			// A real proxy forwards a request to the host it names; this stub drops the host and
			// port, so a proxy request for any host is answered from this server's own data.
			int scheme = target.IndexOf ("://", StringComparison.Ordinal);
			if (scheme > 0 && !target.StartsWith ("/", StringComparison.Ordinal)) {
				int slash = target.IndexOf ('/', scheme + 3);
				target = slash < 0 ? "/" : target.Substring (slash);
			}
			string query = string.Empty;
			int mark = target.IndexOf ('?');
			if (mark >= 0) {
				query = target.Substring (mark + 1);
				target = target.Substring (0, mark);
			}
			return new Request {
				Method = method,
				Path = Uri.UnescapeDataString (target),
				Query = ParseForm (query),
				Form = ParseForm (Encoding.UTF8.GetString (body))
			};
		}

		static Dictionary<string, string> ParseForm (string text)
		{
			var values = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);
			foreach (string pair in text.Split ('&')) {
				if (pair.Length == 0)
					continue;
				int eq = pair.IndexOf ('=');
				string key = eq < 0 ? pair : pair.Substring (0, eq);
				string value = eq < 0 ? string.Empty : pair.Substring (eq + 1);
				values [Unescape (key)] = Unescape (value);
			}
			return values;
		}

		static string Unescape (string text)
		{
			return Uri.UnescapeDataString (text.Replace ('+', ' '));
		}

		static void Write (Stream net, string method, Response response)
		{
			var head = new StringBuilder ();
			head.Append ("HTTP/1.1 ").Append (response.Status).Append (' ').Append (Reason (response.Status)).Append ("\r\n");
			head.Append ("Content-Type: ").Append (response.ContentType).Append ("\r\n");
			head.Append ("Content-Length: ").Append (response.Body.Length).Append ("\r\n");
			// HTTP/1.1 keeps a connection open for further requests by default; this stub answers
			// one request per connection, since Serve reads a single head and then disposes the
			// client.
			head.Append ("Connection: close\r\n\r\n");
			byte[] bytes = Encoding.ASCII.GetBytes (head.ToString ());
			net.Write (bytes, 0, bytes.Length);
			if (method != "HEAD")
				net.Write (response.Body, 0, response.Body.Length);
			net.Flush ();
		}

		static string Reason (int status)
		{
			switch (status) {
			case 200:
				return "OK";
			case 403:
				return "Forbidden";
			case 404:
				return "Not Found";
			case 501:
				return "Not Implemented";
			default:
				return "Internal Server Error";
			}
		}
	}
}
