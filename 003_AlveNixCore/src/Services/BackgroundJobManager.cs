using AlveNix.Core.Models;
using AlveNix.Core.enums;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System;
using System.Threading.Tasks;
using AlveNix.Core.Interfaces;

namespace AlveNix.Core.Services
{
    public class BackgroundJobManager
    {

        private readonly ILoggerService _logger;

        // Initialize queues
        private readonly Channel<SyncJob> _highPrioritySyncQueue;
        private readonly Channel<SyncJob> _lowPrioritySyncQueue;
        private readonly Channel<SyncJob> _sendChannel;
        // Enqueue-side dedupe: a folder sync that is still queued is not
        // enqueued a second time.
        private readonly object _pendingGate = new object();
        private readonly HashSet<string> _pendingHigh = new(StringComparer.Ordinal);
        private readonly HashSet<string> _pendingLow = new(StringComparer.Ordinal);

        public BackgroundJobManager(ILoggerService logger)
        {
            _logger = logger;
            _highPrioritySyncQueue = Channel.CreateUnbounded<SyncJob>();
            _lowPrioritySyncQueue = Channel.CreateUnbounded<SyncJob>();
            _sendChannel = Channel.CreateUnbounded<SyncJob>();
        }

        public void EnqueueFolderSync(string accountId, string folderPath, bool isHighPriority = false)
        {
            // The Unified Inbox virtual account has no mailbox of its own, so
            // there is nothing to sync.
            if (UnifiedInbox.Is(accountId)) return;

            bool isInboxTask = string.Equals(folderPath, "INBOX", StringComparison.OrdinalIgnoreCase);
            bool priority = isInboxTask || isHighPriority;
            var job = new SyncJob
            {
                Type = SyncJobType.FolderSync,
                AccountId = accountId,
                FolderPath = folderPath
            };

            var channel = priority ? _highPrioritySyncQueue : _lowPrioritySyncQueue;
            var pending = priority ? _pendingHigh : _pendingLow;
            var key = PendingKey(accountId, folderPath);

            // The check and the write happen under the same lock that TryTake uses, so a job
            // cannot be dequeued between the pending check and the set update.
            lock (_pendingGate)
            {
                // A key pending at high priority blocks both levels, while a low-pending key still
                // allows a high enqueue, so one folder can sit in both queues at once.
                if (_pendingHigh.Contains(key))
                    return; // already queued at high priority; low is redundant too
                if (!priority && _pendingLow.Contains(key))
                    return;
                if (!channel.Writer.TryWrite(job))
                    return;
                // The key is added only after a successful write, so a rejected write never leaves
                // a stale entry that would block later syncs.
                pending.Add(key);
            }
            _logger?.LogInformation($"[Queue-{(priority ? "High" : "Low")}] Adding Sync Job: {folderPath}");
        }

        /// <summary>
        /// Keys use "|" as a separator, so an account id containing "|" could match another pair's
        /// key, for example "a|b"+"c" and "a"+"b|c".
        /// </summary>
        private static string PendingKey(string accountId, string folderPath)
            => accountId + "|" + folderPath;

        /// <summary>
        /// Reads one job and releases it from the pending set, under
        /// <c>_pendingGate</c>.
        /// </summary>
        private bool TryTake(bool high, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SyncJob? job)
        {
            lock (_pendingGate)
            {
                var channel = high ? _highPrioritySyncQueue : _lowPrioritySyncQueue;
                if (!channel.Reader.TryRead(out job)) return false;
                // Only folder syncs have pending keys; retry-delete and categorize jobs share the
                // low queue but are never deduplicated.
                if (job.Type == SyncJobType.FolderSync)
                    (high ? _pendingHigh : _pendingLow).Remove(PendingKey(job.AccountId, job.FolderPath!));
                return true;
            }
        }

        public void EnqueueSendEmail(string accountId, string emailId)
        {
            _logger?.LogInformation($"[Queue-High] Adding Send Email Job: {emailId}");
            // The send channel has no dedupe, so the same email can be queued more than once.
            _sendChannel.Writer.TryWrite(new SyncJob
            {
                Type = SyncJobType.SendEmail,
                AccountId = accountId,
                EmailId = emailId
            });
        }

        public void EnqueuePendingDeletes()
        {
            _logger?.LogInformation("[Queue] Adding Retry Deletes Job");
            _lowPrioritySyncQueue.Writer.TryWrite(new SyncJob { Type = SyncJobType.RetryDeletes });
        }

        public void EnqueueBulkCategorize(string accountId)
        {
            _logger?.LogInformation($"[Queue] Adding Bulk Categorization Job for {accountId}");
            _lowPrioritySyncQueue.Writer.TryWrite(new SyncJob
            {
                Type = SyncJobType.BulkCategorize,
                AccountId = accountId
            });
        }


        public IAsyncEnumerable<SyncJob> ReadSendJobsAsync(CancellationToken ct)
        {
            // This is a separate single-queue stream, independent of the sync priority order.
            return _sendChannel.Reader.ReadAllAsync(ct);
        }

        // Returns the next job, preferring the high-priority queue, and waits
        // for either queue when both are empty. Returns null once the token is
        // cancelled.
        public async Task<SyncJob?> ReadNextSyncJobAsync(CancellationToken token)
        {
            // Both queues are checked again after every wake, because another reader may take the
            // job first; a lost race just loops back to waiting.
            while (!token.IsCancellationRequested)
            {
                // Try to drain high priority queue first
                if (TryTake(high: true, out var highJob)) return highJob;

                // Then try low priority queue
                if (TryTake(high: false, out var lowJob)) return lowJob;

                // Wait for either queue to receive a new job
                var waitHigh = _highPrioritySyncQueue.Reader.WaitToReadAsync(token).AsTask();
                var waitLow = _lowPrioritySyncQueue.Reader.WaitToReadAsync(token).AsTask();

                // The outer await picks the first wait to finish, and the inner await gets its
                // result. Cancellation makes that wait throw OperationCanceledException rather
                // than return null, which matters to callers. The other wait is left pending.
                if (await await Task.WhenAny(waitHigh, waitLow))
                {
                    // A job is available; take it, high priority first
                    if (TryTake(high: true, out var job)) return job;
                    if (TryTake(high: false, out var job2)) return job2;
                }
            }

            // Null is returned only when the token is already cancelled at the top of the loop.
            return null;
        }

        // Reads all sync jobs through the prioritized reader.
        public IAsyncEnumerable<SyncJob> ReadAllAsync(CancellationToken token) => ReadAllPrioritizedAsync(token);

        // Prioritized all-queue reader: honors the same high-before-low order as
        // ReadNextSyncJobAsync. EnumeratorCancellation merges the token passed to
        // GetAsyncEnumerator with the one given to ReadAllAsync, so
        // `await foreach (... .WithCancellation(ct))` works as callers expect.
        private async IAsyncEnumerable<SyncJob> ReadAllPrioritizedAsync([EnumeratorCancellation] CancellationToken token)
        {
            // Ends quietly if cancellation is seen before the wait; cancellation during a wait
            // comes out as an exception from ReadNextSyncJobAsync.
            while (!token.IsCancellationRequested)
            {
                var job = await ReadNextSyncJobAsync(token);
                if (job is null) yield break;
                yield return job;
            }
        }
    }

}
