/*
 * Downloads one queued file for a subgroup through ContentDownloader and writes the outcome into
 * the entry's Status. On success it records the file and its version in the course-base table. A
 * list of cancelled names, guarded by locking the list itself, is checked before each download;
 * Cancel adds names, IsCanceledGroup queries them and CancelResetGroup clears them by prefix.
 */
namespace zalnotor {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using zalnotor.DatabaseModels;
	using zalnotor.Logging;
	using zalnotor.Utils;
	
	internal class BackDownloader : IDisposable {
		/// <summary>
		/// Holds either a group (the text before the first '-') or a full subgroup name.
		/// </summary>
		private List<string> CancelSubGroups;

		internal BackDownloader() {
			this.CancelSubGroups = new List<string>();
		}

		public void Dispose() {
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Status ends as -1 when cancelled, 200 on success and 490 in every other case; for
		/// subgroup "abc-12", a listed "abc" or "abc-12" cancels it. A null subgroup or one with no
		/// '-' makes Substring throw inside the inner try, so the download goes ahead unchecked.
		/// </summary>
		internal void DownloadFile(DownloadFile dfile, string subgroup) {
			int httpResult = 490;// No definidos, ya procesados o respuesta erronea
			string file = dfile.File;
			try {
				// An empty name returns before Status is touched.
				if (string.IsNullOrEmpty(file))
					return;
				try {
					string group = subgroup.Substring(0, subgroup.IndexOf("-"));
					lock (this.CancelSubGroups) {
						for (int n = 0; n < this.CancelSubGroups.Count; n++) {
							if (this.CancelSubGroups[n] == group || this.CancelSubGroups[n] == subgroup) {
								dfile.Status = -1;
								return;
							}
						}
					}
				} catch {}
				if (ContentDownloader.Download(file))
					httpResult = 200;
			} catch (Exception ex) {
				LogEvent.Log.Error("BackDownloadFile " + subgroup + " - " + file + " - " + ex.Message);
			}
			dfile.Status = httpResult;
			if (httpResult == 200)
				this.AddOrUpdateContentFile(dfile.File, dfile.Version);
		}
		
		internal bool IsCanceledGroup(string subgroup) {
			if (string.IsNullOrEmpty(subgroup))
				return false;
			string group = subgroup.Substring(0, subgroup.IndexOf("-"));
			lock (this.CancelSubGroups) {
				for (int n = 0; n < this.CancelSubGroups.Count; n++) {
					if (this.CancelSubGroups[n] == group || this.CancelSubGroups[n] == subgroup)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Removes every entry beginning with the given text; n-- revisits the slot that the next
		/// entry has shifted into.
		/// </summary>
		internal void CancelResetGroup(string group) {
			lock (this.CancelSubGroups) {
				for (int n = 0; n < this.CancelSubGroups.Count; n++) {
					if (this.CancelSubGroups[n].StartsWith(group)) {
						this.CancelSubGroups.RemoveAt(n);
						n--;
					}
				}
			}
		}

		internal void Cancel(string subGroup) {
			if (string.IsNullOrEmpty(subGroup))
				return;
			lock (this.CancelSubGroups) {
				if (!this.CancelSubGroups.Contains(subGroup))
					this.CancelSubGroups.Add(subGroup);
			}
		}
		
		/// <summary>
		/// The course code is the 8 characters at index 5, and the file name is everything from
		/// index 14: "12345ABCDEFGH/x/y.png" gives code "ABCDEFGH" and name "x/y.png". The crc
		/// parameter receives the download's version.
		/// </summary>
		private void AddOrUpdateContentFile(string file, string crc, bool save = false) {
			try {
				string courseBaseCode = file.Substring(5, 8);
				string fileName = file.Substring(14);
				var ctable = MainView._this.Mdb.TableCourseBase;
				CourseBase cb = null;// CourseBase existente
				try {
					if (ctable.Count > 0){
						// Single throws on zero or several matches; the catch leaves cb null, so a
						// new CourseBase is added.
						cb = ctable.Where(s => s.Code == courseBaseCode).Single();
					}
				} catch {}
				if (cb == null) {
					cb = new CourseBase();
					cb.Code = courseBaseCode;
					ctable.AddItem(cb);
				}
				ContentFile cfileSel = this.FindContentFileByFileName(fileName, cb.ContentFiles);
				if (cfileSel == null) {
					cfileSel = new ContentFile();
					cfileSel.Path = fileName;
					cfileSel.Crc = crc;
					cb.ContentFiles.Add(cfileSel);
				} else
					cfileSel.Crc = crc;
				if (save) {
					ctable.Save();
				} else
					ctable.Updated();
			} catch (Exception ex) {
				LogEvent.Log.Error("Saving (back) ContentFile error: " + ex.Message);
			}
		}
		
		private ContentFile FindContentFileByFileName(string fileName, List<ContentFile> contentFilesList) {
			try {
				foreach (ContentFile cf in contentFilesList) {
					if (fileName.Equals(cf.Path)) {
						return cf;
					}
				}
			} catch {}
			return null;
		}
	}
}
