/*
 * Fetches remote course and runtime resources over HTTP from the active remote's base URL, using
 * the runtime base for paths under "runtimes/runtime". Results are stored under a local "data"
 * path, XOR-encoded with a key obtained for the storage path. GetLibraryIndex turns a packed
 * binary index into "name,crc" text lines, Download streams a single file, and GetRemoteCrc reads
 * only a leading number. A static list of in-progress paths lets one caller download a path while
 * others wait for it.
 */
namespace zalnotor {
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.IO;
	using System.Threading;
	using zalnotor.Logging;
	using zalnotor.DatabaseModels;
	using zalnotor.Utils;
	using System.Text;
	
	// Clase que realiza la lectura de archivos de recursos remotos la primera vez o cuando están actualizados
	internal class ContentDownloader : IDisposable {
		/// <summary>
		/// Shared by every thread; holds the relative paths that a Download call is fetching right
		/// now.
		/// </summary>
		private static List<string> downloadingFiles = new List<string>();
		
		internal ContentDownloader() {
		}

		//Controlar Dispose para que pare la descarga NO!! Habrá que permitir que descarguen y localmente mientras se cierra el programa
		public void Dispose() {
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Splits on '/', '\\' and the platform separator and reports any segment equal to "..":
		/// "a/../b" gives true, "a..b/c" gives false.
		/// </summary>
		private static bool HasParentSegment(string filePath) {
			foreach (string part in filePath.Split('/', '\\', Path.DirectorySeparatorChar)) {
				if (part == "..")
					return true;
			}
			return false;
		}

		internal static bool GetLibraryIndex(string filePath) {
			try {
				if (string.IsNullOrEmpty(filePath) || ContentDownloader.HasParentSegment(filePath))
					return false;
				string rpath = Program.REMOTE_COURSESPATH[Program.REMOTE_ACTIVE] + filePath;
				if (filePath.StartsWith("runtimes/runtime"))
					rpath = Program.REMOTE_RUNTIMEPATH[Program.REMOTE_ACTIVE] + filePath;
				// Slashes become the platform separator, and "libidx" becomes "lib.idx" in the
				// local name.
				string localPath = "data" + Path.DirectorySeparatorChar + filePath.Replace("/", string.Empty + Path.DirectorySeparatorChar).Replace("libidx", "lib.idx");
				var wr = (HttpWebRequest)WebRequest.Create(rpath);
				wr.Proxy = MainView.Proxy;
				wr.Timeout = 60000;// 60 sec
				wr.AllowWriteStreamBuffering = false;
				using WebResponse resp = wr.GetResponse();
				using Stream stream = resp.GetResponseStream();
				var compmso = new MemoryStream();
				Compress.CopyStream(stream, compmso, false);
				stream.Dispose();
				resp.Close();
				compmso.Position = 0;
				var mso = Compress.UnPack(compmso);
				compmso.Dispose();
				if(mso.Length > 0) {
					var sb = new StringBuilder();
					var reader = new BinaryReader(mso);
					{
						// The unpacked layout is an Int32 count, then for each entry a UInt32 crc,
						// an Int16 length and that many ISO-8859-1 name bytes; an entry "a.png"
						// with crc 42 becomes the line "a.png,42".
						int cnt = reader.ReadInt32();
						uint crc; short len; string s;
						for(int i=0; i<cnt; i++) {
							crc = reader.ReadUInt32();
							len = reader.ReadInt16();
							byte[] bytes = reader.ReadBytes(len);
							s = Encoding.GetEncoding("ISO-8859-1").GetString (bytes,0,len);
							sb.Append( s + "," + crc.ToString() + "\n" );
						}
					}
					string libName = localPath.Substring(localPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
					string folderSt = FIO.GetStorageFolder(localPath, true);
					string fileSt = Path.Combine(folderSt, libName);
					
					// The text is written as UTF-8 and XORed from key offset 0; an empty unpacked
					// stream writes nothing yet still returns true.
					byte[] enc = Security.GetEncryptKey(fileSt);
					using(var fs = File.Open(fileSt, FileMode.Create, FileAccess.Write)) {
						var bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
						Security.XORBuffer(bytes, enc, 0);
						fs.Write(bytes, 0, bytes.Length);
						fs.Flush();
					}
				}
				mso.Dispose();
			} catch (Exception ex) {
				LogEvent.Log.Error("GetLibraryIndex " + filePath + " - " + ex.Message);
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Returns the first four response bytes as a little-endian UInt32 in decimal, or an empty
		/// string for an empty path or any failure, which is logged as a warning.
		/// </summary>
		internal static string GetRemoteCrc(string filePath) {
			string remoteCrc = string.Empty;
			try {
				if (string.IsNullOrEmpty(filePath))
					return remoteCrc;
				string rpath = Program.REMOTE_COURSESPATH[Program.REMOTE_ACTIVE] + filePath;
				if (filePath.StartsWith("runtimes/runtime"))
					rpath = Program.REMOTE_RUNTIMEPATH[Program.REMOTE_ACTIVE] + filePath;

				var wr = (HttpWebRequest)WebRequest.Create(rpath);
				wr.Proxy = MainView.Proxy;
				wr.Timeout = 60000;// 60 sec
				wr.AllowWriteStreamBuffering = false;
				using WebResponse resp = wr.GetResponse();
				using Stream stream = resp.GetResponseStream();
				
				var reader = new BinaryReader(stream);
				remoteCrc = reader.ReadUInt32().ToString();
			} catch (Exception ex) {
				LogEvent.Log.Warn("GetRemoteCrc " + filePath + " - " + ex.Message);
			}
			return remoteCrc;
		}

		// Descarga fichero de recurso desde la url correspondiente
		internal static bool Download(string filePath) {
			bool result = false;
			string storageFile = null;
			// Empty paths and paths with a ".." segment return false without any request.
			if (string.IsNullOrEmpty(filePath) || ContentDownloader.HasParentSegment(filePath))
				return result;
			try {
				string rpath = Program.REMOTE_COURSESPATH[Program.REMOTE_ACTIVE] + filePath;
				if (filePath.StartsWith("runtimes/runtime"))
					rpath = Program.REMOTE_RUNTIMEPATH[Program.REMOTE_ACTIVE] + filePath;
				string localPath = "data" + Path.DirectorySeparatorChar + filePath.Replace("/", string.Empty + Path.DirectorySeparatorChar);
				string fileName = localPath.Substring(localPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
				string folderSt = FIO.GetStorageFolder(localPath, true);
				storageFile = Path.Combine(folderSt, fileName);
				// Only the first caller for a path registers it and downloads; later callers poll
				// every 100 ms until it is removed, then report whether the file exists without
				// requesting it again.
				lock (ContentDownloader.downloadingFiles) {
					if (!ContentDownloader.downloadingFiles.Contains(filePath))
						ContentDownloader.downloadingFiles.Add(filePath);
					else
						result = true;
				}
				if (result) {
					while (result) {
						Thread.Sleep(100);
						lock (ContentDownloader.downloadingFiles) {
							result = ContentDownloader.downloadingFiles.Contains(filePath);
						}
					}
					return File.Exists(storageFile);
				}
				var wr = (HttpWebRequest)WebRequest.Create(rpath);
				wr.Proxy = MainView.Proxy;
				wr.Timeout = 60000;// 60 sec
				wr.AllowWriteStreamBuffering = false;
				using WebResponse resp = wr.GetResponse();
				using Stream stream = resp.GetResponseStream();
				// FileMode.Create truncates any earlier copy. Each chunk is XORed at its running
				// offset so the key position carries across 4096-byte reads, and .mp4 files are
				// written unencoded.
				byte[] enc = Security.GetEncryptKey(storageFile);
				using(var fs = File.Open(storageFile, FileMode.Create, FileAccess.Write)) {
					byte[] buffer = new byte[4096];
					int read;
					int offset = 0;
					while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
						if(!storageFile.EndsWith(".mp4"))// Aunque sea wav
							Security.XORBuffer(buffer, enc, offset, read);
						offset += read;
						fs.Write(buffer, 0, read);
					}
					fs.Flush();
				}
				result = true;
			} catch (Exception ex) {
				LogEvent.Log.Error("Download " + filePath + " - " + ex.Message);
			}
			// A failed download deletes the partial file, so waiting callers see it as missing.
			if(!result && storageFile != null) {
				try { File.Delete(storageFile); } catch {}
			}
			// Reached on success and failure alike, which releases the callers polling for this
			// path.
			lock (ContentDownloader.downloadingFiles) {
				ContentDownloader.downloadingFiles.Remove(filePath);
			}
			return result;
		}
		
		/// <summary>
		/// Each index line is "file,crc", with crc defaulting to "0"; lines with an empty file or
		/// crc "-1" are skipped. A file is listed when it has no record, when its record's crc
		/// differs, or when the crc matches but the file is absent locally; "js/app.js,123" with
		/// record crc "123" and the file present is left out.
		/// </summary>
		internal static List<string> GetRuntimeFilesToDownload(string runtimeIdxFile, Runtime currentRuntime) {// Ej: runtime123.idx
			var runtimesFilesToDownload = new List<string>();
			string runtimesFolder = "data" + Path.DirectorySeparatorChar + "runtimes" + Path.DirectorySeparatorChar + "runtime" + currentRuntime.Version + Path.DirectorySeparatorChar;
			var lines = FIO.GetLinesFromFile(runtimesFolder + runtimeIdxFile);
			var runtimeFiles = currentRuntime.RuntimeFiles;
			foreach (var str in lines) {
				var sarr = str.Split(',');
				string file = sarr[0].Trim();// (url remara ('file','file.zip') file se pasa sin más)
				string crc = "0";
				if(sarr.Length > 1)
					crc = sarr[1].Trim();
				if(!string.IsNullOrEmpty(file) && (crc != "-1")) {
					var runtimeFileUpdInfo = ContentDownloader.FindRuntimeFileByFileName(file, runtimeFiles);
					if (runtimeFileUpdInfo != null) {
						//Si la cabecera del runtime que se pica es distinta o diferente tamaño se pone a descargar
						if (runtimeFileUpdInfo.Crc.Equals(crc)) {
							bool exist = FIO.FileExists(runtimesFolder + file.Replace("/", string.Empty + Path.DirectorySeparatorChar));
							if (!exist) {
								runtimesFilesToDownload.Add(file + "," + crc);
							}
						} else
							runtimesFilesToDownload.Add(file + "," + crc);
					} else
						runtimesFilesToDownload.Add(file + "," + crc);
				}
			}
			return runtimesFilesToDownload;
		}

		/// <summary>
		/// Case-sensitive match on Path that returns the first hit; a null list is caught and gives
		/// null.
		/// </summary>
		internal static RuntimeFile FindRuntimeFileByFileName(string fileName, List<RuntimeFile> runtimeFiles) {
			try {
				foreach (RuntimeFile rf in runtimeFiles) {
					if (fileName.Equals(rf.Path)) {
						return rf;
					}
				}
			} catch {}
			return null;
		}
	}
}
