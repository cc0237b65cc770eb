/*
 * Streams nearby smoke parcels to each online player on a 200 ms cycle, and separately sends a
 * debug view to players who toggled it on. At the start of each interval, OnReplicationSliceTick
 * takes a snapshot of the players, sets one per-player parcel cap from the bandwidth budget, and
 * spreads the players' preparation across the interval's ticks. A player's PendingSend then moves
 * through two queues. In preparingSends its queried candidates are filtered one slice per tick,
 * and in pendingSends its packet parts are written a few per tick, so no single tick does all the
 * work. sessionsByPlayer and pendingByPlayer keep per-player state until that player disconnects.
 */
using System;
using System.Collections.Generic;
using RealSmoke.Config;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RealSmoke;

public sealed class SmokeParcelReplicationService
{
   public const int CadenceMilliseconds = 200;
   public const float IntervalSeconds = CadenceMilliseconds / 1000f;
   /// <summary>
   /// These are per-tick work limits. One pending filters at most this many candidates per tick,
   /// and at most MaximumPartsPerSlice packet parts are sent per tick across all players.
   /// </summary>
   private const int MaximumSelectionCandidatesPerSlice = 1024;
   private const int MaximumPartsPerSlice = 2;
   /// <summary>
   /// Bytes per parcel record, used to turn the configured megabit rate into records per interval.
   /// </summary>
   private const int ReplicationRecordLength = 40;

   private readonly ICoreServerAPI serverApi;
   private readonly SmokeController smokeController;
   private readonly IServerNetworkChannel channel;
   private int parcelCapThisInterval;
   private readonly Dictionary<string, SmokeParcelServerSession> sessionsByPlayer = [];
   private readonly Dictionary<string, int> debugRadiusByPlayer = [];
   private readonly List<SmokeParcelHandle> parcels = [];
   private readonly List<SmokeParcelState> debugStates = [];
   private readonly SmokeParcelNearestSelector nearestSelector = new();
   private readonly SmokeParcelPacketWriter packetWriter = new(32768);
   private readonly SmokeParcelReplicationBatch packetType = new();
   private readonly Dictionary<string, PendingSend> pendingByPlayer = [];
   private readonly Queue<PendingSend> preparingSends = new();
   private readonly Queue<PendingSend> pendingSends = new();
   /// <summary>
   /// The schedule starts due, so the first slice tick opens an interval.
   /// </summary>
   private readonly IntervalRoundRobin schedule = new IntervalRoundRobin(IntervalSeconds);
   private readonly List<IServerPlayer> scheduledPlayers = [];
   private readonly List<int> interestCounts = [];

   public SmokeParcelReplicationService(ICoreServerAPI serverApi, SmokeController smokeController,
      IServerNetworkChannel channel)
   {
      this.serverApi = serverApi;
      this.smokeController = smokeController;
      this.channel = channel;
      serverApi.Event.RegisterGameTickListener(OnDebugTick, CadenceMilliseconds);
      serverApi.Event.PlayerDisconnect += player =>
      {
         // Once the pending entry is removed, any PendingSend still queued for this player fails
         // its identity check and drops out of both queues.
         sessionsByPlayer.Remove(player.PlayerUID);
         pendingByPlayer.Remove(player.PlayerUID);
      };
   }

   public bool ToggleDebug(IServerPlayer player, int radius)
   {
      // Returns the new state: false when debug was on and is now off, and true when it is turned
      // on, which also sends a first view straight away.
      if (debugRadiusByPlayer.Remove(player.PlayerUID))
      {
         channel.SendPacket(new SmokeParcelDebugBatch { Enabled = false }, player);
         return false;
      }

      debugRadiusByPlayer.Add(player.PlayerUID, radius);
      SendDebug(player, radius);
      return true;
   }

   private void OnDebugTick(float elapsedSeconds)
   {
      foreach (var player in serverApi.World.AllOnlinePlayers)
      {
         if (player is IServerPlayer serverPlayer &&
             serverPlayer.Entity != null &&
             debugRadiusByPlayer.TryGetValue(serverPlayer.PlayerUID, out var radius))
         {
            SendDebug(serverPlayer, radius);
         }
      }
   }

   /// <summary>Advance replication by the tick time owned here, without a worker thread.</summary>
   public void OnReplicationSliceTick(float elapsedSeconds)
   {
      if (schedule.IsIntervalDue)
      {
         scheduledPlayers.Clear();
         if (RealSmokeConfig.Instance.Enabled)
         {
            foreach (var player in serverApi.World.AllOnlinePlayers)
               if (player is IServerPlayer serverPlayer)
                  scheduledPlayers.Add(serverPlayer);
         }

         // A disabled config still begins an interval, with no players, so queued work keeps
         // draining but nothing new is prepared.
         schedule.BeginInterval(scheduledPlayers.Count);
         parcelCapThisInterval = ShareBandwidthAmongScheduledPlayers();
      }

      int first = schedule.ServedCount;
      // Advance returns how many more scheduled players are due by elapsed time, clamped to the
      // snapshot's count, so the indices stay inside scheduledPlayers. With four players and 0.05
      // s ticks, this is roughly one player per tick.
      int dueCount = schedule.Advance(elapsedSeconds);
      for (int playerIndex = first; playerIndex < first + dueCount; playerIndex++)
      {
         var player = scheduledPlayers[playerIndex];
         if (player.Entity != null && player.ConnectionState == EnumClientState.Playing)
            PrepareReplication(player);
      }

      // Parts are sent before preparation advances, so a pending that finishes preparing in this
      // tick sends its first part on a later tick.
      SendPendingParts();
      AdvancePreparation();
   }

   private int ShareBandwidthAmongScheduledPlayers()
   {
      interestCounts.Clear();
      foreach (var player in scheduledPlayers)
      {
         // A player with no session yet has unknown demand and is counted as unbounded, so it
         // ranks as wanting more than any share.
         interestCounts.Add(sessionsByPlayer.TryGetValue(player.PlayerUID, out var session)
            ? session.InterestCount
            : int.MaxValue);
      }

      int recordBudget = SmokeParcelBandwidthBudget.RecordsPerInterval(
         RealSmokeConfig.Instance.MaxBandwidthMegabitsPerSecond,
         IntervalSeconds,
         ReplicationRecordLength);
      // Example: 1 Mbit/s gives 125000 × 0.2 / 40 = 625 records. With demands of 100, unknown and
      // unknown, the small player takes 100 and the cap comes to 525 / 2 = 262. A zero rate gives
      // a cap of 0, which SortNearestFirst treats as no trimming.
      return SmokeParcelBandwidthBudget.FairShareCap(interestCounts, recordBudget);
   }

   private void SendDebug(IServerPlayer player, int radius)
   {
      smokeController.CopyParcelsInRange(player.Entity.Pos.XYZ, radius, radius, parcels, debugStates);
      var records = new List<SmokeParcelDebugRecord>(debugStates.Count);
      foreach (var state in debugStates)
      {
         records.Add(new SmokeParcelDebugRecord
         {
            PositionX = state.Position.X,
            PositionY = state.Position.Y,
            PositionZ = state.Position.Z,
            VelocityX = state.Velocity.X,
            VelocityY = state.Velocity.Y,
            VelocityZ = state.Velocity.Z,
            Amount = state.Amount
         });
      }

      channel.SendPacket(new SmokeParcelDebugBatch { Enabled = true, Records = records }, player);
   }

   private void PrepareReplication(IServerPlayer player)
   {
      if (!pendingByPlayer.TryGetValue(player.PlayerUID, out var pending))
      {
         pending = new PendingSend();
         pendingByPlayer.Add(player.PlayerUID, pending);
      }

      // One PendingSend is reused per player. While it is still being prepared or sent, a newly
      // due turn is skipped rather than queuing it twice.
      if (pending.IsPreparing || pending.IsQueued)
         return;

      if (!sessionsByPlayer.TryGetValue(player.PlayerUID, out var session))
      {
         session = new SmokeParcelServerSession();
         sessionsByPlayer.Add(player.PlayerUID, session);
      }

      int interestRadius = RealSmokeConfig.Instance.MaxSmokeDistanceToPlayer;
      float queryDistance = (float)SmokeParcelInterest.QueryDistance(interestRadius);
      var position = player.Entity.Pos;
      // Candidates are read back from pending.Candidates in later slices. The centre, radius and
      // cap are captured here, so every slice works from this snapshot.
      smokeController.QueryParcels(position.XYZ, queryDistance, queryDistance, pending.Candidates);

      pending.Parcels.Clear();
      pending.Sources.Clear();
      pending.Player = player;
      pending.Session = session;
      pending.CenterX = position.X;
      pending.CenterY = position.Y;
      pending.CenterZ = position.Z;
      pending.InterestRadius = interestRadius;
      pending.ParcelCap = parcelCapThisInterval;
      pending.NextCandidate = 0;
      pending.IsPreparing = true;
      preparingSends.Enqueue(pending);
   }

   private void AdvancePreparation()
   {
      if (preparingSends.Count == 0)
         return;

      var pending = preparingSends.Dequeue();
      // A pending that was replaced through a disconnect and reconnect, or whose player is no
      // longer playing, is dropped and its flag cleared.
      if (!pendingByPlayer.TryGetValue(pending.Player.PlayerUID, out var current) || current != pending ||
          pending.Player.Entity == null || pending.Player.ConnectionState != EnumClientState.Playing)
      {
         pending.IsPreparing = false;
         return;
      }

      int end = Math.Min(pending.Candidates.Count, pending.NextCandidate + MaximumSelectionCandidatesPerSlice);
      while (pending.NextCandidate < end)
      {
         var parcelHandle = pending.Candidates[pending.NextCandidate];
         if (smokeController.TryGetReplicationSource(parcelHandle, out var source) &&
             pending.Session.IsInterested(parcelHandle, in source, pending.CenterX, pending.CenterY,
                pending.CenterZ, pending.InterestRadius))
         {
            pending.Parcels.Add(parcelHandle);
            pending.Sources.Add(source);
         }

         pending.NextCandidate++;
      }

      // An unfinished pending goes to the back of the queue, so several players' filtering takes
      // turns, one slice per tick.
      if (pending.NextCandidate < pending.Candidates.Count)
      {
         preparingSends.Enqueue(pending);
         return;
      }

      pending.IsPreparing = false;
      // The full interested count, taken before the cap trims the list, becomes this player's
      // demand in the next interval's fair share.
      pending.Session.InterestCount = pending.Parcels.Count;
      nearestSelector.SortNearestFirst(pending.Parcels, pending.Sources, pending.CenterX, pending.CenterY,
         pending.CenterZ, pending.ParcelCap);
      // When the session's BeginRevision returns false, nothing is queued for this turn.
      if (!pending.Session.BeginRevision(pending.Parcels, pending.InterestRadius))
         return;

      pending.Revision = pending.Session.Revision;
      pending.PartCount = packetWriter.PartCount(pending.Parcels, pending.Sources);
      pending.NextPart = 0;
      pending.IsQueued = true;
      pendingSends.Enqueue(pending);
   }

   private void SendPendingParts()
   {
      for (int serviced = 0; serviced < MaximumPartsPerSlice && pendingSends.Count > 0; serviced++)
      {
         var pending = pendingSends.Dequeue();
         if (!pendingByPlayer.TryGetValue(pending.Player.PlayerUID, out var current) || current != pending ||
             pending.Player.Entity == null || pending.Player.ConnectionState != EnumClientState.Playing)
         {
            pending.IsQueued = false;
            continue;
         }

         byte[] packet = packetWriter.WritePart(pending.Revision, pending.InterestRadius, pending.Parcels,
            pending.Sources, pending.NextPart);
         channel.SendPacket(packetType, packet, pending.Player);
         pending.NextPart++;
         // A pending with parts left goes to the back of the queue, so players' parts interleave.
         // After the last part its IsQueued flag clears, which lets the player be prepared again.
         if (pending.NextPart == pending.PartCount)
            pending.IsQueued = false;
         else
            pendingSends.Enqueue(pending);
      }
   }

   /// <summary>
   /// A reusable per-player work item. Candidates holds the raw query result, while Parcels and
   /// Sources are parallel filtered lists kept index-aligned for sorting and writing. IsPreparing
   /// and IsQueued mark whether it is in preparingSends or pendingSends.
   /// </summary>
   private sealed class PendingSend
   {
      public readonly List<SmokeParcelHandle> Parcels = [];
      public readonly List<SmokeParcelHandle> Candidates = [];
      public readonly List<SmokeParcelReplicationSource> Sources = [];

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
   }
}
