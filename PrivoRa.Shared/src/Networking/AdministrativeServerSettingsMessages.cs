/*
 * Serializes three server-settings messages that share one layout: a request identity string
 * followed by the settings block. The updated message adds a count-prefixed list of setting names
 * that need a restart. Each reader checks the identity through
 * AdministrativeServerSettingsRequestMessage.ValidateRequestId before reading the settings, and
 * reads fields in the same order its Write emits them.
 */
using System.IO;

namespace PrivoRa.Shared.Networking
{
    public readonly record struct AdministrativeServerSettingsResponseMessage(
        string RequestId,
        AdministrativeServerSettings Settings)
    {
        public void Write(PacketWriter writer)
        {
            writer.WriteString(RequestId);
            Settings.Write(writer);
        }

        public static AdministrativeServerSettingsResponseMessage Read(ReadOnlySpan<byte> payload)
        {
            var reader = new PacketReader(payload);
            var requestId = reader.ReadString(32);
            AdministrativeServerSettingsRequestMessage.ValidateRequestId(requestId);
            // The reader is passed by ref, so the position that the settings block advances
            // carries over to the reads and Complete call that follow.
            var settings = AdministrativeServerSettings.Read(ref reader);
            reader.Complete();
            return new AdministrativeServerSettingsResponseMessage(requestId, settings);
        }
    }

    public readonly record struct AdministrativeServerSettingsUpdateMessage(
        string RequestId,
        AdministrativeServerSettings Settings)
    {
        public void Write(PacketWriter writer)
        {
            writer.WriteString(RequestId);
            Settings.Write(writer);
        }

        public static AdministrativeServerSettingsUpdateMessage Read(ReadOnlySpan<byte> payload)
        {
            var reader = new PacketReader(payload);
            var requestId = reader.ReadString(32);
            AdministrativeServerSettingsRequestMessage.ValidateRequestId(requestId);
            var settings = AdministrativeServerSettings.Read(ref reader);
            reader.Complete();
            return new AdministrativeServerSettingsUpdateMessage(requestId, settings);
        }
    }

    public readonly record struct AdministrativeServerSettingsUpdatedMessage(
        string RequestId,
        AdministrativeServerSettings Settings,
        IReadOnlyList<string> RestartRequiredSettings)
    {
        /// <summary>
        /// Upper bound on the restart list length, checked before the array is allocated.
        /// </summary>
        private const int MaximumRestartRequirementCount = 64;

        public void Write(PacketWriter writer)
        {
            writer.WriteString(RequestId);
            Settings.Write(writer);
            // The count precedes the names so Read knows how many strings to read back.
            writer.WriteInt32(RestartRequiredSettings.Count);
            foreach (var setting in RestartRequiredSettings)
                writer.WriteString(setting);
        }

        public static AdministrativeServerSettingsUpdatedMessage Read(ReadOnlySpan<byte> payload)
        {
            var reader = new PacketReader(payload);
            var requestId = reader.ReadString(32);
            AdministrativeServerSettingsRequestMessage.ValidateRequestId(requestId);
            var settings = AdministrativeServerSettings.Read(ref reader);
            var count = reader.ReadInt32();
            // The count comes from the wire and sizes the array below, so it is bounded first. A
            // count of 65 or a negative count throws instead of allocating, while 0 yields an
            // empty list.
            if (count is < 0 or > MaximumRestartRequirementCount)
                throw new InvalidDataException("The administrative server-settings restart list is invalid.");

            var restartRequired = new string[count];
            for (int i = 0; i < restartRequired.Length; i++)
                restartRequired[i] = reader.ReadString(128);
            reader.Complete();
            return new AdministrativeServerSettingsUpdatedMessage(requestId, settings, restartRequired);
        }
    }
}
