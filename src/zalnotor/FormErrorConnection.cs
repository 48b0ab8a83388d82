using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Android.Graphics;
using Android.Webkit;
using zalnotor.Utils;

namespace zalnotor
{
	// Connection error page: shown by MainView.FormConnection when the contents can't be reached. It offers the proxy
	// and content server (CNCP) settings; its retry and exit requests (cmd://retry?…, cmd://exit) come back through
	// WViewClient to UrlCommand.
	internal class FormErrorConnection
	{
		private WebView webView;

		internal FormErrorConnection ()
		{
			Result = -1;
			webView = new WebView (MainView._this);
			webView.SetBackgroundColor (Color.White);
			webView.Settings.JavaScriptEnabled = true;
			webView.SetWebViewClient (new WViewClient ());
		}

		internal WebView WebView {
			get {
				return webView;
			}
		}

		// -1 while the page waits for an answer, 1 retry, 0 exit
		internal int Result { get; private set; }

		internal void ShowDialog (string exMsg)
		{
			Result = -1;
			StringBuilder page = new StringBuilder ();
			page.Append ("<!DOCTYPE html>\r\n<html><head><meta charset=\"utf-8\"><title>" + Html (Lang.Text ("Error de conexión")) + "</title>\r\n");
			page.Append ("<script>\r\n" +
				"function Send(cmd) { var f = document.createElement('iframe'); f.style.display = 'none'; f.src = cmd; document.body.appendChild(f); }\r\n" +
				"function Value(id) { return encodeURIComponent(document.getElementById(id).value); }\r\n" +
				"function Retry() { Send('cmd://retry?proxy_server=' + Value('proxy_server') + '&proxy_user=' + Value('proxy_user') + '&proxy_password=' + Value('proxy_password') + '&cncp_server=' + Value('cncp_server')); }\r\n" +
				"</script></head>\r\n<body>\r\n");
			page.Append ("<h2>" + Html (Lang.Text ("Error de conexión")) + "</h2>\r\n");
			page.Append ("<p>" + Html (Lang.Text ("ERROR_CONNECTION")) + "</p>\r\n<p>" + Html (Lang.Text ("CheckInternetKey")) + "</p>\r\n");
			page.Append ("<h3>" + Html (Lang.Text ("Configurar proxy")) + "</h3>\r\n<p>" + Html (Lang.Text ("Configuración del proxy")) + "</p>\r\n");
			page.Append (Field ("proxy_server", "Dirección del proxy (ej: [URL])", Program.proxy_server, "text"));
			page.Append (Field ("proxy_user", "Usuario del proxy", Program.proxy_user, "text"));
			page.Append (Field ("proxy_password", "Contraseña del proxy", Program.proxy_password, "password"));
			page.Append ("<h3>" + Html (Lang.Text ("Configurar conexión")) + "</h3>\r\n<p>" + Html (Lang.Text ("Configuración de contenido local (CNCP)")) + "</p>\r\n");
			page.Append (Field ("cncp_server", "Dirección servidor CNCP (ej: 192.168.1.40:38730)", Program.cncp_server, "text"));
			if (!String.IsNullOrEmpty (exMsg)) {
				page.Append ("<h3>" + Html (Lang.Text ("Detalles del error")) + "</h3>\r\n<p>" + Html (exMsg) + "</p>\r\n");
			}
			page.Append ("<p><button onclick=\"Retry()\">" + Html (Lang.Text ("Reintentar")) + "</button> <button onclick=\"Send('cmd://exit')\">" + Html (Lang.Text ("Salir")) + "</button></p>\r\n");
			page.Append ("</body></html>\r\n");

			string folder = Path.Combine (Program.GetDirectoryAppData (true), "data");
			Directory.CreateDirectory (folder);
			string file = Path.Combine (folder, "connection.htm");
			File.WriteAllText (file, page.ToString (), Encoding.UTF8);
			webView.LoadUrl ("file://" + file);
		}

		private static string Field (string id, string key, string value, string type)
		{
			return "<p>" + Html (Lang.Text (key)) + "<br/><input id=\"" + id + "\" type=\"" + type + "\" value=\"" + Html (value) + "\"/></p>\r\n";
		}

		private static string Html (string text)
		{
			return WebUtility.HtmlEncode (text ?? String.Empty).Replace ("\r\n", "<br/>");
		}

		// Requests of the page: cmd://retry?proxy_server=…&proxy_user=…&proxy_password=…&cncp_server=… and cmd://exit
		internal void UrlCommand (string url)
		{
			string command = url.Substring (6);
			string query = String.Empty;
			int i = command.IndexOf ('?');
			if (i >= 0) {
				query = command.Substring (i + 1);
				command = command.Substring (0, i);
			}
			command = command.ToLower ();
			if (command == "retry") {
				Dictionary<string, string> values = Text.ParseQueryString (query);
				Program.proxy_server = Value (values, "proxy_server");
				Program.proxy_user = Value (values, "proxy_user");
				Program.proxy_password = Value (values, "proxy_password");
				Program.cncp_server = Value (values, "cncp_server");
				Result = 1;
			} else if (command == "exit") {
				Result = 0;
			}
		}

		private static string Value (Dictionary<string, string> values, string key)
		{
			string value;
			if (values.TryGetValue (key, out value))
				return value.Trim ();
			return String.Empty;
		}
	}
}
