/*
 * Turns the Windows Update log into progress state. When no file is given, Parse first has
 * PowerShell export the log; it then reads the file line by line and builds a dictionary of
 * updates keyed by id, each with bundled parts, setting their download and install flags as Agent
 * and DownloadManager lines arrive. The Count and GetCurrentInstall methods read that dictionary,
 * so they reflect the last Parse. Each Parse resets all state first, and FirstDateTimeToParse
 * limits which lines count.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

namespace LLEAPSimulatorUpdateService {
	public class WinUpdateLogParser {

		/// <summary>
		/// Lines dated at or before this are skipped; the MinValue default lets any line dated
		/// after it through.
		/// </summary>
		public DateTime FirstDateTimeToParse = DateTime.MinValue;
		public int UpdatesFound { get; set; }

		public Dictionary<string, WinUpdateDownloads> Updates { get; set; } = new Dictionary<string, WinUpdateDownloads>();

		/// <summary>
		/// Search starts minus search ends seen since the last reset; a value above zero means a
		/// search began without its end appearing in the log.
		/// </summary>
		public int NumCurrentSearches { get; set; }

		/// <returns>The path the windows update log file will be placed on a LLEAP Xt2 Original system.</returns>
		public string GetDefaultLogPath() {
			return Path.Combine(Path.GetTempPath(), "winupdate.log");
		}

		/// <summary>
		/// Keeps one object per id, so the Added update, Title and status lines that name the same
		/// id all change the same entry.
		/// </summary>
		private WinUpdateDownloads GetOrCreateUpdate(string updateId) {
			WinUpdateDownloads match = null;

			if (this.Updates.TryGetValue(updateId, out match))
				return match;

			match = new WinUpdateDownloads() { UpdateId = updateId };
			this.Updates[updateId] = match;

			return match;
		}

		public int CountDownloadsInProgress() {
			int i = 0;

			foreach( var item in this.Updates.Values ) {
				if( item.Downloading && !item.Downloaded ) {
					i++;
				}
			}

			return i;
		}

		/// <summary>
		/// Counts only updates that a 'Handler returned total download size' line gave a positive
		/// size; an update with no such line stays at size 0 and is left out.
		/// </summary>
		public int CountDownloads() {
			int i = 0;

			foreach( var item in this.Updates.Values ) {
				if( item.DownloadSize > 0 ) {
					i++;
				}
			}

			return i;
		}

		public int CountInstalled() {
			int i = 0;

			foreach( var item in this.Updates.Values ) {
				if( item.Installed ) {
					i++;
				}
			}

			return i;
		}

		/// <summary>
		/// The same set as CountDownloads, narrowed to those already downloaded, so the two read as
		/// done out of total, such as 2 of 5.
		/// </summary>
		public int CountDownloadsDone() {
			int i = 0;

			foreach( var item in this.Updates.Values ) {
				if( item.DownloadSize > 0 && item.Downloaded ) {
					i++;
				}
			}

			return i;
		}

		/// <summary>
		/// Position, in the dictionary's enumeration order, of the first update that is installing
		/// but not installed, or the count when there is none: with three updates and the second
		/// installing it returns 1; with none installing it returns 3.
		/// </summary>
		public int GetCurrentInstallIndex() {
			int i = 0;
			foreach( var item in this.Updates.Values ) {
				if( item.Installing && !item.Installed ) {
					return i;
				}
				i++;
			}

			return i;
		}

		/// <summary>
		/// Title of the first update flagged Installing, or empty when none is; the title is null
		/// if no Title line named that update.
		/// </summary>
		public string GetCurrentInstallName() {
			int i = -1;
			foreach( var item in this.Updates.Values ) {
				if( item.Installing ) {
					return item.Title;
				}
				i++;
			}

			return "";
		}

		/// <summary>
		/// Returns null on every path, so results are read from the properties afterwards. With no
		/// file name it exports the default log first and then parses it, and percentageOfFile
		/// applies only to a named file.
		/// </summary>
		public string Parse(string fileNameOrNull = null, float percentageOfFile = 1.0f) {

			this.UpdatesFound = 0;
			this.Updates = new Dictionary<string, WinUpdateDownloads>();
			this.NumCurrentSearches = 0;

			var path = fileNameOrNull ?? this.GetDefaultLogPath();

			int maxLines = int.MaxValue;

			if( fileNameOrNull == null ) {
				Process p = new Process();
				ProcessStartInfo info = new ProcessStartInfo();
				info.WindowStyle = ProcessWindowStyle.Hidden;
				info.FileName = "cmd.exe";
				// cmd.exe runs PowerShell's Get-WindowsUpdateLog, which writes the readable log to
				// path.
				info.Arguments = "/C powershell -command \"Get-WindowsUpdateLog\" -LogPath \"" + path + "\"";
				p.StartInfo = info;
				
				p.Start();
				// Waits up to 20,000 ms for the export; Dispose only releases the process handle.
				bool exported = p.WaitForExit(20000);
				p.Dispose();
				// An export that has not ended leaves a stale or partly written log.
				if( !exported )
					return null;
			}
			try {
				if( File.Exists(path) ) {

					UpdateService.Log.Info("Parsing windows update log newer than " + FirstDateTimeToParse.ToString());
					UpdateService.Log.Info("Time now is " + DateTime.Now.ToString());

					var lines = File.ReadAllLines(path);

					if( !string.IsNullOrEmpty(fileNameOrNull) ) {
						maxLines = (int)(percentageOfFile * lines.Length);
					}

					for( var i = 0; i < lines.Length && i < maxLines; i++ ) {

						var l = lines[i];

						var dateField = "";
						var messageTag = "";
						var message = "";

						// The first two space-separated words form the date field, and the Trim
						// after each cut lets runs of spaces between fields pass. A line 'D T A B
						// Tag some text' gives dateField 'D T', skips A and B, and leaves
						// messageTag 'Tag' and message 'some text'.
						if( l.IndexOf(" ") > 0 ) {
							dateField = l.Substring(0, l.IndexOf(" "));
							l = l.Substring(l.IndexOf(" ") + 1);
							dateField = dateField + " " + l.Substring(0, l.IndexOf(" "));
							l = l.Substring(l.IndexOf(" ") + 1).Trim();
						}

						if( l.IndexOf(" ") > 0 ) {
							var field3 = l.Substring(0, l.IndexOf(" "));
							l = l.Substring(l.IndexOf(" ") + 1).Trim();
						}

						if( l.IndexOf(" ") > 0 ) {
							var processID = l.Substring(0, l.IndexOf(" "));
							l = l.Substring(l.IndexOf(" ") + 1).Trim();
						}

						if( l.IndexOf(" ") > 0 ) {
							messageTag = l.Substring(0, l.IndexOf(" "));
							message = l.Substring(l.IndexOf(" ") + 1).Trim();
						}

						try {
							// A date that fails to parse is logged and its line skipped, rather
							// than ending the whole parse.
							if( DateTime.Parse(dateField) <= FirstDateTimeToParse )
								continue;
						} catch( Exception ex ) {
							UpdateService.Log.Error(ex, "Error parsing datetime: " + dateField);
							continue;
						}

						switch( messageTag ) {

							case "Agent":
								{
									// In agent block
									if( message.StartsWith("found ", StringComparison.CurrentCultureIgnoreCase) ) {
										// Adds the number after the first word, so 'Found 3
										// updates' adds 3 and several searches add up.
										this.UpdatesFound += Int32.Parse(message.Split(' ')[1]);
										UpdateService.Log.Info("UpdatesFound (total) : " + this.UpdatesFound);
										break;
									}

									if(message.StartsWith("* START * Finding updates")) {
										NumCurrentSearches++;
										UpdateService.Log.Info("NumCurrentSearches : " + NumCurrentSearches);
									} else if(message.StartsWith("* END * Finding updates")) {
										NumCurrentSearches--;
										UpdateService.Log.Info("NumCurrentSearches : " + NumCurrentSearches);
									} else if(message.StartsWith("Added update") ) {
										// Added update 4830c3af-cb50-42d3-98e5-19a70cf6f363 with flags 10 to download 
										var updateId = message.Substring("Added update ".Length).Trim();
										updateId = updateId.Substring(0, updateId.IndexOf(" ")).Trim();
										GetOrCreateUpdate(updateId);
										UpdateService.Log.Info("AddUpdate : " + updateId);
									} else if(message.StartsWith("Title = ") ) { 
										// A title block spans this line and the next two, the
										// UpdateId line and an optional Bundles line; the guard
										// keeps lines[i + 2] in range, so a title on either of the
										// last two lines is ignored.
										if( i < lines.Length - 2 ) {
											var line2 = lines[i+1];
											var line3 = lines[i + 2];

											bool isBundle = false;

											if( line3.Contains("Bundles") ) {
												isBundle = true;
												line3 = line3.Substring(line3.IndexOf("Bundles")).Trim();
											}

						//"Title = Asian Language Pack (PA Japanese) for Windows 10 Enterprise (16.0); applicable=1"
						//"UpdateId = {61FA5DBB-73C5-4AAC-BF14-DAF982CCEF8B}.200"
						//"Bundles = 1: {7C654C6C-7E5D-4A30-B556-40B20FD36E93}.200"
											var updateId = line2.Substring(line2.IndexOf("=")+1).Trim();

											WinUpdateDownloads item = this.GetOrCreateUpdate(updateId);
											// Takes everything after the first '=', so the sample
											// title keeps its '; applicable=1' suffix.
											item.Title = message.Substring(message.IndexOf("=")+1).Trim();
											UpdateService.Log.Info("Title for  : " + updateId + " :" + item.Title);

											// Bundles are rebuilt each time a title block names
											// this update, so a repeated block replaces them
											// instead of adding duplicates.
											item.Bundles = new List<WinUpdateInstallation>();

											if( isBundle ) {
												var numBundles = int.Parse(line3.Split(' ')[1]);

												// Bundle ids come from the numBundles lines after
												// the Bundles line, from lines[i + 3] onward, each
												// taken as the text after its last space; the guard
												// skips them all when those lines would run past the
												// end of the file.
												if( i < lines.Length - 2 - numBundles ) {
													for( int ib = 0; ib < numBundles; ib++ ) {
														var b = lines[i + 2 + ib + 1];

														var bundle = new WinUpdateInstallation() { UpdateId = b.Substring(b.LastIndexOf(" ")).Trim() };

														item.Bundles.Add(bundle);
														UpdateService.Log.Info("with bundle " + bundle.UpdateId);
													}
												}
											}

										}
									}
								} // End of Agent
								break;

							case "Handler":
								if( message.StartsWith("* START *   Command Line Install") )
									break;
								break;

							case "DownloadManager":

								if(			message.StartsWith("* START * Begin Downloading Updates")
										|| 	message.StartsWith("Updates to download =")
									)
										break;

								if(				message.StartsWith("New download job") ) {

									var js = l.LastIndexOf(" ");
									var updateId = l.Substring(js + 1).Trim();

									UpdateService.Log.Info("New download job: " + updateId);

									// l still holds tag and message, so its last word is the id. A
									// top-level match restarts that update as downloading;
									// otherwise the first matching bundle of each update gets the
									// job name, the word after 'New download job', and marks its
									// parent downloading.
									foreach(var k in this.Updates ) {
										var status = k.Value;
										if( status.UpdateId == updateId ) {
											status.Downloading = true;
											status.Downloaded = false;
										} else {
											foreach(var b in status.Bundles) {
												if( b.UpdateId.Equals(updateId) ) {

													var job = l.Substring(l.IndexOf("New download job") + "New download job ".Length).Trim();
													job = job.Substring(0,job.IndexOf(" "));
													b.DownloadJob = job;
													b.Downloading = true;
													status.Downloading = true;

													UpdateService.Log.Info("Bundle found: " + updateId);

													break;
												}
											}
										}
									}

									break;
								}

								if( message.StartsWith("Preparing update for install") ) {

									var js = l.LastIndexOf(" ");
									var updateId = l.Substring(js + 1).Trim();
									updateId = updateId.Substring(0, updateId.Length - 1);

									UpdateService.Log.Info("Installing: " + updateId);

									foreach( var k in this.Updates ) {
										var status = k.Value;
										// A top-level match starts installing and marks every
										// other installing update as installed, so only this
										// top-level update is left installing; continue then skips
										// its bundle check.
										if( status.UpdateId == updateId ) {
											status.Installing = true;

											foreach( var other in this.Updates ) {
												if( other.Value != status && other.Value.Installing ) {
													other.Value.Installing = false;
													other.Value.Installed = true;
												}
											}
											continue;
										}

										foreach( var b in status.Bundles ) {
											// A bundle match ends every other installing bundle
											// and top-level update the same way; the parent's
											// Installing then follows its bundles, which makes it
											// true because this bundle now is.
											if( b.UpdateId.Equals(updateId) ) {
												b.Installing = true;

												foreach( var other in this.Updates ) {
													foreach( var otherBundle in other.Value.Bundles ) {
														if( otherBundle != b && otherBundle.Installing ) {
															otherBundle.Installing = false;
															otherBundle.Installed = true;
														}
													}

													if( other.Value != status && other.Value.Installing ) {
														other.Value.Installing = false;
														other.Value.Installed = true;
													}
												}

												bool bundleInstalling = false;
												foreach( var bb in status.Bundles ) {
													if( bb.Installing ) {
														bundleInstalling = true;
													}
												}
												status.Installing = bundleInstalling;

												break;
											}
										}
									}
								} else if( message.StartsWith("DO job") && message.Contains(" completed ") ) {

									var js = l.LastIndexOf(" ");
									var updateId = l.Substring(js + 1).Trim();

									UpdateService.Log.Info("Download complete for : " + updateId);

									foreach( var k in this.Updates ) {
										var status = k.Value;
										if( status.UpdateId == updateId ) {
											status.Downloaded = true;
											status.Downloading = false;
										} else {
											foreach( var b in status.Bundles ) {
												if( b.UpdateId.Equals(updateId) ) {
													UpdateService.Log.Info("Downloaded bundle: " + updateId);

													b.Downloading = false;
													b.Downloaded = true;
													// A bundle counts as downloaded whether or not its
													// line says 'successfully'; only DownloadSuccess
													// records that word.
													b.DownloadSuccess = message.Contains("successfully");

													// The parent counts as downloaded only once every
													// bundle is, and as downloading while any bundle is:
													// with bundles A and B, A completing leaves the
													// parent not downloaded, and still downloading if B
													// is.
													bool allDownloaded = true;
													bool anyDownloading = false;

													foreach( var bb in status.Bundles ) {
														if( !bb.Downloaded ) {
															allDownloaded = false;
														}
														if( bb.Downloading ) {
															anyDownloading = true;
														}
													}

													status.Downloaded = allDownloaded;
													status.Downloading = anyDownloading;

													break;
												}
											}
										}
									}
								} else if( message.StartsWith("Handler returned total download size") ) {

									foreach( var k in this.Updates ) {
										// The size goes to the first update whose key appears
										// anywhere in the line, read from the line's last word.
										if( l.Contains(k.Key) ) {
											var status = k.Value;

											var js = l.LastIndexOf(" ");
											var downloadSize = Int32.Parse(l.Substring(js + 1).Trim());

											status.DownloadSize = downloadSize;

											UpdateService.Log.Info("DownloadSize: " + status.UpdateId + " : " + status.DownloadSize );
											break;
										}
									}
								}
								break;
						}
					}
				}
			} catch( Exception wsux_NoDownload2 ) {
				// Any other exception ends the parse here, and the updates and counts gathered up
				// to the failing line remain.
				UpdateService.Log.Error(wsux_NoDownload2, "Error parsing windows update log");
			}

			return null;
		}
	}
}
