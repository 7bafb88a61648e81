/*
 * Describes how character sprite sheets are laid out, and reads and writes packed runtime image
 * and audio library files. CharacterSpriteLayout turns a group, action, direction and frame into a
 * flat frame number by adding up per-action frame counts in enum order. RuntimeAudioLibraryWriter
 * validates each clip and has RuntimeLibraryContainer plan the index. It then writes the header,
 * index, optional name table and records in one atomic write. RuntimeImageLibrary and
 * RuntimeAudioLibrary open such a file through the same container, keep its handle and index, and
 * read one record at a time by index or by name, slicing the returned objects out of one buffer
 * per record. Bc1 supplies the compressed byte size that the image reader uses to split a record.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32.SafeHandles;

namespace PrivoRa.AssetLibrary.Runtime
{
    /// <summary>
    /// Pairs an image with the name it is stored under in a named library.
    /// </summary>
    public readonly record struct NamedRuntimeImage(string Name, RuntimeImage Image);

    /// <summary>
    /// Pairs an audio clip with the name that RuntimeAudioLibraryWriter.WriteNamed stores it under.
    /// </summary>
    public readonly record struct NamedRuntimeAudio(string Name, RuntimeAudio Audio);

    #region Character sprite layout

    /// <summary>
    /// Fixed frame counts per action. A group's sheet holds DirectionCount blocks, and each block
    /// lists every action's frames back to back.
    /// </summary>
    public static class CharacterSpriteLayout
    {
        public const int DirectionCount = 8;
        public const int StandingFrameCount = 4;
        public const int Mir2CombatStanceFrameCount = 1;
        public const int Mir3CombatStanceFrameCount = 3;
        public const int WalkingFrameCount = 6;
        public const int RunningFrameCount = 6;
        public const int HarvestFrameCount = 2;
        public const int AttackFrameCount = 6;
        public const int Mir2HeavyAttackFrameCount = 8;
        public const int MagicFrameCount = 6;
        public const int StruckFrameCount = 3;
        public const int DeadFrameCount = 1;
        public const int Mir2DieFrameCount = 4;
        public const int Mir3DieFrameCount = 10;
        /// <summary>
        /// Number of CharacterSpriteGroup values that ValidateGroup accepts, so only values 0 to 7
        /// are valid.
        /// </summary>
        public const int GroupCount = 8;

        /// <summary>
        /// Maps the three flags onto one of the eight groups; for example mir3 false, assassin true
        /// and female true gives Mir2AssassinFemale.
        /// </summary>
        public static CharacterSpriteGroup SelectGroup(bool mir3, bool assassin, bool female)
            => mir3
                ? assassin
                    ? female ? CharacterSpriteGroup.Mir3AssassinFemale : CharacterSpriteGroup.Mir3AssassinMale
                    : female ? CharacterSpriteGroup.Mir3CommonFemale : CharacterSpriteGroup.Mir3CommonMale
                : assassin
                    ? female ? CharacterSpriteGroup.Mir2AssassinFemale : CharacterSpriteGroup.Mir2AssassinMale
                    : female ? CharacterSpriteGroup.Mir2CommonFemale : CharacterSpriteGroup.Mir2CommonMale;

        /// <summary>
        /// Frames in a whole group are 8 directions times the per-direction total. That is 8 × 77 =
        /// 616 for a Mir2 common group and 8 × 89 = 712 for either Mir3 group.
        /// </summary>
        public static int GetFramesPerGroup(CharacterSpriteGroup group)
        {
            ValidateGroup(group);
            return DirectionCount * GetFramesPerDirection(IsMir3Core(group), IsAssassin(group));
        }

        public static int GetFrameCount(CharacterSpriteGroup group, CharacterSpriteAction action)
        {
            ValidateGroup(group);
            return GetFrameCount(IsMir3Core(group), IsAssassin(group), action);
        }

        /// <summary>
        /// Per-frame time of the death animation. Combined with the die frame counts, a Mir3 death
        /// lasts 10 × 100 = 1000 ms and a Mir2 death 4 × 150 = 600 ms.
        /// </summary>
        public static int GetDeathFrameMilliseconds(CharacterSpriteGroup group)
        {
            ValidateGroup(group);
            return IsMir3Core(group) ? 100 : 150;
        }

        public static bool IsMir3(CharacterSpriteGroup group)
        {
            ValidateGroup(group);
            return IsMir3Core(group);
        }

        /// <summary>
        /// Frame count of one action for a group's flavour. HeavyAttack has 8 frames only for Mir2
        /// non-assassins. DoubleSlashSecondAttack has frames only for Mir2 assassins and is 0
        /// otherwise. Die and Revive share the same count, and any action not listed throws.
        /// </summary>
        private static int GetFrameCount(bool mir3, bool assassin, CharacterSpriteAction action) => action switch
        {
            CharacterSpriteAction.Standing => StandingFrameCount,
            CharacterSpriteAction.CombatStance => mir3 ? Mir3CombatStanceFrameCount : Mir2CombatStanceFrameCount,
            CharacterSpriteAction.Walking => WalkingFrameCount,
            CharacterSpriteAction.Running => RunningFrameCount,
            CharacterSpriteAction.CreepStanding => StandingFrameCount,
            CharacterSpriteAction.CreepWalking => WalkingFrameCount,
            CharacterSpriteAction.Harvest => HarvestFrameCount,
            CharacterSpriteAction.Attack => AttackFrameCount,
            CharacterSpriteAction.HeavyAttack => mir3 || assassin ? AttackFrameCount : Mir2HeavyAttackFrameCount,
            CharacterSpriteAction.DoubleSlashSecondAttack => !mir3 && assassin ? AttackFrameCount : 0,
            CharacterSpriteAction.Magic => MagicFrameCount,
            CharacterSpriteAction.Struck => StruckFrameCount,
            CharacterSpriteAction.Die or CharacterSpriteAction.Revive => mir3 ? Mir3DieFrameCount : Mir2DieFrameCount,
            CharacterSpriteAction.Dead => DeadFrameCount,
            CharacterSpriteAction.MountedStanding => StandingFrameCount,
            CharacterSpriteAction.MountedWalking => WalkingFrameCount,
            CharacterSpriteAction.MountedRunning => RunningFrameCount,
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };

        /// <summary>
        /// Flat index into a group's sheet: the start of the direction block, plus the action's
        /// start inside the block, plus the frame. Direction must be 0 to 7 and frame must be below
        /// the action's count, so any frame of a zero-frame action throws. For a Mir2 common group,
        /// direction 2 starts at 2 × 77 = 154.
        /// </summary>
        public static int GetFrameOffset(CharacterSpriteGroup group, CharacterSpriteAction action, int direction, int frame)
        {
            ValidateGroup(group);
            if ((uint)direction >= DirectionCount)
                throw new ArgumentOutOfRangeException(nameof(direction));

            bool mir3 = IsMir3Core(group);
            bool assassin = IsAssassin(group);
            int count = GetFrameCount(mir3, assassin, action);
            if ((uint)frame >= (uint)count)
                throw new ArgumentOutOfRangeException(nameof(frame));

            return direction * GetFramesPerDirection(mir3, assassin)
                + GetActionStart(mir3, assassin, action)
                + frame;
        }

        /// <summary>
        /// Sum of all action frame counts in one direction block. Offsets from GetActionStart stay
        /// inside the block only while this sum covers the same actions the enum lists. Totals:
        /// Mir2 common 77, Mir2 assassin 81 (6-frame heavy attack plus a 6-frame second slash),
        /// Mir3 common or assassin 89 (3-frame stance, 10-frame die and revive).
        /// </summary>
        private static int GetFramesPerDirection(bool mir3, bool assassin) =>
            StandingFrameCount +
            GetFrameCount(mir3, assassin, CharacterSpriteAction.CombatStance) +
            WalkingFrameCount +
            RunningFrameCount +
            StandingFrameCount +
            WalkingFrameCount +
            HarvestFrameCount +
            AttackFrameCount +
            GetFrameCount(mir3, assassin, CharacterSpriteAction.HeavyAttack) +
            GetFrameCount(mir3, assassin, CharacterSpriteAction.DoubleSlashSecondAttack) +
            MagicFrameCount +
            StruckFrameCount +
            GetFrameCount(mir3, assassin, CharacterSpriteAction.Die) +
            DeadFrameCount +
            GetFrameCount(mir3, assassin, CharacterSpriteAction.Revive) +
            StandingFrameCount +
            WalkingFrameCount +
            RunningFrameCount;

        /// <summary>
        /// Walks the enum values in declared order, adding each earlier action's count, so the
        /// order of actions on the sheet is the enum order. Reordering or inserting enum members
        /// shifts every later offset. Zero-frame actions add nothing but still hold a position in
        /// that order.
        /// </summary>
        private static int GetActionStart(bool mir3, bool assassin, CharacterSpriteAction action)
        {
            int start = 0;
            foreach (CharacterSpriteAction current in Enum.GetValues<CharacterSpriteAction>())
            {
                if (current == action)
                    return start;
                start += GetFrameCount(mir3, assassin, current);
            }
            throw new ArgumentOutOfRangeException(nameof(action));
        }

        private static bool IsAssassin(CharacterSpriteGroup group) =>
            group is CharacterSpriteGroup.Mir2AssassinMale or CharacterSpriteGroup.Mir2AssassinFemale or
                CharacterSpriteGroup.Mir3AssassinMale or CharacterSpriteGroup.Mir3AssassinFemale;

        /// <summary>
        /// Relies on the enum declaring all Mir3 groups after Mir2AssassinFemale. Public callers
        /// run ValidateGroup first, so values past the last group never reach here.
        /// </summary>
        private static bool IsMir3Core(CharacterSpriteGroup group) =>
            group > CharacterSpriteGroup.Mir2AssassinFemale;

        /// <summary>
        /// Casting to byte and comparing with GroupCount rejects any value outside 0 to 7 before
        /// the layout helpers use it.
        /// </summary>
        private static void ValidateGroup(CharacterSpriteGroup group)
        {
            if ((byte)group >= GroupCount)
                throw new ArgumentOutOfRangeException(nameof(group));
        }
    }

    #endregion

    #region Resource output

    /// <summary>
    /// Writes a list of audio clips as a runtime audio library file, indexed either by position or
    /// by name.
    /// </summary>
    public static class RuntimeAudioLibraryWriter
    {
        /// <summary>
        /// Numeric layout, version 1: header, index, then records in list order. Every clip is
        /// validated while the plan is built, so a bad clip throws before WriteAtomic starts.
        /// </summary>
        public static void Write(string path, IReadOnlyList<RuntimeAudio> audio)
        {
            var plan = RuntimeLibraryContainer.CreateNumericPlan(
                audio,
                item => ValidateAndGetRecordLength(item),
                "audio");
            RuntimeLibraryContainer.WriteAtomic(path, plan.FileLength, output =>
            {
                RuntimeLibraryContainer.WriteHeader(output, RuntimeAudioFormat.Magic, 1, audio.Count);
                RuntimeLibraryContainer.WriteIndex(output, plan.Entries);
                foreach (RuntimeAudio item in audio)
                    WriteAudio(output, item);
            });
        }

        /// <summary>
        /// Named layout, version 2: header, index, the encoded name table from the plan, then
        /// records in list order. The name selector and length callback run during planning, so
        /// name and clip checks happen before any output.
        /// </summary>
        public static void WriteNamed(string path, IReadOnlyList<NamedRuntimeAudio> audio)
        {
            var plan = RuntimeLibraryContainer.CreateNamedPlan(
                audio,
                item => item.Name,
                item => ValidateAndGetRecordLength(item.Audio),
                "audio");
            RuntimeLibraryContainer.WriteAtomic(path, plan.FileLength, output =>
            {
                RuntimeLibraryContainer.WriteHeader(output, RuntimeAudioFormat.Magic, 2, audio.Count);
                RuntimeLibraryContainer.WriteIndex(output, plan.Entries);
                foreach (byte[] name in plan.Names)
                    output.Write(name);
                foreach (NamedRuntimeAudio item in audio)
                    WriteAudio(output, item.Audio);
            });
        }

        /// <summary>
        /// Record layout: a 16-bit little-endian channel count at byte 0, bits per sample at byte
        /// 2, a 32-bit sample rate at byte 4, then the raw PCM bytes. This header is the
        /// AudioHeaderLength that ValidateAndGetRecordLength adds to the record length.
        /// </summary>
        private static void WriteAudio(Stream output, RuntimeAudio audio)
        {
            Span<byte> recordHeader = stackalloc byte[RuntimeAudioFormat.AudioHeaderLength];
            BinaryPrimitives.WriteUInt16LittleEndian(recordHeader, (ushort)audio.Channels);
            BinaryPrimitives.WriteUInt16LittleEndian(
                recordHeader.Slice(2),
                RuntimeAudioFormat.BitsPerSample);
            BinaryPrimitives.WriteUInt32LittleEndian(recordHeader.Slice(4), (uint)audio.SampleRate);
            output.Write(recordHeader);
            output.Write(audio.PcmData.Span);
        }

        /// <summary>
        /// Checks the same limits the reader enforces and returns the record size. A frame is
        /// channels × 2 bytes, so stereo needs a multiple of 4 bytes: 1000 bytes gives a record
        /// length of 1008, while 1002 bytes is rejected, as is an empty payload. The final sum is
        /// checked, so a total past int.MaxValue throws OverflowException.
        /// </summary>
        private static int ValidateAndGetRecordLength(RuntimeAudio audio)
        {
            int channels = audio.Channels;
            if (channels < 1 || channels > 8)
                throw new InvalidDataException("The runtime audio channel count is invalid.");

            int sampleRate = audio.SampleRate;
            if (sampleRate < 8000 || sampleRate > 192000)
                throw new InvalidDataException("The runtime audio sample rate is invalid.");
            int frameLength = channels * (RuntimeAudioFormat.BitsPerSample / 8);
            if (audio.PcmData.IsEmpty || audio.PcmData.Length % frameLength != 0)
                throw new InvalidDataException("The runtime audio PCM payload is incomplete.");
            return checked(RuntimeAudioFormat.AudioHeaderLength + audio.PcmData.Length);
        }
    }

    #endregion

    #region Format definitions

    /// <summary>
    /// Identifying bytes and fixed header size for image records. The header holds nine 32-bit
    /// fields, laid out as ReadImage reads them.
    /// </summary>
    internal static class RuntimeImageFormat
    {
        public static ReadOnlySpan<byte> Magic => "MAIM"u8;
        public const int ImageHeaderLength = 36;

    }

    /// <summary>
    /// Identifying bytes and record header size for audio files; only 16-bit samples are written or
    /// accepted.
    /// </summary>
    internal static class RuntimeAudioFormat
    {
        public static ReadOnlySpan<byte> Magic => "MAAU"u8;
        public const int AudioHeaderLength = 8;
        public const ushort BitsPerSample = 16;
    }

    #endregion

    #region Image reader

    /// <summary>
    /// One decoded image record. MainData, ShadowData and OverlayData are slices of a single record
    /// buffer; ShadowData and OverlayData are empty when the record has no shadow or overlay.
    /// </summary>
    public sealed class RuntimeImage
    {
        public RuntimeImage(int width, int height, ReadOnlyMemory<byte> mainData)
        {
            Width = width;
            Height = height;
            MainData = mainData;
        }

        public int Width { get; }
        public int Height { get; }
        public ReadOnlyMemory<byte> MainData { get; }
        public int X { get; init; }
        public int Y { get; init; }
        public int ShadowType { get; init; }
        public int ShadowX { get; init; }
        public int ShadowY { get; init; }
        public int ShadowWidth { get; init; }
        public int ShadowHeight { get; init; }
        public ReadOnlyMemory<byte> ShadowData { get; init; }
        public ReadOnlyMemory<byte> OverlayData { get; init; }
    }

    /// <summary>
    /// Read-only view of a runtime image library file that keeps the file handle open and reads one
    /// record per call until disposed.
    /// </summary>
    public sealed class RuntimeImageLibrary : IDisposable
    {
        private readonly SafeFileHandle _handle;
        private readonly RuntimeLibraryContainer.IndexEntry[] _entries;
        private readonly string[] _names;
        private readonly Dictionary<string, int>? _nameToIndex;

        /// <summary>
        /// Builds the name lookup only for named files; IsNamed and the name-based TryRead depend
        /// on it.
        /// </summary>
        private RuntimeImageLibrary(
            SafeFileHandle handle,
            RuntimeLibraryContainer.IndexEntry[] entries,
            string[] names,
            bool isNamed)
        {
            _handle = handle;
            _entries = entries;
            _names = names;
            if (isNamed)
                _nameToIndex = RuntimeLibraryContainer.CreateNameIndex(names, "image");
        }

        public int Count => _entries.Length;

        public bool IsNamed => _nameToIndex is not null;

        public IReadOnlyList<string> Names => _names;

        /// <summary>
        /// Images allow sparse entries, so the index may contain zero-length slots, which TryRead
        /// reports as missing.
        /// </summary>
        public static RuntimeImageLibrary Open(string? path) =>
            RuntimeLibraryContainer.Open(
                path,
                RuntimeImageFormat.Magic,
                RuntimeImageFormat.ImageHeaderLength,
                allowsSparseEntries: true,
                "image",
                (handle, index) => new RuntimeImageLibrary(handle, index.Entries, index.Names, index.IsNamed));

        /// <summary>
        /// Out-of-range indexes return false instead of throwing.
        /// </summary>
        public bool TryRead(int index, [NotNullWhen(true)] out RuntimeImage? image)
        {
            if (index < 0 || index >= _entries.Length)
            {
                image = null;
                return false;
            }
            return TryRead(_entries[index], out image);
        }

        /// <summary>
        /// A null name throws. Calling this on a numeric library throws InvalidOperationException
        /// rather than returning false, while an unknown name returns false.
        /// </summary>
        public bool TryRead(string name, [NotNullWhen(true)] out RuntimeImage? image)
        {
            ArgumentNullException.ThrowIfNull(name);

            if (_nameToIndex is null)
                throw new InvalidOperationException("The runtime image library uses numeric indexes.");
            if (!_nameToIndex.TryGetValue(name, out int index))
            {
                image = null;
                return false;
            }
            return TryRead(_entries[index], out image);
        }

        public void Dispose() => _handle.Dispose();

        /// <summary>
        /// A zero-length entry is an empty slot and yields false. Otherwise one array of the
        /// entry's length is read at its offset. The array is not zeroed, so its content comes only
        /// from ReadExactly, and a length above int.MaxValue throws OverflowException.
        /// </summary>
        private bool TryRead(RuntimeLibraryContainer.IndexEntry entry, [NotNullWhen(true)] out RuntimeImage? image)
        {
            if (entry.Length == 0)
            {
                image = null;
                return false;
            }

            var record = GC.AllocateUninitializedArray<byte>(checked((int)entry.Length));
            RuntimeLibraryContainer.ReadExactly(_handle, record, entry.Offset);
            image = ReadImage(record);
            return true;
        }

        /// <summary>
        /// Header offsets are X 0, Y 4, main width 8, main height 12, shadow type 16, shadow X 20,
        /// shadow Y 24, shadow width 28 and shadow height 32. The payload is the BC1 main image, an
        /// optional BC1 shadow, then an optional overlay that must be exactly as long as the main
        /// image. For a 30 × 20 main image with no shadow, main is 320 bytes, so the payload must
        /// be 320 or 640 bytes.
        /// </summary>
        private static RuntimeImage ReadImage(byte[] record)
        {
            ReadOnlySpan<byte> valueBytes = record.AsSpan(0, RuntimeImageFormat.ImageHeaderLength);
            int mainWidth = ReadDimension(valueBytes.Slice(8), "main width");
            int mainHeight = ReadDimension(valueBytes.Slice(12), "main height");
            int shadowWidth = ReadOptionalDimension(valueBytes.Slice(28), "shadow width");
            int shadowHeight = ReadOptionalDimension(valueBytes.Slice(32), "shadow height");

            // Shadow width and height must be both zero or both nonzero; one without the other
            // throws.
            if ((shadowWidth == 0) != (shadowHeight == 0))
                throw new InvalidDataException("The shadow dimensions must both be zero or both be present.");

            int mainLength = Bc1.GetDataLength(mainWidth, mainHeight);
            int shadowLength = shadowWidth == 0
                ? 0
                : Bc1.GetDataLength(shadowWidth, shadowHeight);
            int payloadLength = record.Length - RuntimeImageFormat.ImageHeaderLength;
            int framedLength = checked(mainLength + shadowLength);
            int overlayLength = payloadLength - framedLength;
            if (overlayLength != 0 && overlayLength != mainLength)
                throw new InvalidDataException("The runtime image record has an invalid payload length.");

            int mainStart = RuntimeImageFormat.ImageHeaderLength;
            int shadowStart = mainStart + mainLength;
            int overlayStart = shadowStart + shadowLength;

            return new RuntimeImage(mainWidth, mainHeight, record.AsMemory(mainStart, mainLength))
            {
                X = BinaryPrimitives.ReadInt32LittleEndian(valueBytes),
                Y = BinaryPrimitives.ReadInt32LittleEndian(valueBytes.Slice(4)),
                ShadowType = BinaryPrimitives.ReadInt32LittleEndian(valueBytes.Slice(16)),
                ShadowX = BinaryPrimitives.ReadInt32LittleEndian(valueBytes.Slice(20)),
                ShadowY = BinaryPrimitives.ReadInt32LittleEndian(valueBytes.Slice(24)),
                ShadowWidth = shadowWidth,
                ShadowHeight = shadowHeight,
                ShadowData = record.AsMemory(shadowStart, shadowLength),
                OverlayData = record.AsMemory(overlayStart, overlayLength)
            };
        }

        /// <summary>
        /// Main dimensions must be nonzero; ReadOptionalDimension has already rejected values above
        /// int.MaxValue.
        /// </summary>
        private static int ReadDimension(ReadOnlySpan<byte> value, string name)
        {
            int dimension = ReadOptionalDimension(value, name);
            if (dimension == 0)
                throw new InvalidDataException($"The runtime image {name} must be positive.");
            return dimension;
        }

        /// <summary>
        /// Reading as unsigned and rejecting anything above int.MaxValue keeps a set top bit from
        /// turning into a negative int.
        /// </summary>
        private static int ReadOptionalDimension(ReadOnlySpan<byte> value, string name)
        {
            uint dimension = BinaryPrimitives.ReadUInt32LittleEndian(value);
            if (dimension > int.MaxValue)
                throw new InvalidDataException($"The runtime image {name} is too large.");
            return (int)dimension;
        }
    }

    /// <summary>
    /// Decoded 16-bit PCM clip. This constructor does not check the channel count, rate or payload
    /// length; the writer and reader do.
    /// </summary>
    public sealed class RuntimeAudio
    {
        public RuntimeAudio(int channels, int sampleRate, ReadOnlyMemory<byte> pcmData)
        {
            Channels = channels;
            SampleRate = sampleRate;
            PcmData = pcmData;
        }

        public int Channels { get; }
        public int SampleRate { get; }
        public ReadOnlyMemory<byte> PcmData { get; }
    }

    /// <summary>
    /// Read-only view of a runtime audio library file, holding the file handle open until disposed.
    /// </summary>
    public sealed class RuntimeAudioLibrary : IDisposable
    {
        private readonly SafeFileHandle _handle;
        private readonly RuntimeLibraryContainer.IndexEntry[] _entries;
        private readonly string[] _names;
        private readonly Dictionary<string, int>? _nameToIndex;

        private RuntimeAudioLibrary(
            SafeFileHandle handle,
            RuntimeLibraryContainer.IndexEntry[] entries,
            string[] names,
            bool isNamed)
        {
            _handle = handle;
            _entries = entries;
            _names = names;
            if (isNamed)
                _nameToIndex = RuntimeLibraryContainer.CreateNameIndex(names, "audio");
        }

        public int Count => _entries.Length;

        public bool IsNamed => _nameToIndex is not null;

        public IReadOnlyList<string> Names => _names;

        /// <summary>
        /// Audio does not allow sparse entries, so Read has no empty-slot case.
        /// </summary>
        public static RuntimeAudioLibrary Open(string? path) =>
            RuntimeLibraryContainer.Open(
                path,
                RuntimeAudioFormat.Magic,
                RuntimeAudioFormat.AudioHeaderLength,
                allowsSparseEntries: false,
                "audio",
                (handle, index) => new RuntimeAudioLibrary(handle, index.Entries, index.Names, index.IsNamed));

        /// <summary>
        /// There is no range check here, so an index outside the entry array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public RuntimeAudio Read(int index) => Read(_entries[index]);

        /// <summary>
        /// Unlike the image library, an unknown name throws KeyNotFoundException, and a numeric
        /// library throws InvalidOperationException.
        /// </summary>
        public RuntimeAudio Read(string name)
        {
            ArgumentNullException.ThrowIfNull(name);

            if (_nameToIndex is null)
                throw new InvalidOperationException("The runtime audio library uses numeric indexes.");
            if (!_nameToIndex.TryGetValue(name, out int index))
                throw new KeyNotFoundException($"The runtime audio library does not contain '{name}'.");
            return Read(_entries[index]);
        }

        public void Dispose() => _handle.Dispose();

        /// <summary>
        /// Applies the writer's limits to what was read: 1 to 8 channels, 16 bits per sample, 8000
        /// to 192000 Hz, and a nonempty PCM length divisible by channels × 2. A stored rate above
        /// int.MaxValue fails the checked cast with OverflowException before the range check. The
        /// returned PCM is a slice of the record buffer after the 8-byte header.
        /// </summary>
        private RuntimeAudio Read(RuntimeLibraryContainer.IndexEntry entry)
        {
            byte[] record = GC.AllocateUninitializedArray<byte>(checked((int)entry.Length));
            RuntimeLibraryContainer.ReadExactly(_handle, record, entry.Offset);
            ReadOnlySpan<byte> value = record.AsSpan(0, RuntimeAudioFormat.AudioHeaderLength);

            int channels = BinaryPrimitives.ReadUInt16LittleEndian(value);
            ushort bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(value.Slice(2));
            int sampleRate = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(4)));
            int pcmLength = record.Length - RuntimeAudioFormat.AudioHeaderLength;

            if (channels is < 1 or > 8)
                throw new InvalidDataException("The runtime audio channel count is invalid.");
            if (bitsPerSample != RuntimeAudioFormat.BitsPerSample)
                throw new InvalidDataException("The runtime audio sample width is unsupported.");
            if (sampleRate is < 8000 or > 192000)
                throw new InvalidDataException("The runtime audio sample rate is invalid.");
            if (pcmLength == 0 || pcmLength % (channels * RuntimeAudioFormat.BitsPerSample / 8) != 0)
                throw new InvalidDataException("The runtime audio PCM payload is incomplete.");

            return new RuntimeAudio(
                channels,
                sampleRate,
                record.AsMemory(RuntimeAudioFormat.AudioHeaderLength, pcmLength));
        }
    }

    #endregion

    /// <summary>
    /// Size arithmetic for BC1 block compression, where each 4 × 4 pixel block takes 8 bytes.
    /// </summary>
    public static class Bc1
    {
        /// <summary>
        /// Rounds each dimension up to whole blocks: 30 × 20 gives 8 × 5 blocks, so 40 × 8 = 320
        /// bytes, and 1 × 1 still takes one 8-byte block. The math runs in long, and a result above
        /// int.MaxValue is reported as InvalidDataException.
        /// </summary>
        public static int GetDataLength(int width, int height)
        {
            if (width <= 0 || height <= 0)
                throw new InvalidDataException("BC1 image dimensions must be positive.");

            try
            {
                long blocksX = (width + 3L) / 4L;
                long blocksY = (height + 3L) / 4L;
                return checked((int)(blocksX * blocksY * 8L));
            }
            catch (OverflowException exception)
            {
                throw new InvalidDataException("The BC1 image is too large.", exception);
            }
        }
    }


}
