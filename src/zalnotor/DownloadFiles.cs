/*
 * Queues DownloadFile entries with status 0 and downloads a snapshot of them in the background,
 * setting 200 or 490. Finished entries are handed to consumers one at a time. Every list access
 * locks the list object.
 */
namespace zalnotor {
	using System.Collections.Generic;
	using System.IO;
	using zalnotor.Logging;
	using zalnotor.DatabaseModels;
	using System.Threading.Tasks;
	
	internal class DownloadFiles {
		private List<DownloadFile> downloadingFiles;

		internal DownloadFiles() {
			this.downloadingFiles = new List<DownloadFile>();
		}

		internal List<DownloadFile> DownloadingFiles {
			get { return this.downloadingFiles; }
			set {
				this.downloadingFiles = value;
			}
		}

		internal DownloadFile Add(string file, string version) {
			var dfile = new DownloadFile(file, version, 0);
			lock (downloadingFiles) {
				this.downloadingFiles.Add(dfile);
			}
			return dfile;
		}

		/// <summary>
		/// Removes and returns the first entry with status 200, or with firstProcessed any positive
		/// status; returns null when none qualifies, and -1 never counts.
		/// </summary>
		internal DownloadFile GetFirstDownloadedFile(bool firstProcessed = false) {
			DownloadFile result = null;
			lock (downloadingFiles) {
				for (int n = 0; n < this.downloadingFiles.Count; n++) {
					var dfile = this.downloadingFiles[n];
					if (dfile.Status == 200 || (firstProcessed && dfile.Status > 0)) {
						result = dfile;
						this.downloadingFiles.Remove(dfile);
						break;
					}
				}
			}
			return result;
		}

		internal bool IsAnyError {
			get {
				lock (this.downloadingFiles) {
					foreach (DownloadFile dfile in this.downloadingFiles) {
						if (dfile.Status > 0 && dfile.Status != 200)
							return true;
					}
					return false;
				}
			}
		}
		
		/// <summary>
		/// Downloads a copy of the list so Add can run meanwhile; entries added later wait for
		/// another Start, and after cancellation the remaining entries keep status 0.
		/// </summary>
		internal void Start() {
			Task.Factory.StartNew(() => {
				var dfiles = new List<DownloadFile>();
				lock (this.downloadingFiles) {
					foreach (DownloadFile dfile in this.downloadingFiles) {
						dfiles.Add(dfile);
					}
				}
				foreach (DownloadFile dfile in dfiles) {
					if(MainView._this.IsCanceled)
						break;
					if (ContentDownloader.Download(dfile.File))
						dfile.Status = 200;
					else
						dfile.Status = 490;
				}
			});
		}
	}
}
