// Stand-in for WUApiLib, the COM interface of the Windows Update agent, a Windows host service
// this machine lacks: the types WindowsUpdateManager uses. The stand-in agent knows of no update:
// a search finds none, and downloads and installs have nothing to do.
using System;
using System.Collections;
using System.Collections.Generic;

namespace WUApiLib
{
    /// <summary>
    /// The real OperationResultCode also has orcNotStarted, orcInProgress, orcSucceededWithErrors
    /// and orcAborted; this stub has only these two values.
    /// </summary>
    public enum OperationResultCode
    {
        orcSucceeded,
        orcFailed
    }

    public interface IUpdateIdentity
    {
        string UpdateID { get; }
    }

    public interface IUpdateDownloadContent
    {
        string DownloadUrl { get; }
    }

    public interface ICategory
    {
        string CategoryID { get; }
        string Name { get; }
    }

    public interface IUpdate
    {
        IEnumerable Categories { get; }
        string Title { get; }
        string Description { get; }
        bool IsInstalled { get; }
        bool IsDownloaded { get; }
        bool EulaAccepted { get; }
        void AcceptEula();
        decimal MinDownloadSize { get; }
        decimal MaxDownloadSize { get; }
        IUpdateIdentity Identity { get; }
        UpdateCollection BundledUpdates { get; }
        IEnumerable SupersededUpdateIDs { get; }
        IEnumerable DownloadContents { get; }
    }

    public class UpdateCollection : IEnumerable
    {
        private readonly List<IUpdate> updates = new List<IUpdate>();

        public int Count
        {
            get { return updates.Count; }
        }

        public IUpdate this[int index]
        {
            get { return updates[index]; }
        }

        public int Add(IUpdate update)
        {
            updates.Add(update);
            return updates.Count - 1;
        }

        public IEnumerator GetEnumerator()
        {
            return updates.GetEnumerator();
        }
    }

    public interface ISearchResult
    {
        UpdateCollection Updates { get; }
    }

    public interface IUpdateSearcher
    {
        bool Online { get; set; }
        ISearchResult Search(string criteria);
    }

    public interface IDownloadProgress
    {
        decimal TotalBytesDownloaded { get; }
        decimal TotalBytesToDownload { get; }
    }

    public interface IDownloadJob
    {
        bool IsCompleted { get; }
        UpdateCollection Updates { get; }
        IDownloadProgress GetProgress();
    }

    public interface IDownloadResult
    {
        OperationResultCode ResultCode { get; }
    }

    public interface IInstallationProgress
    {
        int PercentComplete { get; }
    }

    public interface IInstallationJob
    {
        bool IsCompleted { get; }
        IInstallationProgress GetProgress();
    }

    public interface IInstallationResult
    {
        OperationResultCode ResultCode { get; }
        int HResult { get; }
        bool RebootRequired { get; }
    }

    public interface IDownloadProgressChangedCallbackArgs { }
    public interface IDownloadCompletedCallbackArgs { }
    public interface IInstallationProgressChangedCallbackArgs { }
    public interface IInstallationCompletedCallbackArgs { }

    public interface IDownloadProgressChangedCallback
    {
        void Invoke(IDownloadJob downloadJob, IDownloadProgressChangedCallbackArgs callbackArgs);
    }

    public interface IDownloadCompletedCallback
    {
        void Invoke(IDownloadJob downloadJob, IDownloadCompletedCallbackArgs callbackArgs);
    }

    public interface IInstallationProgressChangedCallback
    {
        void Invoke(IInstallationJob installationJob, IInstallationProgressChangedCallbackArgs callbackArgs);
    }

    public interface IInstallationCompletedCallback
    {
        void Invoke(IInstallationJob installationJob, IInstallationCompletedCallbackArgs callbackArgs);
    }

    /// <summary>
    /// A job of the stand-in agent: it has nothing to transfer, so it is complete at once.
    /// </summary>
    internal class CompletedJob : IDownloadJob, IInstallationJob, IDownloadProgress, IInstallationProgress, IDownloadResult, IInstallationResult
    {
        private readonly UpdateCollection updates;

        public CompletedJob(UpdateCollection updates)
        {
            this.updates = updates ?? new UpdateCollection();
        }

        public bool IsCompleted { get { return true; } }
        public UpdateCollection Updates { get { return updates; } }
        public decimal TotalBytesDownloaded { get { return 0; } }
        public decimal TotalBytesToDownload { get { return 0; } }
        public int PercentComplete { get { return 100; } }
        /// <summary>
        /// The result is orcSucceeded only when the job holds no updates and orcFailed for any
        /// update it holds, whereas the real agent reports how the transfer or installation of
        /// those updates actually went.
        /// </summary>
        public OperationResultCode ResultCode { get { return updates.Count == 0 ? OperationResultCode.orcSucceeded : OperationResultCode.orcFailed; } }
        public int HResult { get { return 0; } }
        public bool RebootRequired { get { return false; } }
        IDownloadProgress IDownloadJob.GetProgress() { return this; }
        IInstallationProgress IInstallationJob.GetProgress() { return this; }
    }

    public class UpdateDownloader
    {
        public UpdateCollection Updates { get; set; }

        /// <summary>
        /// The callbacks and the state are ignored and never invoked, here and in the installer's
        /// BeginInstall, unlike the real agent, which calls them as a job advances and when it
        /// completes.
        /// </summary>
        public IDownloadJob BeginDownload(object onProgressChanged, object onCompleted, object state)
        {
            return new CompletedJob(Updates);
        }

        public IDownloadResult EndDownload(IDownloadJob job)
        {
            return (CompletedJob)job;
        }
    }

    public interface IUpdateInstaller
    {
        UpdateCollection Updates { get; set; }
        IInstallationJob BeginInstall(object onProgressChanged, object onCompleted, object state);
        IInstallationResult EndInstall(IInstallationJob job);
    }

    /// <summary>
    /// The proxy the agent downloads through.
    /// </summary>
    public class WebProxy
    {
        public string Address { get; set; }
        public bool AutoDetect { get; set; }
    }

    public class UpdateSession
    {
        public WebProxy WebProxy { get; } = new WebProxy();

        private class Searcher : IUpdateSearcher, ISearchResult
        {
            public bool Online { get; set; }
            public UpdateCollection Updates { get { return new UpdateCollection(); } }
            /// <summary>
            /// The criteria are ignored and Online has no effect: every search gives an empty
            /// collection, whereas the real searcher returns the updates that match the criteria.
            /// </summary>
            public ISearchResult Search(string criteria) { return this; }
        }

        private class Installer : IUpdateInstaller
        {
            public UpdateCollection Updates { get; set; }
            public IInstallationJob BeginInstall(object onProgressChanged, object onCompleted, object state) { return new CompletedJob(Updates); }
            public IInstallationResult EndInstall(IInstallationJob job) { return (CompletedJob)job; }
        }

        public IUpdateSearcher CreateUpdateSearcher()
        {
            return new Searcher();
        }

        public UpdateDownloader CreateUpdateDownloader()
        {
            return new UpdateDownloader();
        }

        public IUpdateInstaller CreateUpdateInstaller()
        {
            return new Installer();
        }
    }
}
