/*
 * Turns an NPC image number into a short run of idle frames read from one image library and caches
 * each finished set for reuse. Failures are remembered along with the installed patch revision, so
 * the same image, or the whole library, is tried again only after a newer revision is installed.
 * The library is opened on first use and shared by all lookups; a recoverable failure closes it so
 * it will be reopened. Frames made before a failure are disposed, so a set is either complete or
 * not kept at all.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

/// <summary>Loads profile-authored idle NPC frames lazily from the active profile's library.</summary>
internal sealed class NpcTextureCatalog : IDisposable
{
    private readonly GraphicsDevice _graphicsDevice;
    private readonly string _libraryPath;
    private readonly MirProfile _profile;
    private RuntimeImageLibrary? _library;
    /// <summary>
    /// Revision at which opening or reading the library failed in a recoverable way; null means no
    /// such failure is on record.
    /// </summary>
    private long? _libraryFailureRevision;
    private readonly Dictionary<int, NpcSpriteSet> _sets = [];
    /// <summary>
    /// Maps an image number to the revision at which its first frame was missing.
    /// </summary>
    private readonly Dictionary<int,long> _failedImages = [];
    private const int StandardFrameCount = 4, Mir2ImageStride = 60, Mir2StandingDirectionOffset = 10,
        Mir2SignpostImage = 46, Mir3ImageStride = 100;

    public NpcTextureCatalog(GraphicsDevice graphicsDevice, string dataDirectory, MirProfile profile)
    {
        _graphicsDevice = graphicsDevice; _profile = profile;
        var library = profile == MirProfile.Mir2 ? MirImageLibrary.Mir2Npc : MirImageLibrary.Mir3Npc;
        _libraryPath = MirImageLibraries.GetPath(dataDirectory, profile, library);
    }

    public bool TryGet(int image, out NpcSpriteSet? set)
    {
        if(_sets.TryGetValue(image,out set))return true;
        long revision=PatchClient.InstalledRevision;
        // A remembered failure holds until a newer revision is installed; after that it is
        // forgotten and the image is tried again.
        if(_failedImages.TryGetValue(image,out long failedRevision))
        {
            if(failedRevision>=revision){set=null;return false;}
            _failedImages.Remove(image);
        }
        if(_libraryFailureRevision is {} libraryRevision)
        {
            if(libraryRevision>=revision){set=null;return false;}
            _library?.Dispose();_library=null;_libraryFailureRevision=null;
        }
        // Frame index of the first frame: for Mir2, image 5 gives 5*60+10 = 310 and the signpost
        // 46 gives 2760 with no offset; for Mir3, image 5 gives 500. This is computed before the
        // try, so an overflow leaves the method as an exception.
        int first=checked(image*(_profile==MirProfile.Mir2 ? Mir2ImageStride : Mir3ImageStride));
        if(_profile==MirProfile.Mir2&&image!=Mir2SignpostImage)first=checked(first+Mir2StandingDirectionOffset);
        // The capacity doubles as the loop limit: 2 frames for the Mir2 signpost, 4 for any other
        // image.
        var frames=new List<NpcSpriteFrame>(GetMaximumFrameCount(image));
        try
        {
            _library??=RuntimeImageLibrary.Open(_libraryPath);
            for(int frame=0;frame<frames.Capacity;frame++)
            {
                if(!_library.TryRead(first+frame,out RuntimeImage? runtime))
                {
                    // A missing frame after the first only shortens the set; only a missing first
                    // frame counts as a failure.
                    if(frames.Count!=0)break;
                    PresentationAssetRecovery.DemandMissing($"{_profile} NPC image {first + frame}");
                    _failedImages[image]=revision;
                    set=null;return false;
                }
                // Only Mir3 frames are built with shadows.
                frames.Add(new NpcSpriteFrame(_graphicsDevice,runtime!,_profile==MirProfile.Mir3));
            }
            set=new NpcSpriteSet(frames.ToArray(),_profile==MirProfile.Mir2?TextureEffect.DitheredShadowFill:TextureEffect.None);
            _sets.Add(image,set);            return true;
        }
        catch(Exception ex) when(PresentationAssetRecovery.IsRecoverable(ex))
        {
            foreach(NpcSpriteFrame frame in frames)frame.Dispose();
            // The library is dropped and marked failed at this revision, so later lookups give up
            // at once until a newer patch arrives.
            _library?.Dispose();_library=null;_libraryFailureRevision=revision;
            PresentationAssetRecovery.Demand(ex,_libraryPath);set=null;return false;
        }
        catch
        {
            foreach(NpcSpriteFrame frame in frames)frame.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        foreach(NpcSpriteSet set in _sets.Values)set.Dispose();
        _library?.Dispose();
    }

    private int GetMaximumFrameCount(int image)
        => _profile==MirProfile.Mir2&&image==Mir2SignpostImage ? 2 : StandardFrameCount;

    internal sealed class NpcSpriteSet(NpcSpriteFrame[] frames, TextureEffect effect) : IDisposable
    {
        public int FrameCount => frames.Length;
        public TextureEffect Effect { get; } = effect;
        /// <summary>
        /// The frame index is not checked here beyond the array's own bounds; valid values run from
        /// 0 to FrameCount-1.
        /// </summary>
        public NpcSpriteFrame GetFrame(int frame) => frames[frame];
        public void Dispose(){foreach(var frame in frames)frame.Dispose();}
    }

    internal sealed class NpcSpriteFrame : IDisposable
    {
        private readonly GraphicsTexture? _authoredShadow;
        public NpcSpriteFrame(GraphicsDevice graphicsDevice, RuntimeImage image,bool includeShadow)
        {
            Body=graphicsDevice.CreateTexture(image,true,true);
            try
            {
                if(!includeShadow)return;
                // Shadow data stored with the image is used first; otherwise a generated
                // projection from the shadow type reuses the body texture; if neither applies,
                // Shadow stays null.
                if(!image.ShadowData.IsEmpty)
                {
                    var authored=new RuntimeImage(image.ShadowWidth,image.ShadowHeight,image.ShadowData)
                    {
                        X=image.ShadowX,
                        Y=image.ShadowY
                    };
                    _authoredShadow=graphicsDevice.CreateTexture(authored,false,false);
                    Shadow=new(_authoredShadow,image.ShadowX,image.ShadowY,WorldShadowProjection.Authored);
                }
                else if(WorldShadowRules.GetGeneratedProjection(image.ShadowType) is { } projection)
                {
                    Shadow=new(Body,image.ShadowX,image.ShadowY,projection);
                }
            }
            catch
            {
                // Frees the body texture when building the shadow fails, since the caller never
                // receives this frame to dispose.
                Body.Dispose();
                throw;
            }
        }
        public GraphicsTexture Body { get; }
        public WorldShadowFrame? Shadow { get; }
        /// <summary>
        /// Only an authored shadow has its own texture; a generated shadow shares Body, so it is
        /// not disposed a second time.
        /// </summary>
        public void Dispose(){_authoredShadow?.Dispose();Body.Dispose();}
    }
}
