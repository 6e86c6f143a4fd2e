/*
 * Picks up to twenty random group ids that no router or coordinator reports as in use, and hands
 * them to the caller from OnCleanup. After connecting, the operation subscribes to incoming ZCL
 * commands and runs rounds. Each round draws random ids for the missing slots, broadcasts a Groups
 * cluster GetGroupMembership query for them and starts a timer. Matching responses strike reported
 * ids from the result list while the round runs. On timeout, another round starts if ids are still
 * missing; otherwise the operation concludes as completed, and a failed send status concludes it
 * as failed.
 */
using System;
using System.Collections.Generic;

namespace ZigbeeIoLib.Operations
{
    using Actions;
    using ConnectionController;
    using Proxies;
    using ZigBee;
    using ZigBee.Zcl;
    using ZigBee.Zcl.GroupsCluster;
    using GroupsCluster = ZigBee.Zcl.GroupsCluster;

    internal class CreateGroupIdOperation : NetworkOperation
    {
        public const int MAX_GROUP_ID_COUNT = 20;
        /// <summary>
        /// Candidates are drawn from GROUP_ID_MIN to GROUP_ID_MAX inclusive; Random.Next treats its
        /// upper bound as exclusive, hence the +1 where these are used.
        /// </summary>
        private const int GROUP_ID_MIN = 0x0014;
        private const int GROUP_ID_MAX = 0xFEFF;

        private enum State
        {
            /// <summary>
            /// Initial state of the operation.
            /// </summary>
            Idle,

            /// <summary>
            /// Try new random group ids and drop those already in use on the network.
            /// </summary>
            TryNewGroupIds,

            /// <summary>
            /// Operation was completed successfully.
            /// </summary>
            Completed
        }

        private State state;
        private OperationEventType operationEventType;
        /// <summary>
        /// Sequence number of the latest GetGroupMembership request; a response with any other
        /// number, such as a late reply from an earlier round, is ignored.
        /// </summary>
        private byte sequenceNumber;
        private int groupCount;

        private EventHandler<GroupIdCreatedEventArgs> createGroupIdCallback;
        /// <summary>
        /// Ids accepted so far; reported ids are removed from it, and its shortfall against
        /// groupCount sets the size of the next round.
        /// </summary>
        private List<UInt16> createdIdList;
        private HashSet<UInt16> tryList;
        /// <summary>
        /// Every id ever tried, including removed ones, so no candidate is drawn twice and an id
        /// found in use is never offered again.
        /// </summary>
        private HashSet<UInt16> blackList;

        private Random randomGenerator = new Random();

        /// <summary>
        /// Create groupids operation constructor
        /// </summary>
        public CreateGroupIdOperation(
            IActionRunner actionRunner,
            IConnectionController connectionController,
            ulong extendedPanId,
            int groupCount,
            EventHandler<GroupIdCreatedEventArgs> callback
        )
            : base(actionRunner, connectionController, extendedPanId)
        {
            // Counts above MAX_GROUP_ID_COUNT are clamped, e.g. 35 becomes 20; zero or negative
            // counts are kept and make OnConnectSuccess conclude at once.
            if (groupCount <= MAX_GROUP_ID_COUNT)
            {
                this.groupCount = groupCount;
            }
            else
            {
                this.groupCount = MAX_GROUP_ID_COUNT;
            }
            this.createGroupIdCallback = callback;

            this.createdIdList = new List<UInt16>(groupCount);
            this.tryList = new HashSet<UInt16>();
            this.blackList = new HashSet<UInt16>();

        }

        protected override void OnConnectSuccess()
        {
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived += HandleZclCommandReceived;
            if (this.groupCount > 0)
            {
                TryNewGroupIds();
                this.state = State.TryNewGroupIds;
            }
            else
            {
                // Left Idle, ConcludeOperation would do nothing.
                this.state = State.Completed;
                this.ConcludeOperation(OperationEventType.OperationCompleted);
            }
        }

        protected override void OnConnectFailure()
        {
        }

        protected override void OnInterrupt()
        {
        }

        protected override void OnCleanup()
        {
            this.state = State.Idle;

            ConnectionHandle.Dongle.Zcl.ZclCommandReceived -= HandleZclCommandReceived;

            // The caller gets a copy of the surviving ids whenever cleanup runs, even after a
            // failure, with ERR_OK only when the operation completed.
            if (this.createGroupIdCallback != null)
            {
                this.createGroupIdCallback(this, new GroupIdCreatedEventArgs(new List<UInt16>(createdIdList),
                    operationEventType == OperationEventType.OperationCompleted ? Error.ERR_OK : Error.ERR_FAILED));
                this.createGroupIdCallback = null;
            }

            base.OnCleanup();
        }

        /// <summary>
        /// Default ZCL result event callback that can be used to detect timeouts or errors.
        /// </summary>
        private void ZclResultCallback(object sender, ZclResultCallbackEventArgs e)
        {
            Console.WriteLine("ZclResultCallback; state = " + this.state + "; zclStatus = " + e.zclStatus);
            switch (this.state)
            {
                case State.TryNewGroupIds:
                    // A non-success send status during the search fails the whole operation, and
                    // the ids gathered so far still reach the callback in cleanup.
                    if (e.zclStatus != ZclStatus.Success)
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }

        #region Event Handling
        private void HandleZclCommandReceived(object sender, ZclCommandReceivedEventArgs e)
        {
            Console.WriteLine("HandleZclCommandReceived; state = " + this.state + "; zclCmd = " + e.zclCommand.ToString());
            switch (this.state)
            {
                case State.TryNewGroupIds:
                    var groupMembershipResponse = ZclCommand.As<GroupsCluster.GetGroupMembershipResponse>(e.zclCommand);
                    // Only a GetGroupMembershipResponse carrying the current round's sequence
                    // number counts; anything else is skipped.
                    if (groupMembershipResponse != null && e.zclCommand.SequenceNumber == sequenceNumber)
                    {
                        foreach (var id in groupMembershipResponse.GroupList)
                        {
                            // Several devices may answer one broadcast; List.Remove does nothing
                            // for ids that are not in the list or were already dropped.
                            createdIdList.Remove(id);
                        }
                    }
                    break;
            }
        }

        private void HandleZclTimeout()
        {
            Console.WriteLine("HandleZclTimeout; state = " + this.state);

            switch (this.state)
            {
                case State.TryNewGroupIds:
                    // The round ends only on timeout, so every answer within ZclTimeout counts.
                    // Example: groupCount 5 and a device reports 2 of the 5 ids, leaving 3, so a
                    // new round asks about 2 more; with no reports the list holds 5 and the
                    // operation completes.
                    if (createdIdList.Count < groupCount)
                    {
                        TryNewGroupIds();
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationCompleted);
                    }
                    break;
            }
        }
        #endregion

        #region ZCL APIs
        private void TryNewGroupIds()
        {
            // Only the shortfall is requested, e.g. 5 wanted and 3 kept gives an array of 2.
            UInt16[] idList = new UInt16[groupCount - createdIdList.Count];
            for(int i = 0; i < idList.Length; i++)
            {
                UInt16 candidate;
                do
                {
                    candidate = (UInt16)randomGenerator.Next(GROUP_ID_MIN, GROUP_ID_MAX + 1);
                }
                while (blackList.Contains(candidate));

                idList[i] = candidate;
                // Each candidate joins the result list provisionally, so a later report can remove
                // it, and joins blackList so it is never drawn again.
                createdIdList.Add(candidate);
                blackList.Add(candidate);
            }

            this.sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();
            GroupsCluster.GetGroupMembership reqCommand = new GroupsCluster.GetGroupMembership(this.sequenceNumber, idList);
            SendZclCommand(Address.Broadcast(BroadcastMode.RoutersAndCoordinators, 0), reqCommand);

            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        private void SendZclCommand(Address destAddr, ZclCommand zclCommand)
        {
            ConnectionHandle.Dongle.Zcl.SendZclCommand(
                destAddr,
                ZclEndpointUserControlMultione,
                zclCommand,
                ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(ZclResultCallback)
            );
        }

        #endregion

        private void ConcludeOperation(OperationEventType eventType)
        {
            // Only the first conclusion counts: state becomes Idle, so later results, timeouts and
            // responses fall through every switch. operationEventType is stored because OnCleanup
            // reads it to choose ERR_OK or ERR_FAILED.
            if (state != State.Idle)
            {
                this.state = State.Idle;
                this.operationEventType = eventType;
                this.OnOperationEvent(new OperationEventArgs(eventType));
            }
        }
    }
}
