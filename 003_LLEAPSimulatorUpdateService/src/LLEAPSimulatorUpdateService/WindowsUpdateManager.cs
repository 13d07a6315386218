/*
 * Finds, downloads and installs pending Windows updates through the Windows Update Agent COM API
 * (WUApiLib), and writes JSON snapshots into the download area given by FolderManager.
 * CheckForUpdates is a read-only pass: it probes internet reachability, runs Search, turns each
 * result into a WindowsUpdateItem tree through CreateUpdateItem and writes
 * winupdates_available.json. PerformUpdates is the install pass: it searches, downloads on
 * parallel tasks while polling their progress, and installs each update through the recursive
 * PerformUpdate. It loops until every update has a result, then may run a system file scan, store
 * a result snapshot to detect repeated reboots, and end the process so a reboot can happen.
 * Callers see progress only through the progressCallback delegate, because the WUA callback
 * interfaces are implemented as empty methods.
 */
using LLEAPSimulatorUpdateService.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using WUApiLib;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// The instance passes itself as the progress and completion callback objects to BeginDownload
    /// and BeginInstall. It keeps no per-instance fields, so the only state shared between calls is
    /// the static checking flag and its lock, plus the JSON files on disk.
    /// </summary>
    public class WindowsUpdateManager : WUApiLib.IDownloadProgressChangedCallback, WUApiLib.IInstallationProgressChangedCallback,
        WUApiLib.IDownloadCompletedCallback, WUApiLib.IInstallationCompletedCallback
    {
        /// <summary>
        /// Phases reported as the first argument of progressCallback. search starts every
        /// PerformUpdates loop iteration, repair precedes the sfc scan, reboot precedes reboot
        /// handling, download carries a 0–100 percent, and install carries the update title and its
        /// percent.
        /// </summary>
        public enum WindowsUpdateStateEnum
        {
            search, repair, reboot,
            download, install
        }

        /// <summary>
        /// WUA query string passed unchanged to IUpdateSearcher.Search. It asks for updates that
        /// are neither installed nor present.
        /// </summary>
        private const string _searchCriteria = "IsInstalled=0 AND IsPresent=0 ";
        
        /// <summary>
        /// Static, so it is shared by every WindowsUpdateManager instance. It is read and written
        /// only inside lock(_threadLock).
        /// </summary>
        private static bool _isCheckingForUpdates = false;
        /// <summary>
        /// Lock object guarding _isCheckingForUpdates. It is held only around the flag test and
        /// set, never during the slow search.
        /// </summary>
        private static object _threadLock = new object();

        /// <summary>
        /// Path of the JSON snapshot that CheckForUpdates and PerformUpdates overwrite. It holds
        /// either the available updates or, after a failed check, only the error text.
        /// </summary>
        public string GetFilePath()
        {
            return Path.Combine(FolderManager.GetDownloadArea(), "winupdates_available.json");
        }

        /// <summary>
        /// Holds the serialized WindowsUpdateInstallResults from the last pass that wanted a
        /// reboot. PerformUpdates compares the next reboot-bound result against it to stop
        /// rebooting when nothing changed.
        /// </summary>
        private string GetUpdateResultsFilePath()
        {
            return Path.Combine(FolderManager.GetDownloadArea(), "winupdates_last_pass.json");
        }

        /// <summary>
        /// Returns the freshly written WindowsUpdates. It returns null when a check is already
        /// running or when any step throws. When ignoreError is true, a failure leaves no
        /// winupdates_available.json at all, because the old file is deleted before the probe.
        /// </summary>
        public WindowsUpdates CheckForUpdates(bool ignoreError=false)
        {
            // Only one check runs at a time across all instances because the flag is static. A
            // second caller gets null straight away rather than waiting, and leaves the running
            // check's proxy alone.
            lock (_threadLock)
            {
                if (_isCheckingForUpdates)
                {
                    UpdateService.Log.Info("Already checking for win updates");
                    return null;
                }
                _isCheckingForUpdates = true;
            }
            try
            {
                // The machine-wide proxy is set only when InstallController has a ProxyIP. The
                // finally block clears it with SetProxy(null) on every exit from the try,
                // including the successful return. The six-second pause runs before the
                // reachability request.
                if (!string.IsNullOrEmpty(Controllers.InstallController.ProxyIP))
                {
                    UpdateService.Log.Info("Setting proxy");
                    ServiceImplementation.InstallationManager.SetProxy(Controllers.InstallController.ProxyIP + ":" + Controllers.InstallController.ProxyPort);
                    Thread.Sleep(6000);
                }

                // A plain HTTP request with a 6000 ms timeout serves as a reachability probe. Only
                // its success matters; the response body is never read.
                var microsoft = "https://www.microsoft.com/";
                var timeout = 6000;
                var httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(microsoft);
                httpWebRequest.KeepAlive = false;
                httpWebRequest.Timeout = timeout;
                UpdateService.Log.Info("Checking for windows updates...");
                string downloadFilepath = GetFilePath();
                // The previous snapshot is removed before the probe. A failed check therefore
                // never leaves a stale list that looks current.
                if (File.Exists(downloadFilepath))
                {
                    File.Delete(downloadFilepath);
                }
                // GetResponse throws on a timeout, a DNS failure or an HTTP error status. In that
                // case the search is skipped and control goes to the catch block. The response is
                // disposed as soon as the search finishes.
                using (httpWebRequest.GetResponse())
                {
                    UpdateSession session = new UpdateSession();
                    // The WUA session gets its own proxy setting as well, with auto-detection
                    // turned off so the explicit address is used.
                    if (!string.IsNullOrEmpty(Controllers.InstallController.ProxyIP))
                    {
                        UpdateService.Log.Info("Setting windows updates proxy to " + Controllers.InstallController.ProxyIP);
                        session.WebProxy.Address = Controllers.InstallController.ProxyIP + ":" + Controllers.InstallController.ProxyPort;
                        session.WebProxy.AutoDetect = false;
                    }
                    List<IUpdate> list = Search(session);

                    WindowsUpdates updates = new WindowsUpdates();
                    foreach (IUpdate update in list)
                    {
                        // The search criteria already exclude installed updates, so this test only
                        // re-checks the live property before the item is built.
                        if (update.IsInstalled == false)
                        {
                            WindowsUpdateItem update_item = CreateUpdateItem(update);

                            updates.available.Add(update_item);
                        }
                    }
                    downloadFilepath = GetFilePath();
                    System.IO.File.WriteAllText(downloadFilepath, Newtonsoft.Json.JsonConvert.SerializeObject(updates));
                    UpdateService.Log.Info("Done checking for windows updates...");
                    // The flag is released here before returning, because this path leaves the
                    // method early. The catch path releases it in the lock further down.
                    lock (_threadLock)
                    {
                        _isCheckingForUpdates = false;
                    }
                    return updates;
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error checking for updates");
                // With ignoreError the failure is only logged. Otherwise the file receives a
                // WindowsUpdates object whose error field holds the full exception text, so
                // readers of the file can tell a failed check from an empty result.
                if (ignoreError)
                {
                    UpdateService.Log.Info("Ignoring error (since it's part of startup and may lack proxy)");
                }
                else
                {
                    WindowsUpdates updates = new WindowsUpdates();
                    updates.error = e.ToString();
                    System.IO.File.WriteAllText(GetFilePath(), Newtonsoft.Json.JsonConvert.SerializeObject(updates));
                }
            }
            finally
            {
                ServiceImplementation.InstallationManager.SetProxy(null);
            }
            lock (_threadLock)
            {
                _isCheckingForUpdates = false;
            }
            return null;
        }

        /// <summary>
        /// Builds a serializable description of one update and, recursively, of its uninstalled
        /// bundled children. Each COM property read has its own try block, so one property that
        /// throws only leaves that field at its default and the rest are still filled.
        /// </summary>
        private WindowsUpdateItem CreateUpdateItem(IUpdate update)
        {
            // Download sizes come from COM as decimals and are converted to Int64 byte counts.
            Int64 minsize = Convert.ToInt64(update.MinDownloadSize);
            Int64 maxsize = Convert.ToInt64(update.MaxDownloadSize);
            WindowsUpdateItem update_item = new WindowsUpdateItem();
            update_item.title = update.Title;
            try
            {
                // Without bundles the size is MinDownloadSize if positive, otherwise
                // MaxDownloadSize; for example, min 0 and max 5000 gives 5000. With bundles it is
                // the sum of MaxDownloadSize over the children that are not installed; for
                // example, children of 300 and 700 bytes with the 700-byte one installed give 300.
                if (update.BundledUpdates == null || update.BundledUpdates.Count==0)
                {
                    update_item.size = minsize>0? minsize : maxsize;

                }
                else
                {
                    Int64 size = 0;
                    foreach (Object subitem in update.BundledUpdates)
                    {
                        // Bundle entries are enumerated as object and cast to IUpdate before their
                        // properties are read.
                        IUpdate subupdate = subitem as IUpdate;
                        if (subupdate.IsInstalled==false) {
                            size += Decimal.ToInt64(subupdate.MaxDownloadSize);
                            UpdateService.Log.Info("SubItem: " + subupdate.Title + " has size " + Decimal.ToInt64(subupdate.MaxDownloadSize));
                        }
                    }
                    update_item.size = size;
                }
                UpdateService.Log.Info("Item: " + update_item.title + " has size " + update_item.size + " and " + update.BundledUpdates.Count + " bundled updates");
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error parsing update item");
            }
            try
            {
                update_item.is_downloaded = update.IsDownloaded;
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error parsing update item");
            }
            try
            {
                update_item.description = update.Description;
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error parsing update item");
            }
            try
            {
                update_item.id = update.Identity.UpdateID;
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error parsing update item");
            }
            try
            {
                // SupersededUpdateIDs is a COM string collection. Its entries are copied one by
                // one into the item's supersedes list.
                foreach (string superseded in update.SupersededUpdateIDs)
                {
                    update_item.supersedes.Add(superseded);
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error parsing update item");
            }
            try
            {
                // Recursion gives each uninstalled child its own full item, including its own
                // size, bundles and download URLs.
                foreach (IUpdate subupdate in update.BundledUpdates)
                {
                    if (subupdate.IsInstalled == false)
                    {
                        update_item.bundles.Add(CreateUpdateItem(subupdate));
                    }
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error parsing update item");
            }
            try
            {
                // Only the download URLs are recorded for each download content entry.
                foreach (IUpdateDownloadContent downl in update.DownloadContents)
                {
                    update_item.downloads.Add(new WindowsUpdateItemDownload() { url = downl.DownloadUrl });
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error parsing update item");
            }
            return update_item;
        }

        /// <summary>
        /// Runs an online search with _searchCriteria, then filters the results. It drops updates
        /// in any of the listed categories or in a category named "Upgrades". When specificTitle is
        /// given, it keeps only titles containing it, ignoring case; for example, "kb50" matches a
        /// title containing "KB50". An update whose properties throw is logged and skipped, and the
        /// rest are still returned.
        /// </summary>
        private List<IUpdate> Search(UpdateSession session, string specificTitle=null)
        {
            List<IUpdate> items = new List<IUpdate>();

            UpdateService.Log.Info("Searching for windows updates...");
            IUpdateSearcher updateSearcher = session.CreateUpdateSearcher();
            updateSearcher.Online = true;
            ISearchResult searchResult = updateSearcher.Search(_searchCriteria);
            UpdateService.Log.Info("Iterate them");

            for (int i = 0; i < searchResult.Updates.Count; i++)
            {
                try
                {
                    IUpdate update = searchResult.Updates[i];
                    UpdateService.Log.Info("Checking filtering for " + update.Title);
                    bool excludedByCategory = false;
                    // The category loop does not stop at the first match. One matching category is
                    // enough to exclude the update.
                    foreach (var category in update.Categories)
                    {
                        string cat = (category as ICategory).CategoryID;
                        string catName = (category as ICategory).Name;
                        if (cat == "B54E7D24-7ADD-428F-8B75-90A396FA584F" // Exclude feature-pack update
                            || cat == "E140075D-8433-45C3-AD87-E72345B36078"
                            || cat == "9511D615-35B2-47BB-927F-F73D8E9260BB"
                            || catName == "Upgrades")
                        {
                            UpdateService.Log.Info("Removing update based on category: " + cat);
                            excludedByCategory = true;
                        }
                    }
                    if (excludedByCategory)
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(specificTitle))
                    {
                        if (string.IsNullOrEmpty(update.Title) || !update.Title.ToLowerInvariant().Contains(specificTitle.ToLowerInvariant()))
                        {
                            UpdateService.Log.Info("Removing update based on not matching search criteria");
                            continue;
                        }
                    }
                    items.Add(update);
                }
                catch (Exception e)
                {
                    UpdateService.Log.Error(e, "Error in search");
                }
            }
            return items;
        }

        /// <summary>
        /// Returns whether every handled update installed successfully. The process may also end
        /// inside the call through Environment.Exit once a reboot has been requested.
        /// installResultsPerUpdateList collects one success flag per UpdateID across loop
        /// iterations. The loop exits only through the allHandled branch, after at least one round
        /// of downloading and installing has filled that dictionary, unless the search returned
        /// nothing.
        /// </summary>
        public bool PerformUpdates(Action<WindowsUpdateStateEnum, string, int> progressCallback, string specificTitle, bool noReboot=false)
        {
            Dictionary<string, bool> installResultsPerUpdateList = new Dictionary<string, bool>();
            bool rebootRequired = false;
            bool timeOut = false;
            bool scanRequired = false;
            bool firstPass = true;
            List<IUpdate> items = null;
            // The UpdateSession is created from its COM class ID rather than with new. The same
            // session object is shared by the search, every download task and every install.
            WUApiLib.UpdateSession session = (WUApiLib.UpdateSession)Activator.CreateInstance(
                Type.GetTypeFromCLSID(new Guid("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE")));
            while (true)
            {
                progressCallback(WindowsUpdateStateEnum.search, null, 0);

                // Searching happens only while items is still null, which is the case on the first
                // iteration. Each later iteration reuses the same list and only re-evaluates
                // results. The snapshot file is rewritten from that search, and a failure while
                // writing it is logged without stopping the updates.
                if (firstPass == false || items == null)
                {
                    UpdateService.Log.Info("Perform updates");
                    if (!string.IsNullOrEmpty(specificTitle))
                    {
                        UpdateService.Log.Info("Specific title: " + specificTitle);
                    }
                    ReportWindowsUpdatePerformed();
                    items = Search(session, specificTitle);
                    try
                    {

                        string downloadFilepath = GetFilePath();
                        WindowsUpdates updates = new WindowsUpdates();
                        foreach (IUpdate update in items)
                        {
                            if (update.IsInstalled == false)
                            {
                                WindowsUpdateItem update_item = CreateUpdateItem(update);
                                updates.available.Add(update_item);
                            }
                        }
                        System.IO.File.WriteAllText(downloadFilepath, Newtonsoft.Json.JsonConvert.SerializeObject(updates));
                    }
                    catch (Exception)
                    {
                        UpdateService.Log.Error("Exception trying to write update file");
                    }
                }

                // allHandled becomes false at the first item with no recorded result and stays
                // false, so allSucceeded only collects results up to that item. With an empty item
                // list all three flags stay at their start values, and the method returns true
                // straight away.
                bool allHandled = true;
                bool allSucceeded = true;
                bool noneSuccess = true;
                WindowsUpdateInstallResults results = new WindowsUpdateInstallResults();
                foreach (IUpdate item in items)
                {
                    try
                    {
                        // Only items that already have a result are added to the results object.
                        // That object is serialized later for the reboot-loop comparison.
                        if (installResultsPerUpdateList.ContainsKey(item.Identity.UpdateID))
                        {
                            WindowsUpdateItemInstallResult itemresult = new WindowsUpdateItemInstallResult();
                            itemresult.title = item.Title;
                            itemresult.id = item.Identity.UpdateID;
                            itemresult.success = installResultsPerUpdateList[item.Identity.UpdateID];
                            results.items.Add(itemresult);
                        }
                        allHandled &= installResultsPerUpdateList.ContainsKey(item.Identity.UpdateID);
                        if (allHandled)
                        {
                            allSucceeded &= installResultsPerUpdateList[item.Identity.UpdateID];
                            if (installResultsPerUpdateList[item.Identity.UpdateID] == false)
                            {
                                UpdateService.Log.Info(item.Identity.UpdateID + " had failed");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        UpdateService.Log.Error(e, "Error when checking results of last pass");
                    }
                }

                // This case covers an install round that broke off early because of a reboot
                // request. For example, with three items where only the first was installed before
                // the break, one key exists and allHandled is false. The pass is then treated as
                // finished but not fully successful, so the reboot path runs instead of another
                // install round.
                if (firstPass == true && allHandled == false && installResultsPerUpdateList.Keys.Count > 0)
                {
                    allSucceeded = false;
                    allHandled = true;
                }

                if (allHandled)
                {
                    UpdateService.Log.Info("All updates handled (" + allSucceeded.ToString() + ")");

                    // A scan request comes from PerformUpdate on a specific install failure code.
                    // sfc /scannow is given at most 20 minutes, and a reboot is always requested
                    // afterwards.
                    if (scanRequired)
                    {
                        progressCallback(WindowsUpdateStateEnum.repair, null, 0);
                        UpdateService.Log.Info("Execute requested scan...");
                        Process.Start("cmd.exe", "/C sfc /scannow").WaitForExit(20 * 60 * 1000);
                        rebootRequired = true;
                    }

                    if (rebootRequired)
                    {
                        progressCallback(WindowsUpdateStateEnum.reboot, null, 0);
                        UpdateService.Log.Info("At least one install required reboot");
                        if (firstPass == false)
                        {
                            try
                            {
                                CleanDownloadFolder();
                            }
                            catch
                            {
                            }
                        }

                        // If the results JSON equals the stored one, ignoring case, the last
                        // reboot did not change anything. The method then returns without
                        // rebooting again, so the machine does not cycle forever. Otherwise the
                        // new JSON is stored for the next comparison.
                        UpdateService.Log.Info("Verify that we are not in an update loop");
                        string resultFilepath = GetUpdateResultsFilePath();
                        string results_json = Newtonsoft.Json.JsonConvert.SerializeObject(results);

                        if (System.IO.File.Exists(resultFilepath))
                        {
                            if (System.IO.File.ReadAllText(resultFilepath).Equals(results_json, StringComparison.InvariantCultureIgnoreCase))
                            {
                                UpdateService.Log.Info("Content is same as last time, so we need to abort and not reboot again");
                                return allSucceeded;
                            }
                            else
                            {
                                UpdateService.Log.Info("Content differs, so this is no reboot loop");
                            }
                        }
                        else
                        {
                            UpdateService.Log.Info("No stored result from last update, so no risk of loop");
                        }

                        UpdateService.Log.Info("Storing current results");
                        System.IO.File.WriteAllText(resultFilepath, results_json);

                        // Either the noReboot argument or a winupdates_noreboot.txt file in the
                        // download area suppresses the reboot. The current results are still
                        // stored first.
                        if (noReboot || File.Exists(Path.Combine(FolderManager.GetDownloadArea(), "winupdates_noreboot.txt")))
                        {
                            UpdateService.Log.Info("NoReboot requested, so skipping reboot");
                            return allSucceeded;
                        }
                        UpdateService.Log.Info("Requesting reboot");
                        // The service status is set to reboot_into_update before the process exits
                        // with code 0. Nothing after this line runs.
                        RegistryAccess.SetServiceStatus(ServiceStatusEnum.reboot_into_update);
                        Environment.Exit(0);
                    }
                    // Every branch under rebootRequired returns or exits, so this point is reached
                    // only when no reboot was needed, and the download folder is cleaned.
                    if (rebootRequired == false || timeOut)
                    {
                        CleanDownloadFolder();
                    }
                    return allSucceeded;
                }
                // jobsSize remembers the last non-zero (downloaded, expected) byte pair of each
                // job. Jobs that later report zeros or throw still count toward the overall
                // progress.
                UpdateService.Log.Info("Creating download jobs for " + items.Count);
                Dictionary<IDownloadJob, Tuple<Int64, Int64>> jobsSize = new Dictionary<IDownloadJob, Tuple<Int64, Int64>>();
                progressCallback(WindowsUpdateStateEnum.download, null, 0);
                List<IUpdate> updatesToDownload = new List<IUpdate>();
                if (items != null)
                {
                    foreach (IUpdate item in items)
                    {
                        try
                        {
                            // Updates not yet downloaded are queued. An update with bundles queues
                            // each child instead of itself, so each child gets its own download
                            // job.
                            IUpdate item_read_only = item;
                            if (item_read_only.IsDownloaded == false)
                            {
                                if (item_read_only.BundledUpdates != null && item_read_only.BundledUpdates.Count > 0)
                                {
                                    foreach (var subitem in item_read_only.BundledUpdates)
                                    {
                                        UpdateService.Log.Info("Adding download for bundle : " + (subitem as IUpdate).Title);
                                        updatesToDownload.Add(subitem as IUpdate);
                                    }
                                }
                                else
                                {
                                    UpdateService.Log.Info("Adding download for content : " + item.Title);

                                    updatesToDownload.Add(item);
                                }
                            }
                        }
                        catch
                        {
                            UpdateService.Log.Info("Item failed to get IsDownloaded status");
                        }
                    }
                    List<Task> downloadTasks = new List<Task>();
                    List<IDownloadJob> jobs = new List<IDownloadJob>();
                    foreach (IUpdate update in updatesToDownload)
                    {
                        // Each update gets its own Task and its own downloader with a one-element
                        // collection. The job is added to the shared jobs list under lock, so the
                        // monitoring loop below can read progress from it. The task then polls
                        // every 250 ms until WUA reports completion, and a failed result code is
                        // only logged.
                        Task downloadtask = new Task(() =>
                        {
                            try
                            {
                                WUApiLib.UpdateDownloader downloader = session.CreateUpdateDownloader();
                                downloader.Updates = (WUApiLib.UpdateCollection)Activator.CreateInstance(
                                    Type.GetTypeFromCLSID(new Guid("13639463-00DB-4646-803D-528026140D88"))); // COM type for WindowsUpdateCollection
                                downloader.Updates.Add(update);
                                IDownloadJob job = downloader.BeginDownload(this, this, this);
                                lock (jobs)
                                {
                                    jobs.Add(job);
                                }
                                bool jobTotalBytesKnown = false;
                                while (job.IsCompleted == false)
                                {
                                    lock (jobs)
                                    {
                                        try
                                        {
                                            if (jobTotalBytesKnown == false)
                                            {
                                                if (job.GetProgress().TotalBytesToDownload > 0)
                                                {
                                                    jobTotalBytesKnown = true;

                                                    UpdateService.Log.Info("Downloading " + job.GetProgress().TotalBytesToDownload + " bytes");
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    Thread.Sleep(250);
                                }
                                IDownloadResult downloadResult = downloader.EndDownload(job);
                                if (downloadResult.ResultCode != WUApiLib.OperationResultCode.orcSucceeded)
                                {
                                    UpdateService.Log.Error("Failed to download something: " + downloadResult.ResultCode.ToString());
                                }
                            }
                            catch (Exception e)
                            {
                                UpdateService.Log.Error(e, "Error downloading file");
                            }
                        });
                        downloadtask.Start();
                        downloadTasks.Add(downloadtask);
                    }
                    // The monitor loop runs once per second until every download task has
                    // completed, or until the summed downloaded bytes have not changed for four
                    // minutes. After such a timeout the tasks are not waited on any further, and
                    // timeOut is set.
                    TimeSpan noProgressTimespan = new TimeSpan(00, 04, 00);
                    DateTime lastWasCompletedDT = DateTime.Now;
                    int lastbundlescompleted = 0;
                    int fromPositionToPosition_from = 0;
                    int fromPositionToPosition_to = 100;
                    long lastbytes = -1;
                    while (true)
                    {
                        bool allComplete = true;
                        foreach (Task downloadtask in downloadTasks)
                        {
                            allComplete &= downloadtask.IsCompleted;
                        }
                        if (allComplete)
                        {
                            UpdateService.Log.Info("All downloads completed");
                            break;
                        }
                        lock (jobs)
                        {
                            int currentBundlesCompleted = 0;
                            Int64 totalBytes = 0;
                            Int64 bytesComplete = 0;
                            foreach (IDownloadJob job in jobs)
                            {
                                try
                                {
                                    Int64 expectedSize = Decimal.ToInt64(job.GetProgress().TotalBytesToDownload);
                                    Int64 currentsize = Decimal.ToInt64(job.GetProgress().TotalBytesDownloaded);
                                    if (currentsize > 0 || expectedSize > 0)
                                    {
                                        totalBytes += expectedSize;
                                        bytesComplete += currentsize;
                                        jobsSize[job] = new Tuple<Int64, Int64>(currentsize, expectedSize);
                                        currentBundlesCompleted++;
                                    }
                                    else
                                    {
                                        if (jobsSize.ContainsKey(job))
                                        {
                                            bytesComplete += jobsSize[job].Item1;
                                            totalBytes += jobsSize[job].Item2;
                                            currentBundlesCompleted++;
                                        }
                                    }
                                }
                                catch
                                {
                                    if (jobsSize.ContainsKey(job))
                                    {
                                        bytesComplete += jobsSize[job].Item1;
                                        totalBytes += jobsSize[job].Item2;
                                        currentBundlesCompleted++;
                                    }
                                }
                            }
                            Int64 currentBytesCompleted = bytesComplete;
                            // Overall percent is the downloaded bytes times 100 divided by the
                            // expected bytes of the jobs that have reported. With more than one
                            // job, this percent is mapped into a band that moves as more jobs
                            // report sizes. For example, with 4 jobs, the count going from 0 to 2
                            // gives a band of 0–50, so a raw 60 is reported as 0 + 60×50/100 = 30.
                            if (totalBytes > 0)
                            {
                                bytesComplete *= 100;

                                bytesComplete /= totalBytes;
                                if (currentBundlesCompleted != lastbundlescompleted)
                                {
                                    if (jobs.Count > 1)
                                    {
                                        fromPositionToPosition_from = (lastbundlescompleted * 100) / jobs.Count;
                                        fromPositionToPosition_to = (currentBundlesCompleted * 100) / jobs.Count;
                                        lastbundlescompleted = currentBundlesCompleted;
                                    }
                                }
                                if (jobs.Count > 1)
                                {
                                    bytesComplete = fromPositionToPosition_from + (bytesComplete * (fromPositionToPosition_to - fromPositionToPosition_from) / 100);
                                }
                                progressCallback(WindowsUpdateStateEnum.download, null, (int)bytesComplete);
                            }
                            // The stall timer resets whenever the byte total changes. Only four
                            // minutes without any change triggers the timeout.
                            if (currentBytesCompleted != lastbytes)
                            {
                                lastbytes = currentBytesCompleted;
                                lastWasCompletedDT = DateTime.Now;
                            }
                            if (DateTime.Now - lastWasCompletedDT > noProgressTimespan)
                            {
                                UpdateService.Log.Error("No progress for download. Timed out.");
                                timeOut = true;
                                try
                                {
                                    // On timeout each job's progress is logged. The break ends the
                                    // monitor loop whether or not the logging throws.
                                    foreach (IDownloadJob job in jobs)
                                    {
                                        UpdateService.Log.Info(job.Updates[0].Title + " : " + job.GetProgress().TotalBytesDownloaded + " / " + job.GetProgress().TotalBytesToDownload);
                                    }
                                    break;
                                }
                                catch (Exception e)
                                {
                                    UpdateService.Log.Error(e, "Error listing job progress");
                                }
                                break;
                            }
                        }
                        Thread.Sleep(1000);
                    }
                    // Every item is installed in turn, and each PerformUpdate result overwrites
                    // the earlier entry for that UpdateID. On the first pass, a reboot or scan
                    // request after a fully successful item stops the remaining installs. Those
                    // items are then left without results, which the check at the top of the next
                    // iteration handles.
                    progressCallback(WindowsUpdateStateEnum.install, null, 0);
                    foreach (IUpdate item in items)
                    {
                        var results_item = PerformUpdate(session, item, false, ref rebootRequired, ref scanRequired, progressCallback);
                        bool bundleSuccess = true;
                        foreach (var kv in results_item)
                        {
                            installResultsPerUpdateList[kv.Key] = kv.Value;
                            bundleSuccess &= kv.Value;
                        }
                        if (firstPass && (rebootRequired || scanRequired))
                        {
                            if (bundleSuccess)
                            {
                                UpdateService.Log.Info("Reboot was requested, and since the last update was OK, we break the update loop");
                                break;
                            }
                            else
                            {
                                UpdateService.Log.Info("Reboot was requested, but last update FAILED, so we continue anyway");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The BITS and Windows Update services are stopped with sc before the SoftwareDistribution
        /// download folder is deleted recursively, so neither service is running during the
        /// deletion. This method does not restart them. A failed delete is only logged.
        /// </summary>
        private void CleanDownloadFolder()
        {
            string downloadfolder = "C:\\Windows\\SoftwareDistribution\\Download";
            if (System.IO.Directory.Exists(downloadfolder))
            {
                using (Process stop = Process.Start("sc", "stop bits")) stop.WaitForExit();
                using (Process stop = Process.Start("sc", "stop wuauserv")) stop.WaitForExit();
                UpdateService.Log.Info("Cleaning download folder");
                try
                {
                    System.IO.Directory.Delete(downloadfolder, true);
                }
                catch
                {
                    UpdateService.Log.Info("Unable to clean all download");
                }
            }
        }

        /// <summary>
        /// Returns an UpdateID-to-success map for this update and, recursively, for its bundled
        /// children. Children, called with isBundled true, are not installed one by one; they go to
        /// the else branch and are marked true. The parent first gets the AND of its children's
        /// results, which its own install result then overwrites. rebootRequired and scanRequired
        /// are only ever set to true here, never cleared.
        /// </summary>
        private Dictionary<string, bool> PerformUpdate(UpdateSession session, IUpdate update, bool isBundled, ref bool rebootRequired, ref bool scanRequired, Action<WindowsUpdateStateEnum, string, int> progressCallback)
        {
            Dictionary<string, bool> results = new Dictionary<string, bool>();
            string updateid = "";
            try
            {
                updateid = update.Identity.UpdateID;
                UpdateService.Log.Info("Perform update for " + update.Identity.UpdateID);
                if (!string.IsNullOrEmpty(update.Title))
                {
                    UpdateService.Log.Info(update.Title);
                }
                // A bundled child that was not installed itself still counts as successful. The
                // combined success is therefore decided by the parent's installation.
                if (update.BundledUpdates != null && update.BundledUpdates.Count > 0)
                {
                    UpdateService.Log.Info("Update has bundles, so go through them");
                    bool allsubsucceeded = true;
                    foreach (var subitem in update.BundledUpdates)
                    {
                        var subresults = PerformUpdate(session, subitem as IUpdate, true, ref rebootRequired, ref scanRequired, progressCallback);
                        foreach (var subresult in subresults)
                        {
                            results[subresult.Key] = subresult.Value;
                            allsubsucceeded &= subresult.Value;
                        }
                    }
                    results[update.Identity.UpdateID] = allsubsucceeded;
                }
                if (update.IsInstalled == false && !isBundled)
                {
                    UpdateService.Log.Info("Accept eula");
                    // The EULA has to be accepted before the installer will take the update. It is
                    // accepted only when that has not already happened.
                    if (update.EulaAccepted == false)
                    {
                        update.AcceptEula();
                    }
                    UpdateService.Log.Info("Installing");
                    IUpdateInstaller installer = session.CreateUpdateInstaller();
                    WUApiLib.UpdateCollection collection = (WUApiLib.UpdateCollection)Activator.CreateInstance(
                                    Type.GetTypeFromCLSID(new Guid("13639463-00DB-4646-803D-528026140D88"))); // COM type for WindowsUpdateCollection
                    collection.Add(update);
                    installer.Updates = collection;
                    IInstallationJob job = installer.BeginInstall(this, this, this);
                    // Install progress is polled every 250 ms and passed on only when the percent
                    // changes. A progress read that throws is ignored for that round.
                    int lastProgress = -1;
                    while (job.IsCompleted == false)
                    {
                        try
                        {
                            int jobProgress = job.GetProgress().PercentComplete;
                            if (jobProgress != lastProgress)
                            {
                                lastProgress = jobProgress;
                                progressCallback(WindowsUpdateStateEnum.install, update.Title, jobProgress);
                            }
                        }
                        catch
                        {
                        }
                        Thread.Sleep(250);
                    }
                    IInstallationResult result = installer.EndInstall(job);
                    results[update.Identity.UpdateID] = result.ResultCode == WUApiLib.OperationResultCode.orcSucceeded;
                    if (results[update.Identity.UpdateID])
                    {
                        UpdateService.Log.Info("Installation succeeded");
                    }
                    else
                    {
                        UpdateService.Log.Info("Installation failed: " + result.HResult);
                        // HResult is masked to its low 32 bits so that a sign-extended negative
                        // value can be compared with the unsigned constant. Only this code sets
                        // scanRequired.
                        if ((result.HResult & (long)0xFFFFFFFF) == 0x80240022)
                        {
                            UpdateService.Log.Info("Problems installing windows defender items");
                            scanRequired = true;
                        }
                    }
                    if (result.RebootRequired)
                    {
                        UpdateService.Log.Info("Reboot required by installation");
                        rebootRequired = true;
                    }
                }
                else
                {
                    // Updates that are already installed, and bundled children, are recorded as
                    // successful without an install.
                    results[update.Identity.UpdateID] = true;
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error installing update");
                // If reading the identity failed, updateid is still the empty string, and the
                // failure is recorded under that key.
                results[updateid] = false;
            }
            return results;
        }

        /// <summary>
        /// Starts ri_app.exe from the ServerApplication folder next to this assembly's directory
        /// with the reportwinupdated: argument. The process is not waited for. A missing executable
        /// or a launch failure is only logged.
        /// </summary>
        private void ReportWindowsUpdatePerformed()
        {
            try
            {
                string riapp = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "..\\ServerApplication\\ri\\ri_app.exe"));
                if (File.Exists(riapp))
                {
                    System.Diagnostics.Process.Start(riapp, "reportwinupdated:");
                }
                else
                {
                    UpdateService.Log.Error("Unable to find ri_app to report telemetry");
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error reporting windows update telemetry");
            }
        }

        /// <summary>
        /// The four Invoke methods satisfy the WUA callback interfaces that BeginDownload and
        /// BeginInstall require. They do nothing, because progress and completion are read by
        /// polling the jobs instead.
        /// </summary>
        public void Invoke(IDownloadJob downloadJob, IDownloadProgressChangedCallbackArgs callbackArgs)
        {
        }

        /// <summary>
        /// Install progress callback, left empty. PerformUpdate polls job.GetProgress for the
        /// percent instead.
        /// </summary>
        public void Invoke(IInstallationJob installationJob, IInstallationProgressChangedCallbackArgs callbackArgs)
        {
        }

        /// <summary>
        /// Download completion callback, left empty. The download tasks watch job.IsCompleted
        /// instead.
        /// </summary>
        public void Invoke(IDownloadJob downloadJob, IDownloadCompletedCallbackArgs callbackArgs)
        {
        }

        /// <summary>
        /// Install completion callback, left empty. PerformUpdate waits on job.IsCompleted and then
        /// calls EndInstall.
        /// </summary>
        public void Invoke(IInstallationJob installationJob, IInstallationCompletedCallbackArgs callbackArgs)
        {
        }
    }

}
