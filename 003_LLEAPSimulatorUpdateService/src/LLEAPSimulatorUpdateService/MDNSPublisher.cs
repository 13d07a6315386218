/*
 * Advertises a service of one mDNS type with a set of text records and a port. Publish creates and
 * starts the underlying publisher once. RefreshLocalService publishes on first use, then pushes a
 * new port when one is given, and re-sends the records only when they differ from the last copy
 * sent. After Dispose, the service is no longer published and both methods do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MDNSServices;

namespace LLEAPSimulatorUpdateService
{
    public class MDNSPublisher : IDisposable
    {
        private object lockObj = new object();
        private object updatedLockObj = new object();

        private mDNSPublisher publisher;
        private mZalrevelDNSTypes serviceType;
        /// <summary>
        /// Snapshot of Records as last sent; it stays null until the first refresh, so the first
        /// refresh always sends the records.
        /// </summary>
        private Dictionary<string, string> lastPublishedRecords;
        private bool isDisposed;

        public Dictionary<string, string> Records { get; set; }

        public MDNSPublisher(mZalrevelDNSTypes type)
        {
            this.serviceType = type;
            this.Records = new Dictionary<string, string>();
        }

        protected void Publish(int? port)
        {
            if (isDisposed)
                return;

            // Publishing happens once, and later changes go through RefreshLocalService. The null
            // check sits inside the lock, so of two callers at the same time only one publishes.
            lock (lockObj)
            {
                if (this.publisher != null)
                    return;

                // A null port means 80.
                this.publisher = new mDNSPublisher(this.serviceType, this.Records, port == null ? 80 : port.Value);
                this.publisher.Publish();
            }
        }

        public void Dispose()
        {
            isDisposed = true;
            if (publisher != null)
            {
                publisher.UnPublish();
                publisher = null;
            }
        }

        public void RefreshLocalService(int? port = null)
        {
            if (isDisposed)
                return;

            if (this.publisher == null)
                this.Publish(port);

            lock (lockObj)
            {
                bool refresh = true;
                var currentRecords = Records;
                if (this.lastPublishedRecords != null)
                {
                    // SequenceEqual compares key/value pairs in enumeration order, so the same
                    // entries in a different order also count as a change and are re-sent.
                    refresh = !lastPublishedRecords.SequenceEqual(currentRecords);
                }

                if(port != null)
                {
                    this.publisher.SetPort(port.Value);
                }

                if (refresh)
                {
                    publisher.ClearRecords();
                    publisher.SetRecords(currentRecords);
                    // Stores a copy, so records the caller changes in place count as a change.
                    lastPublishedRecords = new Dictionary<string, string>(currentRecords);
                }
            }
        }

    }
}
