/*
 * Receives replicated smoke parcel batches and turns them into sphere smoke particles and
 * occasional ember particles, spreading the work across ticks. On each tick the schedule picks one
 * of two jobs when either is due: decoding a pending revision into a fresh snapshot list, or
 * preparing the next spawn cycle. Decoding stages replicas into a second list and swaps it in only
 * when the store reports the revision complete, bracketed by the sphere system's begin and commit
 * revision calls. Preparation gathers in-range replicas from the snapshot and prunes spawn timers
 * of parcels the store no longer holds, and spawning then visits that gathered list in slices
 * across the cycle. A separate demand pass walks the snapshot over at least one second to scale
 * the spawn rate against the sphere pool limit.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using RealSmoke.Config;
using RealSmoke.Smoke;
using RealSmoke.Smoke.Simulation;

namespace RealSmoke;

public sealed class SmokeParcelParticleSpawner
{
  public const int SliceMilliseconds = 10;
  /// <summary>
  /// Per-tick caps on decoded records, preparation items and spawn visits, so a large snapshot is
  /// spread over several ticks rather than processed in one.
  /// </summary>
  const int MaximumDecodeRecordsPerTick = 1024;
  const int MaximumCyclePreparationItemsPerTick = 1024;
  const int MaximumSpawnVisitsPerTick = 2048;
  /// <summary>
  /// SpawnRate divides the client thickness setting by this, so a thickness of 5 gives a rate of 1
  /// and 10 gives 2.
  /// </summary>
  const float ThicknessAtDefaultSetting = 5f;
  /// <summary>
  /// The random factor 1 + (NextDouble - 0.5) * 0.30 lies in [0.85, 1.15), so an ember's
  /// temperature varies by up to 15 percent either way.
  /// </summary>
  const float EmberTemperatureVariance = 0.30f;
  const int MaximumEmberTemperature = 350;
  const int HighEmberTemperature = 250;
  const float EmberHueRange = 27f;
  const float EmberHueVariance = 12f;
  /// <summary>
  /// Mean ember quantity is -0.2 + 0.003 * (T - 250), so T = 250 gives -0.2 and T = 350 gives 0.1.
  /// </summary>
  const float EmberQuantityBase = -0.2f;
  const float EmberQuantityPerDegree = 0.003f;
  const float EmberQuantityVariance = 0.19f;
  const bool SortParcelsByDistance = false;
  const float DemandPassSeconds = 1f;
  const int MaximumDemandPlansPerTick = 512;

  readonly ICoreClientAPI clientApi;
  readonly SmokeParcelReplicaStore replicas = new();
  readonly List<SmokeParcelReplica> cycleReplicas = new();
  /// <summary>
  /// Double buffer: snapshotReplicas is read by preparation and the demand pass while
  /// nextSnapshotReplicas is staged, and the two are swapped when a revision completes.
  /// </summary>
  List<SmokeParcelReplica> snapshotReplicas = new();
  List<SmokeParcelReplica> nextSnapshotReplicas = new();
  /// <summary>
  /// Maps each handle to its index in nextSnapshotReplicas, so a handle repeated within one
  /// revision replaces its earlier entry instead of adding a second.
  /// </summary>
  readonly Dictionary<SmokeParcelHandle, int> nextSnapshotIndexByHandle = new();
  /// <summary>
  /// Per-parcel spawn timers survive across cycles and revisions; entries are dropped only during
  /// preparation, once the store no longer has the handle.
  /// </summary>
  readonly Dictionary<SmokeParcelHandle, float> spawnElapsedByParcel = new();
  readonly List<SmokeParcelHandle> expiredSpawnHandles = new();
  readonly Vec3d parcelPositionScratch = new();

  readonly float cycleSeconds;
  /// <summary>
  /// Reused for every parcel, so a plan's Count must not exceed MaximumSpheresPerTick.
  /// </summary>
  readonly SphereParticleSpawn[] batchRequests = new SphereParticleSpawn[SphereSmokeParticles.MaximumSpheresPerTick];
  /// <summary>
  /// Start position carried into the next cycle, so spawning resumes after the last visited parcel
  /// instead of always favouring the front of the list.
  /// </summary>
  int nextUnsortedReplicaIndex;
  int cycleStartIndex;
  int cycleVisited;
  float cycleElapsedSeconds;
  /// <summary>
  /// Seconds credited to each parcel's spawn timer per visit, set from the time between cycle
  /// starts and clamped by the schedule.
  /// </summary>
  float cycleStepSeconds;
  float secondsSinceRoundStart;
  bool isGatheringDone;
  /// <summary>
  /// Multiplier on the spawn rate from the last finished demand pass; it stays 1 until the first
  /// pass completes.
  /// </summary>
  float spawnShare = 1f;
  /// <summary>
  /// Accumulates planned spheres for the current demand pass; null between passes so the next pass
  /// starts with the spawn rate in effect then.
  /// </summary>
  SphereParticleEstimate? demandPass;
  int demandPassIndex;
  float demandPassElapsedSeconds;
  uint stagingRevision;
  bool isStagingRevision;
  /// <summary>
  /// Remembered so the schedule can alternate when decoding and preparation are both due; a None
  /// pass never overwrites it.
  /// </summary>
  SmokeParcelSpawnerPass lastPass = SmokeParcelSpawnerPass.None;
  /// <summary>
  /// StageReplica is called back by the store and takes no sphere system parameter, so the system
  /// fetched this tick is kept here for it.
  /// </summary>
  SphereParticleSystem? publishingSpheres;
  /// <summary>
  /// Cursor over spawnElapsedByParcel that can pause between ticks; stale handles are collected and
  /// removed only after it is exhausted.
  /// </summary>
  Dictionary<SmokeParcelHandle, float>.Enumerator expiredSpawnCursor;
  uint preparingRevision;
  bool isPreparingCycle;
  int preparationIndex;
  /// <summary>
  /// Camera position and render range are frozen at cycle start so a preparation spanning several
  /// ticks tests every replica against the same sphere.
  /// </summary>
  double preparationCameraX;
  double preparationCameraY;
  double preparationCameraZ;
  float preparationRenderRange;

  public int ReplicaCount => replicas.Count;

  public SmokeParcelParticleSpawner(ICoreClientAPI clientApi, float cycleSeconds)
  {
    this.clientApi = clientApi;
    this.cycleSeconds = cycleSeconds;
    // Starting with elapsed equal to the cycle length makes the very first tick treat a new cycle
    // as due.
    cycleElapsedSeconds = cycleSeconds;
    cycleStepSeconds = cycleSeconds;
  }

  public void OnReplicationReceived(SmokeParcelReplicationBatch batch)
  {
    // Only queues the batch; decoding happens gradually in OnTick.
    replicas.Queue(batch);
  }

  public void OnTick(float deltaTime)
  {
    // While paused no time is accumulated, so cycle and round timers do not jump on resume.
    if (clientApi.IsGamePaused)
      return;
    if (float.IsFinite(deltaTime) && deltaTime > 0f)
    {
      secondsSinceRoundStart += deltaTime;
    }
    var spheres = clientApi.ModLoader.GetModSystem<SphereParticleSystem>();
    publishingSpheres = spheres;
    var preparationDue = isPreparingCycle || cycleElapsedSeconds >= cycleSeconds;
    var pass = SmokeParcelSpawnerSchedule.ChoosePass(
      replicas.HasCompleteRevision,
      preparationDue,
      lastPass);
    if (pass is not SmokeParcelSpawnerPass.None)
    {
      lastPass = pass;
    }
    // Decoding runs before the enabled check, so snapshots keep following revisions even while
    // smoke is disabled or the sphere system is missing.
    if (pass is SmokeParcelSpawnerPass.Decode)
    {
      AdvanceRevisionDecode(spheres);
    }
    // Marking the cycle as due and dropping any preparation means a fresh cycle starts as soon as
    // spawning becomes possible again.
    if (!RealSmokeConfig.Instance.Enabled || spheres is null || spheres.LivePoolLimit is 0)
    {
      cycleElapsedSeconds = cycleSeconds;
      isPreparingCycle = false;
      return;
    }
    AdvanceDemandPass(spheres, deltaTime);

    // When preparation is due but the tick went to decoding, neither preparation nor spawning runs
    // this tick.
    if (preparationDue && pass is not SmokeParcelSpawnerPass.Preparation)
    {
      return;
    }
    // TryBeginCycle fails without a player camera, leaving the cycle due for a later tick.
    if (cycleElapsedSeconds >= cycleSeconds &&
        !isPreparingCycle &&
        !TryBeginCycle(spheres))
    {
      return;
    }
    // Preparation may span ticks; spawning waits until it returns true.
    if (isPreparingCycle && !ContinueCyclePreparation())
    {
      return;
    }
    // Elapsed time counts only once preparation is finished; since completion resets it to zero,
    // the completing tick's delta is added right away.
    if (float.IsFinite(deltaTime) && deltaTime > 0f)
    {
      cycleElapsedSeconds += deltaTime;
    }

    SpawnDueSlice(spheres);
  }

  void AdvanceDemandPass(SphereParticleSystem? spheres, float deltaTime)
  {
    var player = clientApi.World.Player?.Entity?.CameraPos;
    if (player is null)
    {
      return;
    }
    // spawnShare is applied after this estimate, so a pass plans at the base rate for the
    // thickness setting.
    demandPass ??= new SphereParticleEstimate(SpawnRate(), cycleSeconds);
    if (float.IsFinite(deltaTime) && deltaTime > 0f)
    {
      demandPassElapsedSeconds += deltaTime;
    }
    var total = snapshotReplicas.Count;
    // How many replicas to plan this tick follows from how far the pass is through
    // DemandPassSeconds relative to demandPassIndex, with MaximumDemandPlansPerTick passed as the
    // bound.
    var targetCompleted = IntervalSlicing.TargetCompleted(
      total,
      demandPassElapsedSeconds,
      DemandPassSeconds);
    var count = IntervalSlicing.BoundedDueCount(
      targetCompleted,
      demandPassIndex,
      MaximumDemandPlansPerTick);
    for (var processed = 0; processed < count && demandPassIndex < total; processed++)
    {
      var replica = snapshotReplicas[demandPassIndex++];
      // spheres is non-null here because OnTick returns earlier when it is null.
      if (SmokeParcelReplicaSelection.IsWithin(replica,
        player.X,
        player.Y,
        player.Z,
        spheres!.RenderRange))
      {
        demandPass.Add(SphereSmokeParticles.PlanSpheres(in replica));
      }
    }
    // A pass ends only when every replica has been visited and at least DemandPassSeconds have
    // passed, so even an empty snapshot waits a full second before spawnShare is recomputed.
    if (demandPassIndex < total || demandPassElapsedSeconds < DemandPassSeconds)
    {
      return;
    }
    spawnShare = SphereParticleBudget.ShareOfDemand(
      spheres!.LivePoolLimit,
      demandPass.LimitedAlive);
    demandPass = null;
    demandPassIndex = 0;
    demandPassElapsedSeconds = 0f;
  }

  void AdvanceRevisionDecode(SphereParticleSystem? spheres)
  {
    // A newer pending revision arriving mid-staging discards the partial staging and begins again
    // with cleared buffers and a new sphere revision.
    if (!isStagingRevision || stagingRevision != replicas.PendingRevision)
    {
      stagingRevision = replicas.PendingRevision;
      isStagingRevision = true;
      nextSnapshotReplicas.Clear();
      nextSnapshotIndexByHandle.Clear();
      spheres?.BeginParcelRevision();
    }
    // Decodes up to MaximumDecodeRecordsPerTick records through StageReplica; true means the whole
    // revision has been staged.
    if (!replicas.AdvancePending(MaximumDecodeRecordsPerTick, StageReplica))
    {
      return;
    }
    RealSmokeConfig.Instance.MaxSmokeDistanceToPlayer =
      (int)replicas.EffectiveDistance;
    (snapshotReplicas, nextSnapshotReplicas) =
      (nextSnapshotReplicas, snapshotReplicas);
    spheres?.CommitParcelRevision();
    isStagingRevision = false;
  }

  void StageReplica(SmokeParcelReplica replica)
  {
    if (nextSnapshotIndexByHandle.TryGetValue(replica.Handle, out var index))
    {
      // The replaced entry keeps its original index, so the order follows first appearance.
      nextSnapshotReplicas[index] = replica;
    }
    else
    {
      nextSnapshotIndexByHandle.Add(replica.Handle, nextSnapshotReplicas.Count);
      nextSnapshotReplicas.Add(replica);
    }
    // Every staged record is appended to the sphere system, including a repeated handle.
    publishingSpheres?.AppendParcel(in replica);
  }

  bool TryBeginCycle(SphereParticleSystem spheres)
  {
    var player = clientApi.World.Player?.Entity?.CameraPos;
    if (player is null)
      return false;
    preparationCameraX = player.X;
    preparationCameraY = player.Y;
    preparationCameraZ = player.Z;
    preparationRenderRange = spheres.RenderRange;
    // Recorded so a decode that swaps snapshots during preparation can be detected.
    preparingRevision = replicas.Revision;
    preparationIndex = 0;
    isGatheringDone = false;
    cycleReplicas.Clear();
    expiredSpawnHandles.Clear();
    expiredSpawnCursor = spawnElapsedByParcel.GetEnumerator();
    isPreparingCycle = true;
    return true;
  }

  bool ContinueCyclePreparation()
  {
    // Once the snapshot changes, preparationIndex no longer points into the list being walked, so
    // gathering stops with what was collected.
    if (preparingRevision != replicas.Revision)
      isGatheringDone = true;
    // Gathering and timer pruning share one budget per tick; for example, gathering 1000 replicas
    // leaves 24 items for the timer scan.
    var budget = MaximumCyclePreparationItemsPerTick;
    while (!isGatheringDone &&
           preparationIndex < snapshotReplicas.Count &&
           budget-- > 0)
    {
      var replica = snapshotReplicas[preparationIndex++];
      if (SmokeParcelReplicaSelection.IsWithin(replica,
        preparationCameraX,
        preparationCameraY,
        preparationCameraZ,
        preparationRenderRange))
        cycleReplicas.Add(replica);
    }
    if (preparationIndex >= snapshotReplicas.Count)
      isGatheringDone = true;
    if (!isGatheringDone)
      return false;
    // The budget is decremented before MoveNext is tried, so running out leaves it at -1 while a
    // cursor exhausted with budget to spare leaves it at 0 or more.
    while (budget-- > 0 && expiredSpawnCursor.MoveNext())
    {
      var handle = expiredSpawnCursor.Current.Key;
      if (!replicas.TryGet(handle, out _))
        expiredSpawnHandles.Add(handle);
    }
    // A negative budget means the scan may be unfinished, so the cursor resumes next tick.
    if (budget < 0)
      return false;
    foreach (var handle in expiredSpawnHandles)
      spawnElapsedByParcel.Remove(handle);
    isPreparingCycle = false;
    // For example, 3.5 seconds since the previous round credits 2 seconds per visit, while NaN
    // credits 0.
    cycleStepSeconds = SmokeParcelSpawnerSchedule.CreditedRoundSeconds(
      secondsSinceRoundStart);
    secondsSinceRoundStart = 0f;
    cycleElapsedSeconds = 0f;
    cycleVisited = 0;
    // Resumes from the carried index wrapped to the new list; for example, 7 with 5 parcels starts
    // at 2.
    cycleStartIndex = cycleReplicas.Count == 0
      ? 0
      : nextUnsortedReplicaIndex % cycleReplicas.Count;
    return true;
  }

  void SpawnDueSlice(SphereParticleSystem spheres)
  {
    var random = clientApi.World.Rand;
    var activeParcelCount = cycleReplicas.Count;
    var spawnRate = SpawnRate() * spawnShare;
    var targetCompleted = IntervalSlicing.TargetCompleted(
      activeParcelCount,
      cycleElapsedSeconds,
      cycleSeconds);
    var count = IntervalSlicing.BoundedDueCount(
      targetCompleted,
      cycleVisited,
      MaximumSpawnVisitsPerTick);
    for (var processed = 0; processed < count; processed++)
    {
      // Returns before counting the visit, so the parcel is retried on a later tick once the queue
      // has room.
      if (!spheres.HasQueueRoomFor(SphereSmokeParticles.MaximumSpheresPerTick))
        return;
      var parcelIndex = (cycleStartIndex + cycleVisited++) % activeParcelCount;
      nextUnsortedReplicaIndex = SmokeParcelReplicaSelection.NextStartIndex(
        parcelIndex, activeParcelCount);
      var replica = cycleReplicas[parcelIndex];
      // A parcel seen for the first time starts from InitialSpawnElapsed.
      if (!spawnElapsedByParcel.TryGetValue(replica.Handle, out var spawnElapsedSeconds))
        spawnElapsedSeconds = SphereSmokeParticles.InitialSpawnElapsed;
      var shouldSpawn = SphereSmokeParticles.ShouldSpawn(
        ref spawnElapsedSeconds, cycleStepSeconds, spawnRate);
      // Stored even when nothing spawns, so partial accumulation carries over to the next visit.
      spawnElapsedByParcel[replica.Handle] = spawnElapsedSeconds;
      if (!shouldSpawn)
        continue;
      if (!TrySpawnSpheres(spheres, replica, random))
      {
        // A rejected sphere spawn ends the rest of this cycle by marking every parcel visited.
        cycleVisited = activeParcelCount;
        return;
      }
      if (SphereSmokeParticles.ShouldSpawnEmbers(replica.IsSemiporous))
        SpawnEmbers(replica, random);
    }
  }

  /// <summary>
  /// For example, thickness 10 gives 2, which SpawnDueSlice then scales by spawnShare.
  /// </summary>
  static float SpawnRate() => RealSmokeClientConfig.Instance.ClientSmokeThickness / ThicknessAtDefaultSetting;

  /// <summary>
  /// All requests are built first so the largest radius is known, spawn sites are measured once
  /// around the parcel, and requests that cannot be placed are skipped; only a rejected Spawn
  /// returns false.
  /// </summary>
  bool TrySpawnSpheres(SphereParticleSystem spheres, SmokeParcelReplica replica, Random random)
  {
    var plan = SphereSmokeParticles.PlanSpheres(in replica);
    var count = plan.Count;
    var maximumRadius = 0f;
    for (var index = 0; index < count; index++)
    {
      batchRequests[index] = SphereSmokeParticles.CreateSpawn(in plan, random);
      maximumRadius = Math.Max(maximumRadius, batchRequests[index].Radius);
    }
    parcelPositionScratch.Set(
      replica.PositionX, replica.PositionY, replica.PositionZ);
    var sites = spheres.MeasureSpawnSites(parcelPositionScratch, maximumRadius, plan.SpawnSiteSpacing);
    for (var index = 0; index < count; index++)
    {
      ref var request = ref batchRequests[index];
      if (!sites.TryPlace(ref request, random))
        continue;
      SphereParticleFollowing.AttachSource(ref request, in plan, in replica);
      if (!spheres.Spawn(in request))
        return false;
    }
    return true;
  }

  /// <summary>
  /// For example, a temperature of 300 with a factor of 1.1 gives 330, a mean hue of 27 * 330 / 350
  /// ≈ 25.5, and a mean quantity of -0.2 + 0.003 * 80 = 0.04.
  /// </summary>
  void SpawnEmbers(SmokeParcelReplica replica, Random random)
  {
    var temperature = SmokeThermodynamics.Temperature(
      replica.Amount,
      replica.Energy,
      replica.EnvironmentTemperature);
    var buoyancy = SmokeThermodynamics.Buoyancy(
      replica.Amount,
      replica.Energy,
      replica.EnvironmentTemperature);
    var spawnTemperature = Math.Clamp(
      (int)(temperature * (1d +
        (random.NextDouble() - 0.5) * EmberTemperatureVariance)), 0,
      MaximumEmberTemperature);
    var hue = NatFloat.createUniform(
      EmberHueRange * spawnTemperature / MaximumEmberTemperature,
      EmberHueVariance);
    var quantity = NatFloat.createUniform(
      EmberQuantityBase + EmberQuantityPerDegree *
        (spawnTemperature - HighEmberTemperature),
      EmberQuantityVariance);
    // Only the first properties object returned by EmberParticles.Create is spawned.
    var properties = EmberParticles.Create(
      new Vec3d(replica.VelocityX, replica.VelocityY, replica.VelocityZ),
      buoyancy, hue, quantity)[0];
    properties.basePos.Set(
      replica.PositionX, replica.PositionY, replica.PositionZ);
    clientApi.World.SpawnParticles(properties);
  }
}
