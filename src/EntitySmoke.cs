/*
 * Simulates one smoke gas entity on top of the shared gas physics. On the server, base physics
 * runs every 0.1 s, and every 0.5 s the entity dissipates, ages, adjusts to climate temperature,
 * loses carbon, merges with or repels one nearby smoke entity, and splits off new entities. Its
 * state lives in WatchedAttributes so clients receive it; the client only emits particles and
 * treats an unchanging Lifetime as a sign that server updates have stopped. Instances are
 * recycled: Deactivate adds them to GasEntityPool, Activate resets them, and Despawn removes them
 * again. The server keeps SmokeUtils.SmokeEntityCount in step, and Dissipate scales removal by it.
 */
using System;
using RealSmoke.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RealSmoke
{
    public class EntitySmoke : EntityGasBase
    {
        /// <summary>
        /// Main server simulation interval; base gas physics uses the shorter 0.1 s interval, and
        /// the client emits particles once more than 0.9 s has accumulated.
        /// </summary>
        private static readonly float TICK_WAIT = 0.5f;
        private static readonly float BASE_TICK_WAIT = 0.1f;
        private static readonly float particleFrequency = 0.9f;

        /// <summary>
        /// MAX_TEMP caps the particle temperature; VHIGH_TEMP is the point where the mean ember
        /// quantity starts to rise.
        /// </summary>
        private const int MAX_TEMP = 300;
        private const int VHIGH_TEMP = 220;
        private const int SINK_THRESHOLD = 70;
        /// <summary>
        /// Amount at or below this deactivates the entity in Dissipate.
        /// </summary>
        private const int DISSIPATION_THRESHOLD = 3;

        private float sinceLastTick;
        private float sinceLastServerBaseTick;
        private float sinceLastClientBaseTick;
        protected float sinceLastParticles;
        private float sinceLastDissipation;
        private float sinceLastSpread;
        /// <summary>
        /// Client-only stale-update tracking: Lifetime changes only when the server syncs, so a
        /// value that stays unchanged across emissions counts as a missed update.
        /// </summary>
        private float _clientLastKnownLifetime;
        private int _noServerUpdateCount;
        private bool _clientDespawned;

        /// <summary>
        /// Current merge/repel partner, set on both entities at once; while it is set, Spread is
        /// skipped.
        /// </summary>
        public EntitySmoke LastAffectedSmokeEntity;
        public override float Density => 1.3f;
        public override float SpecificHeat => 1.5f;
        public override float DragCoefficient => 0.5f;

        private ICoreServerAPI _sapi;
        private ICoreClientAPI _capi;

        /// <summary>
        /// Stored in WatchedAttributes rather than fields so the values sync to clients and survive
        /// reuse until Activate resets them.
        /// </summary>
        public float SourceBlockHeight
        {
            get { return WatchedAttributes.GetFloat("sourceBlockHeight", 0); }
            protected set { WatchedAttributes.SetFloat("sourceBlockHeight", value); }
        }
        public int HighestBlockHeightReached
        {
            get { return WatchedAttributes.GetInt("highestBlockHeightReached", 0); }
            protected set { WatchedAttributes.SetInt("highestBlockHeightReached", value); }
        }
        public float CarbonContent
        {
            get { return WatchedAttributes.GetFloat("carbonContent", 0); }
            // The setters of the three composition fractions clamp to 0..1, so blended or decayed
            // values cannot leave that range.
            protected set { WatchedAttributes.SetFloat("carbonContent", GameMath.Clamp(value, 0, 1)); }
        }
        public float MoistureContent
        {
            get { return WatchedAttributes.GetFloat("moistureContent", 0); }
            protected set { WatchedAttributes.SetFloat("moistureContent", GameMath.Clamp(value, 0, 1)); }
        }
        public float UnburntContent
        {
            get { return WatchedAttributes.GetFloat("unburntContent", 0); }
            protected set { WatchedAttributes.SetFloat("unburntContent", GameMath.Clamp(value, 0, 1)); }
        }
        public bool Despawning
        {
            get { return WatchedAttributes.GetBool("despawning", false); }
            protected set { WatchedAttributes.SetBool("despawning", value); }
        }
        public float Lifetime
        {
            get { return WatchedAttributes.GetFloat("lifetime", 0); }
            protected set { WatchedAttributes.SetFloat("lifetime", value); }
        }

        public EntitySmoke() : base()
        {
            // Starting at 0.75 against the 0.9 threshold, the first particles appear after about
            // 0.15 s of client time.
            sinceLastParticles = 0.75f;
            Code = new AssetLocation("realsmoke:smoke");
        }

        public override void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
        {
            // Properties is assigned before base.Initialize runs.
            Properties = properties;
            base.Initialize(properties, api, InChunkIndex3d);

            CollisionBox = new Cuboidf(-0.005f, 0f, -0.005f, 0.005f, 0.01f, 0.005f);
            SelectionBox = new Cuboidf(-0.5f, 0f, -0.5f, 0.5f, 1f, 0.5f);

            _sapi = api as ICoreServerAPI;
            // Only server instances count toward SmokeEntityCount; OnEntityDespawn decrements it
            // under the same server-only condition.
            if (api is ICoreServerAPI)
            {
                SmokeUtils.SmokeEntityCount += 1;
                SimulationRange = RealSmokeConfig.Instance.MaxSmokeDistanceToPlayer;
            }
            _capi = api as ICoreClientAPI;
        }

        /// <summary>
        /// Resets every per-life value so a pooled instance starts fresh.
        /// </summary>
        public override void Activate()
        {
            sinceLastTick = 0;
            sinceLastClientBaseTick = 0;
            sinceLastParticles = 0.75f;

            sinceLastDissipation = 0;
            sinceLastSpread = 0;

            LastAffectedSmokeEntity = null;

            CarbonContent = 0;
            MoistureContent = 0;
            UnburntContent = 0;
            Despawning = false;
            Lifetime = 0;

            SourceBlockHeight = 0;
            HighestBlockHeightReached = 0;

            base.Activate();
        }

        public override void Deactivate()
        {
            // The instance stays pooled until reused or until OnGameTick despawns it after 0.5 s
            // of deactivated time, at which point Despawn takes it back out of the pool.
            GasEntityPool<EntitySmoke>.Shared.Add(this);

            base.Deactivate();
        }
        public void SetPosition(Vec3d entityPosition, double sourceHeight, int highestBlockHeight)
        {
            // Only ServerPos is written; clients learn the position through normal entity sync.
            ServerPos.SetFrom(entityPosition);
            SourceBlockHeight = (float)sourceHeight;
            HighestBlockHeightReached = highestBlockHeight;
        }

        public override void OnGameTick(float deltaTime)
        {
            if (Api.Side == EnumAppSide.Server)
            {
                // Update RealSmoke behavior
                // Evaluates what is in the current block, as well as position relative to blocks
                // Handles movement, spreading, combining, and creating new smoke
                // Server only

                if (!RealSmokeConfig.Instance.Enabled)
                {
                    // Turning the config off removes every server smoke entity on its next tick.
                    Despawn();
                    return;
                }

                if (Deactivated)
                {
                    DeactivatedTime += deltaTime;
                    if (DeactivatedTime > 0.5f) Despawn();
                    return;
                }

                sinceLastServerBaseTick += deltaTime;
                // The accumulated time, not the frame delta, is passed on, so physics advances by
                // the real elapsed time, for example 0.12 s.
                if (sinceLastServerBaseTick > BASE_TICK_WAIT)
                {
                    base.OnGameTick(sinceLastServerBaseTick);
                    sinceLastServerBaseTick = 0;
                }

                sinceLastTick += deltaTime;
                // Ticks shorter than 0.5 s only accumulate; the next pass then works with the
                // whole span, for example 0.52 s.
                if (sinceLastTick < TICK_WAIT) return;

                deltaTime = sinceLastTick;
                sinceLastTick = 0;

                sinceLastDissipation += deltaTime;
                sinceLastSpread += deltaTime;
                Lifetime += deltaTime;

                // Dissipate returns true only when it has just deactivated the entity, so nothing
                // else runs for it this tick.
                if (Dissipate()) return;

                ClimateCondition climate = World.BlockAccessor.GetClimateAt(Pos.AsBlockPos, EnumGetClimateMode.NowValues, 0);
                if (climate != null) EnvironmentTemperature = climate.Temperature;

                ApplyEnvironmentalHeatOrCold(deltaTime);
                // Inside a semiporous block, carbon is lost as if twice the time had passed.
                LoseCarbon((InSemiporousBlock ? deltaTime * 2 : deltaTime));
                AffectOtherSmoke();

                // Update highest block height
                int heightReached = (int)Math.Max(HighestBlockHeightReached, ServerPos.Y);
                if (heightReached > HighestBlockHeightReached) HighestBlockHeightReached = heightReached;

                // AffectOtherSmoke has just set or kept a partner here, so this entity does not
                // spread this tick.
                if (LastAffectedSmokeEntity != null)
                {
                    sinceLastSpread = 0; // Prevent overly dense spreading when many smoke sources are packed together
                    return;
                }

                Spread();
            }
            else if (Api.Side == EnumAppSide.Client)
            {
                // Update client-side visuals
                // Server will send updates every few ticks with relevant data
                // Client should keep track of unrecieved updates to determine when to stop emitting particles
                // Client only

                // Server updates arriving again, as after a lag spike, bring the particles back.
                if (_clientDespawned && Math.Abs(Lifetime - _clientLastKnownLifetime) >= 0.0001) _clientDespawned = false;
                // Once the client has given up on the server, nothing further accumulates, so
                // OnAsyncParticleTick stops emitting.
                if (!RealSmokeConfig.Instance.Enabled || _clientDespawned || Deactivated) return;

                sinceLastClientBaseTick += deltaTime;
                if (sinceLastClientBaseTick > BASE_TICK_WAIT)
                {
                    base.OnGameTick(sinceLastClientBaseTick);
                    sinceLastClientBaseTick = 0;
                }

                // Consumed and reset by OnAsyncParticleTick on the particle thread.
                sinceLastParticles += deltaTime;
            }
        }

        public override void OnAsyncParticleTick(float deltaTime, IAsyncParticleManager manager)
        {
            if (sinceLastParticles > particleFrequency)
            {
                // The variance is uniform in -0.15..0.15 and scales the particle temperature.
                SpawnSmokeParticles((World.Rand.NextDouble() - 0.5) * 0.3, manager);
                sinceLastParticles = 0;

                // Client-side despawn if no server updates received - prevents ghost particles
                if (Math.Abs(Lifetime - _clientLastKnownLifetime) < 0.0001)
                {
                    _noServerUpdateCount++;
                    if (_noServerUpdateCount > 5)
                    {
                        _clientDespawned = true;
                    }
                }
                else
                {
                    _noServerUpdateCount = 0;
                }
                _clientLastKnownLifetime = Lifetime;
            }
        }

        ////// Core Simulation Methods //////

        /// <summary>
        /// Interact with other smoke entities
        /// </summary>
        private bool AffectOtherSmoke()
        {
            // First, check preferred smoke
            if (LastAffectedSmokeEntity != null)
            {
                // If smoke entity is being despawned or not in same loaded chunk, set to null
                // Ideally, chunk should not be unloaded at the same time as a smoke entity merge is just beginning
                // This doesn't fully prevent it, but should not be a crash case anymore
                if (!LastAffectedSmokeEntity.Despawning
                    && !LastAffectedSmokeEntity.Deactivated
                    && _sapi.World.IsFullyLoadedChunk(LastAffectedSmokeEntity.ServerPos.AsBlockPos)
                    && MergeOrRepel(LastAffectedSmokeEntity, false))
                {
                    LastAffectedSmokeEntity.LastAffectedSmokeEntity = this;
                    return true;
                }
                else
                {
                    LastAffectedSmokeEntity = null;
                }
            }

            // Then get a new one
            EntitySmoke smoke = (EntitySmoke)SmokeUtils.GetNearbySmokeEntity(_sapi.World, ServerPos.XYZ, SmokeUtils.SMOKE_INFLUENCE_RANGE, SmokeUtils.SMOKE_INFLUENCE_RANGE,
                (entity) => (entity is EntitySmoke se && se != this && !se.Despawning && !se.Deactivated));

            // The partner is recorded even when it lies beyond one block and MergeOrRepel did
            // nothing; the next tick then drops it if it is still that far away.
            if (smoke != null && _sapi.World.IsFullyLoadedChunk(smoke.ServerPos.AsBlockPos))
            {
                MergeOrRepel(smoke, AllowedToMerge() && smoke.AllowedToMerge());
                LastAffectedSmokeEntity = smoke;
                smoke.LastAffectedSmokeEntity = this;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false without any effect when the other entity is more than one block away.
        /// </summary>
        protected bool MergeOrRepel(EntitySmoke other, bool allowedToMerge)
        {
            if (other == null) return false;

            Vec3d thisPos = ServerPos.XYZ;
            Vec3d otherPos = other.ServerPos.XYZ;

            double dx = otherPos.X - thisPos.X;
            double dy = otherPos.Y - thisPos.Y;
            double dz = otherPos.Z - thisPos.Z;
            // The cutoff below is one block of straight-line distance.
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            if (distance > 1) return false;

            // Merging needs both the permission flag and room for the combined amount in one
            // entity; otherwise the pair push apart.
            if (allowedToMerge && Amount + other.Amount <= MaxAmount && !Obstructed(other)) Merge(other);
            else Repel(other);

            return true;
        }


        protected void Merge(EntitySmoke other)
        {
            int combinedAmount = Amount + other.Amount;
            // Motion and position are amount-weighted averages: 10 units at x=0 and 30 at x=1 end
            // up at x=0.75.
            ServerPos.Motion = (ServerPos.Motion * Amount + other.ServerPos.Motion * other.Amount) / combinedAmount;
            ServerPos.SetFrom((ServerPos.XYZ * Amount + other.ServerPos.XYZ * other.Amount) / combinedAmount);

            Amount += other.Amount;
            Energy += other.Energy;
            SourceBlockHeight = Math.Min(SourceBlockHeight, other.SourceBlockHeight);
            HighestBlockHeightReached = Math.Max(HighestBlockHeightReached, other.HighestBlockHeightReached);

            // The other entity is drained to zero, and the merged total is checked for explosion.
            other.RemoveGas(other.Amount);
            ExplosionCheck();
        }

        private void LoseCarbon(float deltaTime)
        {
            float lastCarbonContent = CarbonContent;
            // Carbon is divided by (1 + 0.15*T/300)^dt with T clamped to 70..300: at T=300 and
            // dt=0.5, 0.5 carbon becomes about 0.466.
            CarbonContent /= MathF.Pow(1 + 0.15f * GameMath.Clamp(Temperature, 70, 300) / 300, deltaTime);
            // Unburnt content fades by 5% per call and gains the carbon just lost, times min(0.7,
            // 0.7 - T/600): 0.2 at T=300, 0.7 at T≤0.
            UnburntContent = 0.95f * UnburntContent + (lastCarbonContent - CarbonContent) * Math.Min(0.7f, 0.7f-Temperature/600);
        }

        /// <summary>
        /// Create new smoke entities
        /// </summary>
        private void Spread()
        {
            // Outside a semiporous block, spreading needs open sky and at least 3 s since the last
            // spread.
            if (!InSemiporousBlock && (sinceLastSpread < 3 || !Outside)) return;

            bool spread = false;

            // Each pass makes another split less likely, because Amount drops while the random
            // threshold stays 0.6; the loop never runs at 6 units or fewer.
            while (Amount > 6 && World.Rand.NextDouble() * sinceLastSpread * Amount / MaxAmount > 0.6)
            {
                // Offers a third of the current amount, for example 10 of 30; only the amount the
                // new entity actually takes is removed here.
                int receivable = Amount/3;
                EntitySmoke newSmoke = SmokeUtils.GetSmokeEntity(_sapi);
                newSmoke.SetPosition(ServerPos.XYZ, SourceBlockHeight, HighestBlockHeightReached);
                RemoveGas(newSmoke.TransferGas(ref receivable, Temperature));
                newSmoke.Lifetime = Lifetime;
                newSmoke.CarbonContent = CarbonContent;
                newSmoke.MoistureContent = MoistureContent;
                // The child inherits the spread timer, so it does not have to wait the full 3 s
                // before it may spread or merge.
                newSmoke.sinceLastSpread = sinceLastSpread;
                Repel(newSmoke);
                // Marks all watched values dirty so the copied composition reaches clients.
                newSmoke.WatchedAttributes.MarkAllDirty();
                spread = true;
            }

            if (spread) sinceLastSpread = 0;
        }

        private bool Dissipate()
        {
            if (Amount <= DISSIPATION_THRESHOLD)
            {
                Deactivate();
                return true;
            }

            // Fewer entities = less of a need to remove
            if (SmokeUtils.SmokeEntityCount < 0.8 * RealSmokeConfig.Instance.MaxSmokeEntities)
            {
                // Below 80% of the entity cap, each of the first two checks skips dissipation with
                // 70% probability.
                if (World.BlockAccessor.GetDistanceToRainFall(ServerPos.AsBlockPos, 2, 1) > 0 && World.Rand.NextDouble() < 0.7) return false; //Cloudy => less dissipation
                if (LastAffectedSmokeEntity != null && World.Rand.NextDouble() < 0.7) return false; //Clusteredness => less dissipation
                // At speeds of 0.1 or less the product is never positive, so still smoke is never
                // dissipated here.
                if ((ServerPos.Motion.Length() - 0.1f) * World.Rand.NextDouble() * sinceLastDissipation * RealSmokeConfig.Instance.DissipationRate < 0.2) return false; //Stillness => less dissipation
            }

            sinceLastDissipation = 0;

            // Most isolated smoke entities: 1/ multiple of rate --- Most dense smoke: 1* multiple of rate
            int multiple = (int)Math.Ceiling(Math.Exp((float)SmokeUtils.SmokeEntityCount/RealSmokeConfig.Instance.MaxSmokeEntities)-1);
            RemoveGas(1+multiple);
            // Returns false even if the amount fell to the threshold; the next tick deactivates
            // the entity.
            return false;
        }

        public bool AllowedToMerge()
        {
            // Only small, settled entities out of the open sky merge, and both sides must pass.
            return Amount < 32 && sinceLastSpread > 3 && !Outside;
        }

        public int TransferGas(ref int receivable, float temperature, float carbonContent, float moistureContent, float unburntContent)
        {
            int taken = TransferGas(ref receivable, temperature);
            // Blends composition by amount: if 5 of the new 20 units arrive with carbon 1.0 and
            // the 15 held had 0.4, carbon becomes 0.55.
            CarbonContent = (carbonContent*taken + CarbonContent*(Amount-taken))/Amount;
            MoistureContent = (moistureContent*taken + MoistureContent*(Amount-taken))/Amount;
            UnburntContent = (unburntContent*taken + UnburntContent*(Amount-taken))/Amount;
            return taken;
        }

        public int TransferGasLimited(ref int receivable, int temperature, int limit, float carbonContent, float moistureContent, float unburntContent)
        {
            int taken = TransferGasLimited(ref receivable, temperature, limit);
            CarbonContent = (carbonContent*taken + CarbonContent*(Amount-taken))/Amount;
            MoistureContent = (moistureContent*taken + MoistureContent*(Amount-taken))/Amount;
            UnburntContent = (unburntContent*taken + UnburntContent*(Amount-taken))/Amount;
            return taken;
        }

        public void Despawn()
        {
            // A deactivated instance is taken back out of the pool so it is not handed out after
            // despawn; Despawning makes other entities stop targeting it.
            if (Deactivated) GasEntityPool<EntitySmoke>.Shared.Remove(this);
            Despawning = true;
            _sapi.World.DespawnEntity(this, new EntityDespawnData());
        }
        
        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            if (Deactivated) GasEntityPool<EntitySmoke>.Shared.Remove(this);
            Despawning = true;
            // The count is clamped at zero and changed only on the server, matching the increment
            // in Initialize.
            if (_sapi != null) SmokeUtils.SmokeEntityCount = Math.Max(0, SmokeUtils.SmokeEntityCount - 1);
            base.OnEntityDespawn(despawn);
        }
        
        private void SpawnSmokeParticles(double variance, IAsyncParticleManager manager)
        {
            // A NaN motion would give NaN particle velocities, so no particles are emitted.
            if (double.IsNaN(SidedPos.Motion.X) || double.IsNaN(SidedPos.Motion.Y) || double.IsNaN(SidedPos.Motion.Z)) {return;}

            Vec3d motion = SidedPos.Motion;
            float temperature = Temperature;
            float environmentTemperature = EnvironmentTemperature;
            int amount = Amount;
            // For example T=250 with variance 0.1 gives 275; the result is clamped to 0..300.
            int adjustedTemperature = GameMath.Clamp((int)(temperature*(1+variance)), 0, MAX_TEMP);
            float buoyancy = Buoyancy(temperature, environmentTemperature, Density);

            float minSize = GameMath.Clamp(5000f/(300+temperature) * ((float)Math.Pow(amount, 0.5)/MaxAmount), 0.25f, 0.45f);
            // Particles grow as the smoke rises above its source: 14 blocks up gives 0.4 + 12/12 =
            // 1.4, and 0.98 when not outside.
            float maxSize = 0.4f + GameMath.Clamp((HighestBlockHeightReached - 2 - SourceBlockHeight) / 12f, 0f, 1.25f);
            if (!Outside) maxSize *= 0.7f;

            AdvancedParticleProperties[] fireParticles = null;
            if (InSemiporousBlock)
            {
                // Inside semiporous blocks, smoke barely rises, is capped at 0.8 in size and has
                // no embers.
                buoyancy *= 0.1f;
                maxSize = GameMath.Min(maxSize + 0.45f, 0.8f);
            }
            else
            {
                NatFloat emberHue = NatFloat.createUniform(27f*adjustedTemperature/300, 12);
                // The mean ember count is -0.2 at temperature 220 and rises to 0.04 at 300.
                NatFloat emberQuantity = NatFloat.createUniform(-0.2f + 0.003f * (adjustedTemperature-VHIGH_TEMP), 0.19f);
                fireParticles = Particles.CreateEmberParticles(motion, buoyancy, emberHue, emberQuantity);
            }

            AdvancedParticleProperties[] particles = Particles.CreateSmokeParticles(MoistureContent, CarbonContent, UnburntContent, motion, minSize, maxSize, Outside, InSemiporousBlock, temperature, buoyancy, fireParticles);

            float scale = (float)Math.Pow((float)amount/(float)MaxAmount, 2f/3f);
            // scale = (amount/MaxAmount)^(2/3), so a full entity gets 2 pilots and one below about
            // 30% of MaxAmount gets none.
            int pilotNumber = (int)(0.1 + 2 * scale);
            AdvancedParticleProperties pilot = Particles.CreatePilotParticles(motion, particles, pilotNumber);
            pilot.basePos.Set(SidedPos.X, SidedPos.Y, SidedPos.Z);
            manager.Spawn(pilot);
        }
    }
}
