// Stands in for the online document viewer (https://docs.google.com/viewer) that PdfViewActivity loads through the
// proxy; the viewer is not rebuilt. /viewer?embedded=true&url=<document> takes the document from this server's own
// answers and shows a plain page naming it, with its size and, for a PDF, its version; a document it can't have gets
// the viewer's "no preview" page.
using System;
using System.Net;
using System.Text;

namespace Server
{
	public sealed partial class StubServer
	{
		Response Viewer (Request r)
		{
			string url = r ["url"];
			Response document = Answer (ParseRequest ("GET", url, new byte[0]));
			string name = WebUtility.HtmlEncode (url.Substring (url.LastIndexOf ('/') + 1));
			string found = "No preview available.";
			if (document.Status == 200) {
				found = document.Body.Length + " bytes";
				string head = Encoding.ASCII.GetString (document.Body, 0, Math.Min (16, document.Body.Length));
				if (head.StartsWith ("%PDF-", StringComparison.Ordinal))
					found += ", PDF " + head.Substring (5).Split ('\r', '\n', ' ') [0];
			}
			string page = "<html><head><title>" + name + "</title></head><body><h1>" + name + "</h1><p>" + found + "</p></body></html>";
			return new Response { Status = 200, ContentType = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes (page) };
		}
	}
}
