/*
 * Holds one shared list of units, answers the two id lookups by scanning it under a lock, and
 * gives each registered client a session that pushes the list to that client after every change.
 * Every read and change of the list goes through Find or Change, which both lock the list. A
 * session changes the list through Change and then hands the returned copy to its client.
 * RegisterClient pushes the current units once before it returns the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Slami.Example
{
    /// <summary>
    /// The server program's part: holds the units, answers the lookups from them and prints each
    /// call it gets.
    /// </summary>
    internal class ExampleServer : ISlamiServer
    {
        /// <summary>
        /// Shared by every session of this server and used as the lock object, so all reads and
        /// changes of the units are serialized.
        /// </summary>
        private readonly List<RipUnitInfo> mUnits;

        internal ExampleServer(List<RipUnitInfo> units)
        {
            mUnits = units;
        }

        public IServerSession RegisterClient(string clientName, IClientSession clientSession)
        {
            Console.WriteLine("RegisterClient " + clientName);
            var session = new ExampleSession(this, clientSession);
            // A null change pushes the units as they are, so the client gets its first update
            // while RegisterClient is still running.
            session.PushUnits(null);
            return session;
        }

        public string RipUnitCmdNetIp2BmmRipUnitId(string ripUnitCmdNetIp)
        {
            Console.WriteLine("RipUnitCmdNetIp2BmmRipUnitId " + ripUnitCmdNetIp);
            // FirstOrDefault gives null when nothing matches, and the ?? turns that into an empty
            // string, so "cmd-unknown" gives "" rather than null.
            return Find(unit => unit.RipUnitCmdNetIp == ripUnitCmdNetIp)?.BmmRipUnitId ?? "";
        }

        public string BmmRipUnitId2RipUnitCmdNetIp(string ripUnitCmdId)
        {
            Console.WriteLine("BmmRipUnitId2RipUnitCmdNetIp " + ripUnitCmdId);
            return Find(unit => unit.BmmRipUnitId == ripUnitCmdId)?.RipUnitCmdNetIp ?? "";
        }

        internal RipUnitInfo Find(Func<RipUnitInfo, bool> match)
        {
            lock (mUnits)
            {
                return mUnits.FirstOrDefault(match);
            }
        }

        /// <summary>
        /// Makes the change, if any, under the lock and returns a copy of the units to push.
        /// </summary>
        internal List<RipUnitInfo> Change(Action<List<RipUnitInfo>> change)
        {
            lock (mUnits)
            {
                change?.Invoke(mUnits);
                // Builds a new list of new RipUnitInfo objects while still under the lock, so the
                // list handed out is never mUnits itself.
                return mUnits.Select(unit => new RipUnitInfo(unit)).ToList();
            }
        }
    }

    /// <summary>
    /// One client's session; each change of the units is pushed to that client.
    /// </summary>
    internal class ExampleSession : IServerSession
    {
        private readonly ExampleServer mServer;
        private readonly IClientSession mClientSession;

        internal ExampleSession(ExampleServer server, IClientSession clientSession)
        {
            mServer = server;
            mClientSession = clientSession;
        }

        internal void PushUnits(Action<List<RipUnitInfo>> change)
        {
            // Change has returned and released the lock before the client is called, so the call
            // to the client runs without holding the lock.
            mClientSession.RipUnitInfoUpdate(mServer.Change(change));
        }

        public void UnregisterClient()
        {
            Console.WriteLine("UnregisterClient");
            ((IProxy)mClientSession).ReleaseReferences();
        }

        public void StartupWithoutInstallingRipUnits()
        {
            Console.WriteLine("StartupWithoutInstallingRipUnits");
            // Sets every unit's state to Ok and pushes the result, even when there are no units.
            PushUnits(units => units.ForEach(unit => unit.State = RipUnitState.Ok));
        }

        public void RemoveRipUnit(string ripUnitId)
        {
            Console.WriteLine("RemoveRipUnit " + ripUnitId);
            // RemoveAll drops every unit with that id; the push happens even when nothing was
            // removed.
            PushUnits(units => units.RemoveAll(unit => unit.BmmRipUnitId == ripUnitId));
        }

        public void SecureWipeRipUnits(List<string> ripUnitIds, ISecureWipeReplyHandler replyHandler)
        {
            Console.WriteLine("SecureWipeRipUnits " + string.Join(", ", ripUnitIds));
            foreach (string ripUnitId in ripUnitIds)
            {
                // An empty id always counts as not held, so an id from a failed lookup gets
                // Failed; each id gets exactly one Done, in list order.
                bool held = ripUnitId != "" && mServer.Find(unit => unit.BmmRipUnitId == ripUnitId) != null;
                replyHandler.Done(ripUnitId, held ? SecureWipeResult.Success : SecureWipeResult.Failed);
            }
        }
    }
}
