/*
 * Turns server updates about a remote object into a queue of presentation actions that play one at
 * a time, so bursts of messages animate in order instead of overwriting each other. Each Queue
 * method records FinalLocation and FinalDirection, the pose the object will hold once the queue
 * drains, and Enqueue starts the step at once when nothing is playing. ApplyRemoteMovement works
 * out where a move began and compares that with FinalLocation; a mismatch calls CorrectRemote,
 * which drops the queue and snaps the object. Update advances the queue whenever the current
 * presentation ends and doubles playback speed while a backlog waits.
 */
using System.Drawing;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World.Objects
	{
	/// <summary>
	/// One queued step: the action to play and the pose it ends in. Only the attack and cast
	/// queueing fill Magic, and only QueueMining fills ToolShape.
	/// </summary>
	internal readonly record struct RemotePresentationAction(
		MapObjectAction Action,
		Point Location,
		MapDirection Direction,
		CombatElement HitElement,
		MagicType Magic = MagicType.None,
		int? ToolShape = null);

	internal abstract class RemoteMapObject : MapObject
		{
		/// <summary>
		/// Steps waiting behind the current one, played first in, first out; cleared by
		/// CorrectRemote, InterruptWithTurn and on death.
		/// </summary>
		private readonly Queue<RemotePresentationAction> _pendingActions = [];
		/// <summary>
		/// Set by StartNext and cleared once Action reaches None or Dead, or by CorrectRemote and
		/// InterruptWithTurn; while set, Enqueue only queues.
		/// </summary>
		private bool _currentActionActive;

		protected RemoteMapObject(long objectId, Point location, MapDirection direction)
			: base(objectId, location, direction)
			{
			FinalLocation = location;
			FinalDirection = direction;
			}

		/// <summary>
		/// Where the object stands after every queued step has played, not where it is drawn now;
		/// incoming movement is checked against it.
		/// </summary>
		public Point FinalLocation { get; private set; }

		public MapDirection FinalDirection { get; private set; }

		protected void ApplyRemoteMovement(
			ObjectMovementMessage movement,
			long timestamp,
			bool useRunningAnimation = true)
			{
			var destination = new Point(movement.X, movement.Y);
			// A distance of 255 bypasses the queue entirely and snaps the object to the message
			// position.
			if (movement.Distance == 255)
				{
				CorrectRemote(destination, movement.Direction, timestamp);
				return;
				}

			var offset = MovementRules.GetOffset(movement.Direction);
			// Steps back from the destination along the direction to find where the move began.
			// With an offset of (1,0), destination (10,5) and distance 2, the origin is (8,5); a
			// push counts the distance negatively, giving (12,5).
			var traveled = movement.Pushed ? -movement.Distance : movement.Distance;
			var origin = new Point(destination.X - offset.X * traveled, destination.Y - offset.Y * traveled);
			// If that origin differs from FinalLocation, the queue is discarded and the object
			// snapped to the origin before this step is queued.
			ReconcileRemoteLocation(origin, movement.Direction, timestamp);
			// Zero distance is a turn in place at the destination.
			if (movement.Distance == 0)
				{
				QueueTurn(destination, movement.Direction, timestamp);
				return;
				}

			// With running animations off, the distance passed is 1, so QueueMovement picks
			// Walking.
			QueueMovement(
				destination,
				movement.Direction,
				useRunningAnimation ? movement.Distance : (byte)1,
				timestamp,
				movement.Pushed);
			}

		protected void ReconcileRemoteLocation(
			Point location,
			MapDirection direction,
			long timestamp)
			{
			// Matching locations leave the queue untouched, so back-to-back moves keep animating.
			if (location != FinalLocation)
				CorrectRemote(location, direction, timestamp);
			}

		/// <summary>
		/// Only updates FinalLocation; a following Queue call that uses FinalLocation carries it
		/// into the step, and StartNext snaps the drawn position if it differs.
		/// </summary>
		protected void SetRemoteActionLocation(ObjectCombatActionMessage message)
			=> FinalLocation = new Point(message.ObjectLocation.X, message.ObjectLocation.Y);

		protected void QueueTurn(MapDirection direction, long timestamp)
			=> QueueTurn(FinalLocation, direction, timestamp);

		protected void QueueTurn(Point location, MapDirection direction, long timestamp)
			{
			FinalLocation = location;
			FinalDirection = direction;
			Enqueue(new RemotePresentationAction(
				MapObjectAction.Standing,
				location,
				direction,
				CombatElement.None), timestamp);
			}

		protected void QueueMovement(
			Point destination,
			MapDirection direction,
			byte distance,
			long timestamp,
			bool pushed = false)
			{
			FinalLocation = destination;
			FinalDirection = direction;
			// Pushed wins over distance; otherwise a distance of 2 or more runs and 1 walks.
			Enqueue(new RemotePresentationAction(
				pushed
					? MapObjectAction.Pushed
					: distance >= 2
						? MapObjectAction.Running
						: MapObjectAction.Walking,
				destination,
				direction,
				CombatElement.None), timestamp);
			}

		protected void QueueAttack(
			MapDirection direction,
			CombatElement element,
			MagicType magic,
			long timestamp)
			=> QueueAttack(FinalLocation, direction, element, magic, timestamp);

		protected void QueueAttack(
			Point location,
			MapDirection direction,
			long timestamp)
			=> QueueAttack(location, direction, CombatElement.None, MagicType.None, timestamp);

		protected void QueueAttack(
			Point location,
			MapDirection direction,
			CombatElement element,
			MagicType magic,
			long timestamp)
			{
			FinalLocation = location;
			FinalDirection = direction;
			Enqueue(new RemotePresentationAction(
				MapObjectAction.Attacking,
				location,
				direction,
				element,
				magic), timestamp);
			}

		protected void QueueMining(
			Point location,
			MapDirection direction,
			int toolShape,
			long timestamp)
			{
			FinalLocation = location;
			FinalDirection = direction;
			Enqueue(new RemotePresentationAction(
				MapObjectAction.Attacking,
				location,
				direction,
				CombatElement.None,
				ToolShape: toolShape), timestamp);
			}

		protected void QueueMagicCast(MagicType magic, MapDirection direction, long timestamp)
			{
			// None is rejected with ArgumentOutOfRangeException before any state changes.
			if (magic == MagicType.None)
				throw new ArgumentOutOfRangeException(nameof(magic));

			// Casting, QueuePresentation and QueueStruck play in place, so only the direction is
			// recorded and FinalLocation is reused.
			FinalDirection = direction;
			Enqueue(new RemotePresentationAction(
				MapObjectAction.Casting,
				FinalLocation,
				direction,
				CombatElement.None,
				magic), timestamp);
			}

		protected void QueuePresentation(
			MapObjectAction action,
			MapDirection direction,
			long timestamp)
			{
			FinalDirection = direction;
			Enqueue(new RemotePresentationAction(
				action,
				FinalLocation,
				direction,
				CombatElement.None), timestamp);
			}

		protected void QueueStruck(
			MapDirection direction,
			CombatElement element,
			long timestamp)
			{
			FinalDirection = direction;
			Enqueue(new RemotePresentationAction(
				MapObjectAction.Struck,
				FinalLocation,
				direction,
				element), timestamp);
			}

		protected void CorrectRemote(Point location, MapDirection direction, long timestamp)
			{
			// Discarding the queue means nothing planned from the old position plays after the
			// snap.
			_pendingActions.Clear();
			_currentActionActive = false;
			FinalLocation = location;
			FinalDirection = direction;
			Correct(location, direction, timestamp);
			}

		protected void InterruptWithTurn(MapDirection direction, long timestamp)
			{
			// Unlike CorrectRemote, FinalLocation is kept; only the heading changes.
			_pendingActions.Clear();
			_currentActionActive = false;
			FinalDirection = direction;
			BeginTurn(direction, timestamp);
			}

		/// <summary>
		/// Subclasses can override this to use Magic, HitElement or ToolShape, which this default
		/// ignores.
		/// </summary>
		protected virtual void BeginRemotePresentation(
			RemotePresentationAction presentation,
			long timestamp)
			=> BeginPresentation(presentation.Action, presentation.Direction, timestamp);

		public override bool Update(ClientFrameTime frameTime, bool smoothMovement)
			{
			var timestamp = frameTime.Timestamp;
			var changed = false;
			// Clears a stale flag when the presentation has already ended, so the queue can
			// advance on this frame.
			if (_currentActionActive && Action == MapObjectAction.None)
				_currentActionActive = false;

			if (!_currentActionActive
				&& Action == MapObjectAction.None
				&& _pendingActions.Count != 0)
				{
				StartNext(timestamp);
				changed = true;
				}

			var previousAction = Action;
			// With more than one step still waiting, playback runs at double speed to catch up;
			// pushes keep normal speed.
			var speedMultiplier = _pendingActions.Count > 1
				&& Action != MapObjectAction.Pushed
				? 2.0
				: 1.0;
			changed |= UpdatePresentation(frameTime, smoothMovement, speedMultiplier);

			// Reacts only when this frame's update moved Action to None or Dead.
			if (_currentActionActive
				&& previousAction != Action
				&& Action is MapObjectAction.None or MapObjectAction.Dead)
				{
				_currentActionActive = false;
				// Death discards everything queued behind it.
				if (Action == MapObjectAction.Dead)
					_pendingActions.Clear();
				else if (_pendingActions.Count != 0)
					{
					StartNext(timestamp);
					changed = true;
					}
				}

			return changed;
			}

		private void Enqueue(RemotePresentationAction action, long timestamp)
			{
			_pendingActions.Enqueue(action);
			// Starting at once when idle saves waiting for the next Update to pick the step up.
			if (!_currentActionActive && Action == MapObjectAction.None)
				StartNext(timestamp);
			}

		private void StartNext(long timestamp)
			{
			// Callers check that the queue is non-empty, since Dequeue throws on an empty queue.
			var presentation = _pendingActions.Dequeue();
			_currentActionActive = true;
			switch (presentation.Action)
				{
				case MapObjectAction.Standing:
					// A Standing step at a different tile is applied as a snap rather than a turn.
					if (presentation.Location != Location)
						Correct(presentation.Location, presentation.Direction, timestamp);
					else
						BeginTurn(presentation.Direction, timestamp);
					break;
				case MapObjectAction.Walking:
					// Walking and pushes move one tile, running two.
					BeginMovement(presentation.Location, presentation.Direction, 1, timestamp);
					break;
				case MapObjectAction.Pushed:
					BeginMovement(presentation.Location, presentation.Direction, 1, timestamp, pushed: true);
					break;
				case MapObjectAction.Running:
					BeginMovement(presentation.Location, presentation.Direction, 2, timestamp);
					break;
				case MapObjectAction.Harvesting:
				case MapObjectAction.Attacking:
				case MapObjectAction.RangedAttacking:
				case MapObjectAction.Appearing:
				case MapObjectAction.Disappearing:
				case MapObjectAction.Sitting:
				case MapObjectAction.Casting:
				case MapObjectAction.Struck:
				case MapObjectAction.Dying:
				case MapObjectAction.Dead:
				case MapObjectAction.Reviving:
					// Snaps to the recorded location first so the action plays where the server
					// placed it.
					if (presentation.Location != Location)
						Correct(presentation.Location, presentation.Direction, timestamp);
					BeginRemotePresentation(presentation, timestamp);
					break;
				default:
					// Any action not listed, including None, throws.
					throw new ArgumentOutOfRangeException("action");
				}
			}
		}
	}
