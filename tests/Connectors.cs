/*
 * Program-side doubles shared by the connector tests. Statuses records every status it is given
 * and lets a test block until a particular one has arrived. Context and TraderCtx pass their
 * statuses into a Statuses. Req queues stream data so that Next can take it in arrival order.
 * Every wait is bounded by Waits.Wait, which is 5000 ms, and a wait that runs out fails the test
 * through an xUnit assert.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using Xunit;

namespace Tests.Connectors
{
    /// <summary>The program's side of a connector as the connector tests play it: statuses, contexts, requests.</summary>
    public sealed class Statuses
    {
        /// <summary>
        /// The list is also the lock and the monitor for WaitFor. Entries, duplicates included,
        /// stay until Clear, so WaitFor also finds statuses posted before it was called.
        /// </summary>
        private readonly List<(StatusType Type, string Text)> list = new List<(StatusType, string)>();

        public void Put(StatusType type, string text)
        {
            lock (list) {
                list.Add((type, text));
                // PulseAll wakes every blocked WaitFor, and each one rechecks its own status.
                Monitor.PulseAll(list);
            }
        }

        public void Clear()
        {
            lock (list) list.Clear();
        }

        public void WaitFor(StatusType type, string text)
        {
            // The deadline is fixed once, so wakeups from unrelated statuses don't extend the
            // total wait. Once the deadline has passed, Math.Max turns the remaining time into 0,
            // Monitor.Wait returns false, and the assert fails and lists what did arrive.
            var until = DateTime.UtcNow.AddMilliseconds(Waits.Wait);
            lock (list)
                while (!list.Contains((type, text)))
                    Assert.True(Monitor.Wait(list, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)),
                        "no status " + type + " " + text + "; got: " + string.Join("; ", list));
        }
    }

    internal static class Waits
    {
        public const int Wait = 5000;

        /// <summary>
        /// Replies are taken strictly in order, so a test must consume each reply before it can see
        /// the next. A reply of another type fails IsType.
        /// </summary>
        public static T Next<T>(BlockingCollection<TraderReply> replies) where T : TraderReply
        {
            Assert.True(replies.TryTake(out var r, Wait), "no reply " + typeof(T).Name);
            return Assert.IsType<T>(r);
        }
    }

    internal sealed class Context : IConnectorContext
    {
        private readonly Statuses log;
        public Context(Statuses log) { this.log = log; }
        public int InstanceId { get { return 1; } }
        public string AppName { get { return "TaldaNix"; } }
        public Version AppVersion { get { return new Version(1, 2, 3); } }
        /// <summary>
        /// WorkPath and LogPath both point to the system temp folder.
        /// </summary>
        public string WorkPath { get { return Path.GetTempPath(); } }
        public string LogPath { get { return Path.GetTempPath(); } }
        public int LogFilesTtl { get { return 1; } }
        public void PutStatus(StatusType type, string text) { log.Put(type, text); }
    }

    internal sealed class TraderCtx : ITraderContext
    {
        public readonly Statuses Log = new Statuses();
        public TraderCtx(Security security, Account account) { Security = security; Account = account; }
        public Security Security { get; }
        public Account Account { get; }
        public void PutStatus(StatusType type, string text) { Log.Put(type, text); }
    }

    internal sealed class Req : StreamDataRequest
    {
        public readonly Statuses Log = new Statuses();
        public readonly BlockingCollection<StreamData> Data = new BlockingCollection<StreamData>();
        public Req(StreamDataRequestType type, Security security) : base(type, security) { }
        /// <summary>
        /// PutData only queues the item, and Next takes items in the order they came.
        /// </summary>
        public override void PutData(StreamData data) { Data.Add(data); }
        public override void PutStatus(StatusType type, string text) { Log.Put(type, text); }

        public T Next<T>() where T : StreamData
        {
            Assert.True(Data.TryTake(out var d, Waits.Wait), "no " + typeof(T).Name);
            return Assert.IsType<T>(d);
        }
    }

    internal sealed class SecReq : SecuritiesRequest
    {
        public readonly List<SecurityInfo> Infos = new List<SecurityInfo>();
        public readonly List<int> Progress = new List<int>();
        public int Expected;
        /// <summary>
        /// SecReq only records what it receives: Complete and SetError do nothing here.
        /// </summary>
        public override void Initialize(int expectedCount) { Expected = expectedCount; }
        public override void PutProgress(int percent) { Progress.Add(percent); }
        public override void PutInfo(SecurityInfo info) { Infos.Add(info); }
        public override void Complete() { }
        public override void SetError(string text) { }
    }

    internal sealed class AccReq : AccountsRequest
    {
        public readonly List<Account> Accounts = new List<Account>();
        public int Expected;
        public AccReq(Security security) : base(security) { }
        public override void Initialize(int expectedCount) { Expected = expectedCount; }
        public override void PutAccount(Account account) { Accounts.Add(account); }
        public override void Complete() { }
        public override void SetError(string text) { }
    }
}
