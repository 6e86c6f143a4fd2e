// Part of the stand-in for the ZigBee library: ZclCommand, the base of every ZCL command.

using System;
using System.IO;

namespace ZigBee.Zcl
{
    /// <summary>
    /// A ZCL frame: header fields, a command id and a payload. A received frame is a plain
    /// ZclCommand holding its payload bytes; As&lt;T&gt; decodes it into a specific command.
    /// </summary>
    public class ZclCommand
    {
        // The payload after the command id, kept only by received frames.
        private readonly byte[] receivedPayload;

        /// <summary>
        /// A received frame. The payload reader gives the command id byte followed by the
        /// command's payload. The manufacturer-specific byte is not kept.
        /// </summary>
        public ZclCommand(ZclClusterId clusterId, ZclFrameType frameType, ZclDirection direction,
            ZclDisableDefaultResponse disableDefaultResponse, ZclManufacturerCode manufacturerCode,
            byte manufacturerSpecific, byte sequenceNumber, PayloadReader payload)
        {
            ClusterId = clusterId;
            FrameType = frameType;
            Direction = direction;
            DisableDefaultResponse = disableDefaultResponse;
            ManufacturerCode = manufacturerCode;
            SequenceNumber = sequenceNumber;
            CommandId = payload.ReadByte();
            receivedPayload = payload.ReadBytes(payload.Remaining);
        }

        /// <summary>
        /// A command built by a subclass, not manufacturer-specific.
        /// </summary>
        protected ZclCommand(ZclClusterId clusterId, byte commandId, ZclFrameType frameType, ZclDirection direction,
            ZclDisableDefaultResponse disableDefaultResponse, byte sequenceNumber)
        {
            ClusterId = clusterId;
            CommandId = commandId;
            FrameType = frameType;
            Direction = direction;
            DisableDefaultResponse = disableDefaultResponse;
            ManufacturerCode = ZclManufacturerCode.None;
            SequenceNumber = sequenceNumber;
        }

        /// <summary>
        /// A command with the header of the given frame.
        /// </summary>
        protected ZclCommand(ZclCommand frame)
        {
            CopyHeader(frame);
        }

        /// <summary>
        /// The cluster.
        /// </summary>
        public ZclClusterId ClusterId { get; private set; }

        /// <summary>
        /// The command id within the cluster (or within the foundation commands).
        /// </summary>
        public byte CommandId { get; private set; }

        /// <summary>
        /// Foundation or cluster-specific.
        /// </summary>
        public ZclFrameType FrameType { get; private set; }

        /// <summary>
        /// Client to server, or server to client.
        /// </summary>
        public ZclDirection Direction { get; private set; }

        /// <summary>
        /// When the receiver returns a default response.
        /// </summary>
        public ZclDisableDefaultResponse DisableDefaultResponse { get; private set; }

        /// <summary>
        /// The manufacturer code.
        /// </summary>
        public ZclManufacturerCode ManufacturerCode { get; private set; }

        /// <summary>
        /// The ZCL transaction sequence number; a response carries that of its request.
        /// </summary>
        public byte SequenceNumber { get; private set; }

        /// <summary>
        /// Writes the command's payload, without the command id.
        /// </summary>
        public virtual void WriteToPayload(PayloadWriter writer)
        {
            if (receivedPayload != null)
            {
                writer.WriteBytes(receivedPayload);
            }
        }

        /// <summary>
        /// Returns the command itself when it is a T. Otherwise returns a T decoded from it when
        /// frame type, direction, command id and (for cluster-specific commands) cluster match
        /// those of T and its payload decodes; else null.
        /// </summary>
        public static T As<T>(ZclCommand command) where T : ZclCommand
        {
            T typed = command as T;
            if (typed != null)
            {
                return typed;
            }

            // Each command class has a non-public parameterless constructor that sets its identity.
            ZclCommand result = (ZclCommand)Activator.CreateInstance(typeof(T), true);
            if (result.FrameType != command.FrameType
                || result.Direction != command.Direction
                || result.CommandId != command.CommandId
                || (result.FrameType == ZclFrameType.ClusterSpecific && result.ClusterId != command.ClusterId))
            {
                return null;
            }

            result.CopyHeader(command);
            try
            {
                return result.ReadFromPayload(OpenPayload(command)) ? (T)result : null;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the command's payload (without the command id) into its fields; false when it
        /// does not fit. Commands without a payload keep this one.
        /// </summary>
        protected virtual bool ReadFromPayload(PayloadReader reader)
        {
            return true;
        }

        /// <summary>
        /// A reader over the payload (without the command id) of the given command.
        /// </summary>
        protected static PayloadReader OpenPayload(ZclCommand command)
        {
            Payload payload = new Payload();
            command.WriteToPayload(new PayloadWriter(payload));
            return new PayloadReader(payload);
        }

        private void CopyHeader(ZclCommand frame)
        {
            ClusterId = frame.ClusterId;
            CommandId = frame.CommandId;
            FrameType = frame.FrameType;
            Direction = frame.Direction;
            DisableDefaultResponse = frame.DisableDefaultResponse;
            ManufacturerCode = frame.ManufacturerCode;
            SequenceNumber = frame.SequenceNumber;
        }
    }
}
