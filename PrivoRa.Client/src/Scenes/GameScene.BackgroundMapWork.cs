/*
 * Holds the per-request state for map work that GameScene hands to background workers. The
 * travel-plan work object carries its owner scene, operation id, queue timestamp, request and
 * cancellation token. Its Run method tries a live plan, then may fall back to a static plan for
 * automatic recovery sources, and returns either plan or any exception inside the result. The
 * history work object only bundles histories, portals, map ids and a world revision, with no
 * behaviour of its own.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using System.Windows.Forms;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    private sealed class MapTravelPlanWork
    {
        public GameScene owner;
        public long operationId;
        public long queuedAt;
        public bool useStaticRecoveryPlan;
        public MapTravelPlanRequest request;
        public CancellationToken cancellationToken;
        /// <summary>
        /// Planning errors never escape Run: the catch records them under the operation id and
        /// returns them inside the result with both plans null.
        /// </summary>
        public MapTravelPlanResult Run()
        {
            try
            {
                // queuedAt must be a Stopwatch timestamp, because GetElapsedTime measures from it,
                // so queueDelayMs is the wait between queuing and this worker starting.
                owner._mapTravelDiagnostics.Record(
                    operationId,
                    "plan.worker-start",
                    $"queueDelayMs={Stopwatch.GetElapsedTime(queuedAt).TotalMilliseconds:F3}");
                MapTravelPlan? livePlan = null;
                // When useStaticRecoveryPlan is set, the live attempt is skipped and hasLivePlan
                // stays false, which sends control straight to the static branch.
                bool hasLivePlan = !useStaticRecoveryPlan &&
                    owner._mapTravelPlanner.TryPlan(request, cancellationToken, operationId, "live", out livePlan);
                MapTravelPlan? staticPlan = null;
                if ((useStaticRecoveryPlan || !hasLivePlan) &&
                    GameScene.IsAutomaticTravelRecoverySource(request.Goal.Source) &&
                    !cancellationToken.IsCancellationRequested)
                {
                    // The static attempt copies the request with an empty OccupiedCells set, so it
                    // plans as if no cells were occupied.
                    MapTravelPlanRequest staticRequest = request with { OccupiedCells = new HashSet<Point>() };
                    owner._mapTravelPlanner.TryPlan(staticRequest, cancellationToken, operationId, "static", out staticPlan);
                }
                // If cancellation was requested by now, both plans come back null even when
                // planning succeeded.
                return new MapTravelPlanResult(
                    operationId,
                    request,
                    hasLivePlan && !cancellationToken.IsCancellationRequested ? livePlan : null,
                    !cancellationToken.IsCancellationRequested ? staticPlan : null,
                    null);
            }
            catch (Exception exception)
            {
                owner._mapTravelDiagnostics.Record(
                    operationId,
                    "plan.error",
                    $"type={exception.GetType().Name} message={exception.Message}");
                return new MapTravelPlanResult(operationId, request, null, null, exception);
            }
        }
    }

    private sealed class MapHistoryWork
    {
        public GameScene owner;
        public long operationId;
        public long queuedAt;
        public long worldRevision;
        public AccountMapHistory[] histories;
        public MovementPortal[] portals;
        public HashSet<long> mapIds;
        public CancellationToken cancellationToken;
    }
}
