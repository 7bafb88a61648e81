// Stand-in for the PrivoRa game server: the Hermit. Points earned from level 40 on (HermitRules)
// are spent one at a time on a bonus; the reroll (HermitRerollFlow, HermitRerollProgress)
// keeps the player's targets, rolls the spent points again for a potion, and keeps a roll that
// meets them. The bonus joins the character's stats (Items.cs).
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>Spends one unspent point on the category, its bonus rolled by HermitRules.CreateAllocationBonus.</summary>
    private void AllocateHermit(Session session, HermitAllocationRequestMessage request)
    {
        var character = session.Character!;
        var result = HermitRules.GetUnspentPoints(character.Level, character.HermitSpent) == 0 ? HermitAllocationResult.NoPoints
            : HermitAllocationResult.Success;
        session.Log($"hermit {request.Type}: {result}");
        if (result == HermitAllocationResult.Success)
        {
            character.HermitStats = PrivoRa.Shared.Stats.Combine(character.HermitStats,
                HermitRules.CreateAllocationBonus(request.Type, character.HermitSpent, Random.Shared.Next));
            character.HermitSpent++;
        }
        session.Send(NetworkMessageId.HermitAllocationResult, new HermitAllocationResultMessage(result).Write);
        if (result != HermitAllocationResult.Success) return;
        SendHermitProgression(session);
        SendStats(session);
    }

    private static void SendHermitProgression(Session session)
    {
        var character = session.Character!;
        session.Send(NetworkMessageId.HermitProgression, new HermitProgressionMessage(character.HermitSpent,
            HermitRules.GetUnspentPoints(character.Level, character.HermitSpent)).Write);
    }

    /// <summary>
    /// Answers the reroll window. A request made against an older revision changes nothing. Roll
    /// and Start (the stand-in rolls once; it runs no automatic series) use one potion of the
    /// chosen kind and roll the plan; a roll that meets the targets without losing on any
    /// (HermitRules.MeetsRequiredTargets) replaces the bonus. Reset gives every point back.
    /// </summary>
    private void RerollHermit(Session session, HermitRerollRequestMessage request)
    {
        var character = session.Character!;
        var progress = character.Hermit;
        var outcome = HermitRerollOutcome.None;
        Func<ItemDefinition, bool> potion = value => value.SubType == request.Potion;
        var total = HermitRules.GetEarnedPoints(character.Level);
        if (request.Action != HermitRerollAction.Query && request.Revision == progress.Revision)
        {
            progress.Revision++;
            // Stop and Resume carry no targets of their own.
            if (request.Action is not (HermitRerollAction.Stop or HermitRerollAction.Resume))
                (progress.Targets, progress.Potion) = (request.Targets, request.Potion);
            switch (request.Action)
            {
                case HermitRerollAction.SaveTargets:
                    progress.Message = "Targets saved.";
                    break;
                case HermitRerollAction.Stop or HermitRerollAction.Resume:
                    progress.Status = request.Action == HermitRerollAction.Stop ? HermitRerollStatus.Stopped : HermitRerollStatus.Ready;
                    break;
                case HermitRerollAction.Reset:
                    (character.HermitStats, character.HermitSpent, progress.Used, progress.Candidate, progress.Status) =
                        (new PrivoRa.Shared.Stats(), 0, 0, null!, HermitRerollStatus.Ready);
                    progress.Message = "Every Hermit point is free to spend again.";
                    break;
                case HermitRerollAction.Roll or HermitRerollAction.Start:
                    if (Owned(character, potion) == 0)
                        progress.Message = "You have no potion of that kind.";
                    else if (request.Plan.Count != total || !HermitRules.ValidTargets(request.Plan, request.Targets))
                        progress.Message = "Targets and current targeted bonuses do not fit your points.";
                    else
                    {
                        TakeFromBag(character, potion, 1);
                        var candidate = HermitRules.RollPlan(request.Plan, Random.Shared);
                        (progress.Plan, progress.Used, progress.Candidate, progress.CandidatePoints) = (request.Plan, progress.Used + 1, candidate.ToString(), total);
                        progress.NextRollUtcTicks = DateTime.UtcNow.AddSeconds(1).Ticks;
                        outcome = HermitRules.MeetsRequiredTargets(candidate, request.Targets, character.HermitStats)
                            ? HermitRerollOutcome.Accepted : HermitRerollOutcome.Discarded;
                        if (outcome == HermitRerollOutcome.Accepted)
                            (character.HermitStats, character.HermitSpent, progress.Status) = (candidate, total, HermitRerollStatus.Complete);
                        progress.Message = outcome == HermitRerollOutcome.Accepted ? "The roll met your targets and was kept." : "The roll missed your targets and was discarded.";
                    }
                    break;
            }
            progress.BaseStats = character.HermitStats.ToString();
            progress.BaseSpent = character.HermitSpent;
        }
        session.Log($"hermit reroll {request.Action}: {progress.Message}");
        if (request.Action != HermitRerollAction.SaveTargets)
        {
            SendHermitProgression(session);
            SendStats(session);
        }
        if (outcome != HermitRerollOutcome.None) SendInventory(session);
        session.Send(NetworkMessageId.HermitRerollState, new HermitRerollStateMessage(progress, character.HermitStats, character.HermitSpent, total,
            false, Owned(character, value => value.SubType == ItemSubType.ForgetfulnessPotion),
            Owned(character, value => value.SubType == ItemSubType.OblivionPotion), character.Experience, false, outcome).Write);
    }
}
