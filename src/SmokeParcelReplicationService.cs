/*
 * Streams smoke parcels near each online player in three stages run from every slice tick. Players
 * are spread across a 0.2-second interval, and each due player gets a candidate query. Candidates
 * are filtered through the player's session in chunks, then sorted nearest-first under a bandwidth
 * cap. The result is sent as parts, a few per tick. One PendingSend per player carries the work
 * between stages, and a separate timer resends debug snapshots to players who switched them on.
 */
using System;
using System.Collections.Generic;
using RealSmoke.Config;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace RealSmoke {
public sealed class SmokeParcelReplicationService {
	public const int IntervalMilliseconds = 200;
	public const float IntervalSeconds = 0.2f;
	/// <summary>
	/// Candidates checked per AdvancePreparation call, so a query returning 3000 parcels takes
	/// three ticks (1024, 1024, 952).
	/// </summary>
	private const int MaximumSelectionCandidatesPerSlice = 1024;
	/// <summary>
	/// Part sends per tick across all players; stale entries that are dropped also use up one of
	/// the two.
	/// </summary>
	private const int MaximumPartsPerSlice = 2;
	private readonly ICoreServerAPI serverApi;
	private readonly SmokeController smokeController;
	private readonly Dictionary<string, SmokeParcelServerSession> sessionsByPlayer = new Dictionary<string, SmokeParcelServerSession>();
	private readonly Dictionary<string, int> debugRadiusByPlayer = new Dictionary<string, int>();
	private readonly List<SmokeParcelHandle> parcels = new List<SmokeParcelHandle>();
	private readonly List<SmokeParcelState> debugStates = new List<SmokeParcelState>();
	private readonly SmokeParcelNearestSelector nearestSelector = new SmokeParcelNearestSelector();
	private readonly SmokeParcelPacketWriter packetWriter = new SmokeParcelPacketWriter(SmokeParcelPacketWriter.DefaultPartRecordByteBudget);
	private readonly SmokeParcelReplicationBatch packetType = new SmokeParcelReplicationBatch();
	private readonly IServerNetworkChannel channel;
	/// <summary>
	/// One reused PendingSend per player UID; replacing or removing it makes queued copies fail the
	/// ReferenceEquals check and be dropped.
	/// </summary>
	private readonly Dictionary<string, PendingSend> pendingByPlayer = new Dictionary<string, PendingSend>();
	private readonly Queue<PendingSend> preparingSends = new Queue<PendingSend>();
	private readonly Queue<PendingSend> pendingSends = new Queue<PendingSend>();
	private readonly IntervalRoundRobin schedule = new IntervalRoundRobin(IntervalSeconds);
	private readonly List<IServerPlayer> scheduledPlayers = new List<IServerPlayer>();
	// Parallel to scheduledPlayers.
	private readonly List<int> interestCounts = new List<int>();
	/// <summary>
	/// Set at each interval start and copied into a PendingSend when its preparation starts, so
	/// work in flight keeps the cap it began with.
	/// </summary>
	private int parcelCapThisInterval;

	public SmokeParcelReplicationService(ICoreServerAPI serverApi, SmokeController smokeController, IServerNetworkChannel channel) {
		this.serverApi = serverApi;
		this.smokeController = smokeController;
		this.channel = channel;
		serverApi.Event.RegisterGameTickListener(OnDebugTick, IntervalMilliseconds);
		// Entries already sitting in either queue are discarded later, because their UID lookup
		// now fails.
		serverApi.Event.PlayerDisconnect += player => {
			sessionsByPlayer.Remove(player.PlayerUID);
			pendingByPlayer.Remove(player.PlayerUID);
		};
	}

	public bool ToggleDebug(IServerPlayer player, int radius) {
		// A successful Remove means debug was on: it is switched off and the client is told; the
		// return value is the new state.
		if (debugRadiusByPlayer.Remove(player.PlayerUID)) {
			channel.SendPacket(new SmokeParcelDebugBatch { Enabled = false }, player);
			return false;
		}
		debugRadiusByPlayer.Add(player.PlayerUID, radius);
		SendDebug(player, radius);
		return true;
	}

	private void OnDebugTick(float elapsedSeconds) {
		foreach (var player in serverApi.World.AllOnlinePlayers) {
			// Players without an entity are skipped, since SendDebug reads Entity.Pos.
			if (player is IServerPlayer serverPlayer && player.Entity != null && debugRadiusByPlayer.TryGetValue(player.PlayerUID, out int radius)) {
				SendDebug(serverPlayer, radius);
			}
		}
	}

	public void OnReplicationSliceTick(float elapsedSeconds) {
		// The player list is rebuilt only at an interval start; with the config disabled it is
		// empty, so no new work starts, but queued preparation and sends still drain below.
		if (schedule.IsIntervalDue) {
			scheduledPlayers.Clear();
			if (RealSmokeConfig.Instance.Enabled) {
				foreach (var player in serverApi.World.AllOnlinePlayers) {
					if (player is IServerPlayer serverPlayer) {
						scheduledPlayers.Add(serverPlayer);
					}
				}
			}
			schedule.BeginInterval(scheduledPlayers.Count);
			parcelCapThisInterval = ShareBandwidthAmongScheduledPlayers();
		}

		// Read before Advance raises ServedCount; the newly due slots are firstSlot onward, e.g.
		// 10 players after 0.05 s gives slots 0 and 1.
		int firstSlot = schedule.ServedCount;
		int due = schedule.Advance(elapsedSeconds);
		for (int slot = firstSlot; slot < firstSlot + due; slot++) {
			var player = scheduledPlayers[slot];
			// Players still connecting are skipped for this interval, not retried later in it.
			if (player.Entity != null && player.ConnectionState == EnumClientState.Playing) {
				PrepareReplication(player);
			}
		}
		// Parts queued earlier go out first; a send whose preparation finishes in
		// AdvancePreparation below waits for the next tick.
		SendPendingParts();
		AdvancePreparation();
	}

	// Every player is budgeted against the interest counts of all scheduled players;
	// players without a session yet count as unbounded.
	private int ShareBandwidthAmongScheduledPlayers() {
		interestCounts.Clear();
		foreach (var player in scheduledPlayers) {
			interestCounts.Add(sessionsByPlayer.TryGetValue(player.PlayerUID, out var session)
				? session.InterestCount
				: int.MaxValue);
		}
		int recordBudget = SmokeParcelBandwidthBudget.RecordsPerInterval(
			RealSmokeConfig.Instance.MaxBandwidthMegabitsPerSecond, IntervalSeconds, SmokeParcelRecordCodec.RecordLength);
		// One cap for the whole interval, applied to every player prepared in it.
		return SmokeParcelBandwidthBudget.FairShareCap(interestCounts, recordBudget);
	}

	private void SendDebug(IServerPlayer player, int radius) {
		// Reuses the shared parcels and debugStates lists as scratch; a fresh record list is built
		// because the packet keeps it.
		smokeController.CopyParcelsInRange(player.Entity.Pos.XYZ, radius, radius, parcels, debugStates);
		var records = new List<SmokeParcelDebugRecord>(debugStates.Count);
		foreach (var state in debugStates) {
			records.Add(new SmokeParcelDebugRecord {
				PositionX = state.Position.X, PositionY = state.Position.Y, PositionZ = state.Position.Z,
				VelocityX = state.Velocity.X, VelocityY = state.Velocity.Y, VelocityZ = state.Velocity.Z,
				Amount = state.Amount,
			});
		}
		channel.SendPacket(new SmokeParcelDebugBatch { Enabled = true, Records = records }, player);
	}

	// Candidate work stays bounded, but a full candidate query is carried across
	// multiple interest slices before reliable sends are prepared.
	private void PrepareReplication(IServerPlayer player) {
		if (!pendingByPlayer.TryGetValue(player.PlayerUID, out var pending)) {
			pending = new PendingSend();
			pendingByPlayer.Add(player.PlayerUID, pending);
		}
		// A player whose previous query is still being filtered or sent gets no new query this
		// interval.
		if (pending.IsPreparing || pending.IsQueued) {
			return;
		}
		// The session persists across intervals so BeginRevision can compare against what was sent
		// before.
		if (!sessionsByPlayer.TryGetValue(player.PlayerUID, out var session)) {
			session = new SmokeParcelServerSession();
			sessionsByPlayer.Add(player.PlayerUID, session);
		}
		int radius = RealSmokeConfig.Instance.MaxSmokeDistanceToPlayer;
		float queryRadius = (float) SmokeParcelInterest.QueryDistance(radius);
		var playerPos = player.Entity.Pos;
		// Position is captured here so filtering and sorting over later ticks use one fixed centre
		// while the player moves.
		smokeController.QueryParcels(playerPos.XYZ, queryRadius, queryRadius, pending.Candidates);
		pending.Parcels.Clear();
		pending.Sources.Clear();
		pending.Player = player;
		pending.Session = session;
		pending.CenterX = playerPos.X;
		pending.CenterY = playerPos.Y;
		pending.CenterZ = playerPos.Z;
		pending.InterestRadius = radius;
		pending.ParcelCap = parcelCapThisInterval;
		pending.NextCandidate = 0;
		pending.IsPreparing = true;
		preparingSends.Enqueue(pending);
	}

	private void AdvancePreparation() {
		if (preparingSends.Count == 0) {
			return;
		}
		var pending = preparingSends.Dequeue();
		// Dropped when the player's entry was replaced or removed, or the player left play;
		// clearing the flag lets a later PrepareReplication start again.
		if (!pendingByPlayer.TryGetValue(pending.Player.PlayerUID, out var active) || !ReferenceEquals(active, pending)
				|| pending.Player.Entity == null || pending.Player.ConnectionState != EnumClientState.Playing) {
			pending.IsPreparing = false;
			return;
		}

		int end = Math.Min(pending.Candidates.Count, pending.NextCandidate + MaximumSelectionCandidatesPerSlice);
		for (; pending.NextCandidate < end; pending.NextCandidate++) {
			var parcel = pending.Candidates[pending.NextCandidate];
			// Parcels without a replication source are skipped.
			if (smokeController.TryGetReplicationSource(parcel, out var source)
					&& pending.Session.IsInterested(parcel, in source,
						pending.CenterX, pending.CenterY, pending.CenterZ, pending.InterestRadius)) {
				pending.Parcels.Add(parcel);
				pending.Sources.Add(source);
			}
		}
		if (pending.NextCandidate < pending.Candidates.Count) {
			// Re-enqueued at the tail so several players' filtering interleaves one chunk per
			// tick.
			preparingSends.Enqueue(pending);
			return;
		}

		pending.IsPreparing = false;
		// Remember the uncapped interest count.
		pending.Session.InterestCount = pending.Parcels.Count;
		nearestSelector.SortNearestFirst(
			pending.Parcels, pending.Sources,
			pending.CenterX, pending.CenterY, pending.CenterZ,
			pending.ParcelCap);
		// When no new revision begins, nothing is queued and both flags are clear, so the player
		// is queried again next interval.
		if (!pending.Session.BeginRevision(pending.Parcels, pending.InterestRadius)) {
			return;
		}
		// Snapshotted so every part of this send carries the same revision; Parcels and Sources
		// stay fixed while IsQueued blocks re-preparation.
		pending.Revision = pending.Session.Revision;
		pending.PartCount = packetWriter.PartCount(pending.Parcels, pending.Sources);
		pending.NextPart = 0;
		pending.IsQueued = true;
		pendingSends.Enqueue(pending);
	}

	private void SendPendingParts() {
		for (int sent = 0; sent < MaximumPartsPerSlice && pendingSends.Count > 0; sent++) {
			var pending = pendingSends.Dequeue();
			if (!pendingByPlayer.TryGetValue(pending.Player.PlayerUID, out var active) || !ReferenceEquals(active, pending)
					|| pending.Player.Entity == null || pending.Player.ConnectionState != EnumClientState.Playing) {
				pending.IsQueued = false;
				continue;
			}
			byte[] data = packetWriter.WritePart(pending.Revision, pending.InterestRadius,
				pending.Parcels, pending.Sources, pending.NextPart);
			channel.SendPacket(packetType, data, pending.Player);
			pending.NextPart++;
			if (pending.NextPart == pending.PartCount) {
				pending.IsQueued = false;
			}
			else {
				// Unfinished sends go to the tail, so players take turns part by part.
				pendingSends.Enqueue(pending);
			}
		}
	}

	/// <summary>
	/// Per-player work record: IsPreparing means it sits in preparingSends, IsQueued means
	/// pendingSends; the two never hold at once.
	/// </summary>
	private sealed class PendingSend {
		public IServerPlayer Player;
		public SmokeParcelServerSession Session;
		public double CenterX;
		public double CenterY;
		public double CenterZ;
		public uint Revision;
		public int InterestRadius;
		public int ParcelCap;
		public int NextCandidate;
		public int PartCount;
		public int NextPart;
		public bool IsPreparing;
		public bool IsQueued;
		public readonly List<SmokeParcelHandle> Parcels = new List<SmokeParcelHandle>();
		public readonly List<SmokeParcelHandle> Candidates = new List<SmokeParcelHandle>();
		public readonly List<SmokeParcelReplicationSource> Sources = new List<SmokeParcelReplicationSource>();
	}
}
}
