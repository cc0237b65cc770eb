/*
 * Moves a gas entity on the server with its own physics tick instead of the standard entity
 * physics. Each step, once at least 0.1 s has built up, adds buoyancy, random drift and quadratic
 * drag. It then picks one of three responses: an unstick routine when the entity has barely moved,
 * a push away from blocked sides after a collision, or wind. RSCollisionTester then moves the
 * entity while porous-tagged blocks are left out of collision tests. Position history, wind timing
 * and reusable scratch vectors are kept in instance fields between ticks, so one instance serves
 * one entity.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RealSmoke
{
	public class EntityBehaviorGasPhysics : PhysicsBehaviorBase, IPhysicsTickable
	{
		/// <summary>
		/// Serves two roles: the margin the collision box grows by during movement, and the
		/// distance threshold (and a third of it) under which the entity counts as stuck.
		/// </summary>
		private const float collisionPadding = 0.03f;
		/// <summary>
		/// Minimum accumulated time between simulation steps. Steps run on the total elapsed time,
		/// not on each engine tick.
		/// </summary>
		private const float TICK_WAIT = 0.1f;
		private const float windSpeedFreq = 1f;

		private static readonly Vec3d ZERO_VECTOR = new(0, 0, 0);
		/// <summary>
		/// Midpoints of the four upper box edges around the entity origin. PostCollisionMove probes
		/// these (and the lower ones) after scaling them by 1.08, about 0.54 out from the origin.
		/// </summary>
		private static readonly Vec3d[] _topEdgeCenters = [new Vec3d(0, 0.5, 0.5), new Vec3d(0, 0.5, -0.5), new Vec3d(0.5, 0.5, 0), new Vec3d(-0.5, 0.5, 0)];
		private static readonly Vec3d[] _bottomEdgeCenters = [new Vec3d(0, -0.5, 0.5), new Vec3d(0, -0.5, -0.5), new Vec3d(0.5, -0.5, 0), new Vec3d(-0.5, -0.5, 0)];
		private Vec3d lastWindSpeed = new();
		private float sinceLastWindSpeed = 0;
		private Vec3d newPos = new();
		private float _distanceTraveled;
		private Vec3d _lastPosition = new();
		private float sinceLastTick = 0;
		private bool Deactivated = false;
		private RSCollisionTester customCollisionTester;
		private BlockTagArray semiporousTags;
		private Vec3d motionBeforeCollide = new();
		private Cuboidd probableCollisionCheckCuboid = new();
		private Cuboidd collidesCheckCuboid = new();
		/// <summary>
		/// Reusable scratch objects. The prefix names the method that writes them, which avoids
		/// allocating in per-tick loops.
		/// </summary>
		private BlockPos gncb_BlockPos = new(3);
		private Vec3d gncb_Offset = new();
		private Vec3d pcm_tempPos = new();
		private Vec3d pcm_collisionSum = new();
		private Vec3d pcm_redirection = new();
		/// <summary>
		/// Filled by UpdateProbeDirections in order of preference. PreventTrapping reads them in
		/// that order.
		/// </summary>
		private Vec3d[] probe_directions = new Vec3d[7];
		private Vec3d back = new();
		private Vec3d gpv_absVec = new();

		public EntityBehaviorGasPhysics(EntityGasBase entity) : base(entity)
		{
		}

		public bool Ticking { get; set; }
		public Entity Entity => entity;

		private static readonly Vec3d yPositive = new(0, 1, 0);
		private static readonly Vec3d xPositive = new(1, 0, 0);
		private static readonly Vec3d zPositive = new(0, 0, 1);

		/// <summary>
		/// Builds a new tag array on each call. Blocks carrying either tag are skipped by every
		/// collision query in this class.
		/// </summary>
		private static BlockTagArray porousTags(ICoreServerAPI sapi) => sapi.TagRegistry.BlockTagsToTagArray("porous", "semiporous");

		public override void Initialize(EntityProperties properties, JsonObject attributes)
		{
			base.Init();
			// All simulation runs on the server. On the client the tester is never created and the
			// behavior is not registered for physics ticks.
			if (entity.Api is ICoreServerAPI serverApi)
			{
				customCollisionTester = new RSCollisionTester();
				serverApi.Server.AddPhysicsTickable(this);
				semiporousTags = serverApi.TagRegistry.BlockTagsToTagArray("semiporous");
			}
		}

		/// <summary>
		/// Stops motion and clears all history. The next step after Activate then starts without
		/// stuck detection, because the stored last position is zeroed.
		/// </summary>
		public void Deactivate()
		{
			entity.ServerPos.Motion.Set(0, 0, 0);
			entity.CollidedHorizontally = false;
			entity.CollidedVertically = false;
			lastWindSpeed.Set(0, 0, 0);
			_lastPosition.Set(0, 0, 0);
			_distanceTraveled = 0;
			sinceLastWindSpeed = 0;
			sinceLastTick = 0;
			Deactivated = true;
		}

		public void Activate()
		{
			Deactivated = false;
		}

		public void OnPhysicsTick(float dt)
		{
			if (Deactivated) return;
			sinceLastTick += dt;
			// Example: engine ticks of 0.033 s add up to 0.099 after three ticks, so nothing runs.
			// The fourth reaches 0.132, and that whole amount becomes dt for this step.
			if (sinceLastTick < TICK_WAIT) return;
			dt = sinceLastTick;
			sinceLastTick = 0;

			EntityPos pos = entity.SidedPos;
			Vec3d motion = pos.Motion;

			motion.Y += VerticalAcceleration(dt);
			motion.Y += RandomMovement(dt);
			motion.X += RandomMovement(dt);
			motion.Z += RandomMovement(dt);

			ApplyDrag(ref motion, dt);
			motionBeforeCollide.Set(motion.X, motion.Y, motion.Z);

			bool attemptedtrapFix = false;

			// Inside a semiporous block, stuck handling and collision response are skipped and
			// only wind applies.
			if (!((EntityGasBase)entity).InSemiporousBlock)
			{
				// Distance is measured between the last two completed steps. Under the padding,
				// sideways jitter is added. Under a third of it, motion is replaced entirely and
				// PreventTrapping may move the entity directly.
				if (_lastPosition != ZERO_VECTOR && _distanceTraveled < collisionPadding)//if we are stuck, then include some horizontal randomness to unstick
				{
					motion.X += RandomMovement(dt * 1.5f);
					motion.Z += RandomMovement(dt * 1.5f);
					if (_distanceTraveled < collisionPadding / 3)
					{
						motion.X = RandomMovement(dt * 1.5f);
						motion.Y = RandomMovement(dt);
						motion.Z = RandomMovement(dt * 1.5f);
						attemptedtrapFix = PreventTrapping(pos, ref motion);
					}
				}
				else if (entity.Collided)
				{
					PostCollisionMove(pos, ref motion);
				}
				else
				{
					ApplyWind(ref motion, dt);
				}
			}
			else
			{
				ApplyWind(ref motion, dt);
			}

			// A successful trap fix has already written newPos. The movement step is skipped so
			// that position is not overwritten, and the collision flags are cleared.
			if (!attemptedtrapFix)
			{
				((EntityGasBase)entity).InSemiporousBlock = customCollisionTester.IsCollidingWithTaggedBlock(entity.World.BlockAccessor, entity.CollisionBox, newPos, sapi.TagRegistry.BlockTagsToTagArray("semiporous"));
				if (((EntityGasBase)entity).InSemiporousBlock)
				{
					// Slows movement through semiporous blocks, allowing more upward than downward
					// speed.
					motion.X = GameMath.Clamp(motion.X, -0.2, 0.2);
					motion.Y = GameMath.Clamp(motion.Y, -0.03, 0.06);
					motion.Z = GameMath.Clamp(motion.Z, -0.2, 0.2);
				}

				pos.Motion.Set(motion);
				// The box is grown only for the duration of ApplyMovement. The shrink must follow,
				// or the box would widen by the padding on every step.
				entity.CollisionBox.OmniGrowBy(collisionPadding);
				customCollisionTester.ApplyMovement(entity, pos, dt, ref newPos, porousTags(sapi), TICK_WAIT);
				entity.CollisionBox.ShrinkBy(collisionPadding);
			}
			else
			{
				pos.Motion.Set(motion);
				entity.CollidedVertically = false;
				entity.CollidedHorizontally = false;
			}

			// If movement left the vertical speed smaller in magnitude than what was requested,
			// the pre-collision vertical speed is restored, clamped to -0.5..1.
			if (Math.Abs(pos.Motion.Y) < Math.Abs(motion.Y))
				pos.Motion.Y = GameMath.Clamp(motionBeforeCollide.Y, -0.5, 1);

			// newPos comes from either ApplyMovement or PreventTrapping.
			entity.SidedPos.SetFrom(newPos);
			if (_lastPosition != null)
				_distanceTraveled = _lastPosition.DistanceTo(entity.SidedPos.XYZ);
			_lastPosition = entity.SidedPos.XYZ;
		}

		/// <summary>
		/// Tests the collision box, widened on all sides by radius, at testPos, with porous-tagged
		/// blocks ignored. The hit box is written into a reused cuboid.
		/// </summary>
		public bool ProbableCollision(Vec3d testPos, float radius = 0.08f)
		{
			Cuboidf tmpCuboid = entity.CollisionBox.Clone();
			tmpCuboid.OmniGrowBy(radius);

			return customCollisionTester.GetCollidingCollisionBox(entity.World.BlockAccessor, tmpCuboid, testPos, ref probableCollisionCheckCuboid, porousTags(sapi));
		}

		/// <summary>
		/// The probe is a cube of half-size probeRadius, so 0.16 wide by default. Touching a
		/// candidate box counts as a hit.
		/// </summary>
		private bool Collides(List<Cuboidf> candidates, Vec3d probePoint, float probeRadius = 0.08f)
		{
			collidesCheckCuboid.Set(probePoint.X - probeRadius, probePoint.Y - probeRadius, probePoint.Z - probeRadius, probePoint.X + probeRadius, probePoint.Y + probeRadius, probePoint.Z + probeRadius);
			for (int i = 0; i < candidates.Count; i++)
				if (collidesCheckCuboid.IntersectsOrTouches(candidates[i], 0, 0, 0))
					return true;
			return false;
		}

		/// <summary>
		/// Collects world-space collision boxes of solid blocks within radius horizontally, and
		/// within radius plus one block vertically. Example: x = 10.5 with radius 0.18 scans block
		/// columns 10 and 11.
		/// </summary>
		private List<Cuboidf> GatherNearbyCollisionBoxes(IBlockAccessor blockAccessor, EntityPos pos, double radius)
		{
			List<Cuboidf> result = [];

			int minX = (int)Math.Floor(pos.X - radius);
			int maxX = (int)Math.Ceiling(pos.X + radius);
			int minY = (int)Math.Floor(pos.Y - 1 - radius);
			int maxY = (int)Math.Ceiling(pos.Y + 1 + radius);
			int minZ = (int)Math.Floor(pos.Z - radius);
			int maxZ = (int)Math.Ceiling(pos.Z + radius);

			for (int testY = minY; testY <= maxY; testY++)
				for (int testX = minX; testX <= maxX; testX++)
					for (int testZ = minZ; testZ <= maxZ; testZ++)
					{
						gncb_BlockPos.Set(testX, testY, testZ);
						gncb_Offset.Set(testX, testY, testZ);
						Block block = blockAccessor.GetBlock(gncb_BlockPos, BlockLayersAccess.MostSolid);
						if (porousTags(sapi).Intersect(block.Tags)) continue;
						Cuboidf[] collisionBoxes = block.GetCollisionBoxes(blockAccessor, gncb_BlockPos);// need to get these on our own as we are no longer blocking it only vanilla entities with physics do that
						if (collisionBoxes != null)
						{
							for (int i = 0; i < collisionBoxes.Length; ++i)
							{
								Cuboidf collisionBox = collisionBoxes[i];
								if (collisionBox != null)
									result.Add(collisionBox.Clone().Translate(gncb_BlockPos));
							}
						}
					}
			return result;
		}

		public void AfterPhysicsTick(float dt)
		{
			entity.AfterPhysicsTick?.Invoke();
		}

		public override string PropertyName()
		{
			return "entitygasphysics";
		}

		private float VerticalAcceleration(float dt)
		{
			// Positive buoyancy accelerates upward. Example: buoyancy 1 over 0.1 s adds 0.00065.
			return ((EntityGasBase)entity).Buoyancy() * 0.0065f * dt;
		}

		private double RandomMovement(float dt)
		{
			// Uniform in [-dt/2, dt/2), so longer steps jitter more.
			return (entity.World.Rand.NextDouble() - 0.5) * dt;
		}

		/// <summary>
		/// Quadratic drag. The loss is capped at the current speed, so drag can stop motion but
		/// never reverse it. Example: coefficient 1, speed 0.5, dt 0.1 gives a loss of 0.025 and
		/// scales motion by 0.95.
		/// </summary>
		private void ApplyDrag(ref Vec3d motion, double deltaTime)
		{
			double speed = motion.Length();
			if (speed < 0.00001) return;
			double deceleration = Math.Min(((EntityGasBase)entity).DragCoefficient * speed * speed * deltaTime, speed);
			double newSpeed = speed - deceleration;
			motion *= newSpeed / speed;
		}

		private void ApplyWind(ref Vec3d currentMotion, float deltaTime)
		{
			sinceLastWindSpeed += deltaTime;
			BlockPos pos = entity.SidedPos.AsBlockPos;

			// Wind and the Outside flag refresh only after more than one second has built up. The
			// cached wind is applied on every step in between.
			if (sinceLastWindSpeed > windSpeedFreq)
			{
				lastWindSpeed.X = 0;
				lastWindSpeed.Z = 0;
				// Rainfall distance is used to judge sky exposure. Under 10, wind is sampled.
				// Under 2, the entity counts as outside.
				int distToRain = entity.World.BlockAccessor.GetDistanceToRainFall(pos, 6, 1);
				if (distToRain < 10)
				{
					((EntityGasBase)entity).Outside = true;
					Vec3d windSpeed = entity.World.BlockAccessor.GetWindSpeedAt(pos);
					if (double.IsNaN(windSpeed.X) || double.IsNaN(windSpeed.Z))
					{
						// On a NaN sample the timer is not reset, so the refresh is retried next
						// step. This step adds no wind, since the cached X and Z were already
						// zeroed.
						return;
					}

					lastWindSpeed.X = windSpeed.X;
					lastWindSpeed.Z = windSpeed.Z;
				}

				bool canSeeSky = distToRain < 2;
				if (((EntityGasBase)entity).Outside != canSeeSky)
					((EntityGasBase)entity).Outside = canSeeSky;
				sinceLastWindSpeed = 0;
			}
			// Half of the sampled wind speed is added per second of step time.
			currentMotion.X += lastWindSpeed.X * deltaTime * 0.5;
			currentMotion.Z += lastWindSpeed.Z * deltaTime * 0.5;
		}

		public override void OnEntityDespawn(EntityDespawnData despawn)
		{
			if (sapi != null)
				sapi.Server.RemovePhysicsTickable(this);
		}

		/// <summary>
		/// Counts probe hits around the box and pushes motion away from the more blocked sides. Sum
		/// X is +X hits minus -X hits. Sum Y is upper-edge hits minus lower-edge hits. Sum Z is +Z
		/// hits minus -Z hits.
		/// </summary>
		private void PostCollisionMove(EntityPos pos, ref Vec3d motion)
		{
			List<Cuboidf> nearbyCollisionBoxes = GatherNearbyCollisionBoxes(entity.World.BlockAccessor, pos, 0.18f);
			int top = 0, bottom = 0, left = 0, right = 0, front = 0, back = 0;

			pcm_tempPos.Set(0, 0, 0);
			for (int i = 0; i < 4; i++)
			{
				Vec3d edge = _topEdgeCenters[i];
				pcm_tempPos.Set(pos.X + (edge.X * 1.08f), pos.Y + (edge.Y * 1.08f), pos.Z + (edge.Z * 1.08f));
				if (Collides(nearbyCollisionBoxes, pcm_tempPos))
				{
					front++;
					switch (i)
					{
						case 0:
							top++; break;
						case 1:
							bottom++; break;
						case 2:
							right++; break;
						case 3:
							left++; break;
					}
				}
			}

			for (int i = 0; i < 4; i++)
			{
				Vec3d edge = _bottomEdgeCenters[i];
				pcm_tempPos.Set(pos.X + (edge.X * 1.08f), pos.Y + (edge.Y * 1.08f), pos.Z + (edge.Z * 1.08f));
				if (Collides(nearbyCollisionBoxes, pcm_tempPos))
				{
					back++;
					switch (i)
					{
						case 0:
							top++; break;
						case 1:
							bottom++; break;
						case 2:
							right++; break;
						case 3:
							left++; break;
					}
				}
			}

			// Example: a ceiling hitting all four upper probes gives (0,4,0), which is redirected
			// toward -Y. Hits balanced on opposite sides cancel to zero, and the method returns
			// with motion unchanged.
			pcm_collisionSum.Set(right - left, front - back, top - bottom);

			if (pcm_collisionSum.LengthSq() < 0.001) return;

			Vec3d normalizedCollisionSum = pcm_collisionSum.Clone();
			normalizedCollisionSum.Normalize();
			pcm_redirection.Set(-normalizedCollisionSum.X, -normalizedCollisionSum.Y, -normalizedCollisionSum.Z);

			// Each blocked axis adds 0.1 plus its current speed. Strong imbalance (above 1
			// sideways, above 2 vertically) also flips that axis to a small opposite speed.
			// Example: motion.Y 0.1 under a ceiling becomes -0.05, then -0.08 after the push
			// below.
			double collisionInfluence = 0;
			if (pcm_collisionSum.X != 0)
			{
				collisionInfluence += 0.1 + Math.Abs(motion.X);
				if (pcm_collisionSum.X > 1 || pcm_collisionSum.X < -1)
					motion.X = (motion.X > 0) ? Math.Min(-motion.X * 0.3f, -0.05) : Math.Max(-motion.X * 0.3f, 0.05);
			}
			if (pcm_collisionSum.Y != 0)
			{
				collisionInfluence += 0.1 + Math.Abs(motion.Y);
				if (pcm_collisionSum.Y > 2 || pcm_collisionSum.Y < -2)
					motion.Y = (motion.Y > 0) ? -0.05 : 0.05;
			}
			if (pcm_collisionSum.Z != 0)
			{
				collisionInfluence += 0.1 + Math.Abs(motion.Z);
				if (pcm_collisionSum.Z > 1 || pcm_collisionSum.Z < -1)
					motion.Z = (motion.Z > 0) ? Math.Min(-motion.Z * 0.3f, -0.05) : Math.Max(-motion.Z * 0.3f, 0.05);
			}
			if (collisionInfluence > 0.001)
			{
				motion.X += pcm_redirection.X * collisionInfluence * 0.3f;
				// The vertical push is halved relative to the horizontal ones.
				motion.Y += pcm_redirection.Y * collisionInfluence * 0.3f * 0.5;
				motion.Z += pcm_redirection.Z * collisionInfluence * 0.3f;
			}
		}

		/// <summary>
		/// Returns true only when it has written a short escape position into newPos. A false
		/// result leaves the normal movement step to run.
		/// </summary>
		private bool PreventTrapping(EntityPos currentPosition, ref Vec3d motion)
		{
			List<Cuboidf> nearbyCollisionBoxes = GatherNearbyCollisionBoxes(entity.World.BlockAccessor, currentPosition, 0.1 + 0.05f);

			if (motion.LengthSq() < 0.000001f) return false;

			// Normalize motion direction for probing
			Vec3d motionDir = motion.Clone().Normalize();

			// Primary direction test - if we have clear space, no need to redirect
			Vec3d testPos = currentPosition.XYZ + (motionDir * 0.05f);
			// If a point 0.05 along the current motion is clear, the entity is not trapped in that
			// direction and no redirect happens.
			if (!Collides(nearbyCollisionBoxes, testPos)) return false;

			// We're in trouble, generate escape directions
			Vec3d bestDirection = Vec3d.Zero;
			float bestDot = -2;

			// Calculate wall avoidance
			Vec3d wallAvoidanceForce = CalculateWallAvoidance(nearbyCollisionBoxes, currentPosition, motionDir);

			// Update probe directions with wall avoidance
			UpdateProbeDirections(motionDir, wallAvoidanceForce);

			// Test each direction with two layers of probes
			foreach (Vec3d dir in probe_directions)
			{
				Vec3d checkPos = currentPosition.XYZ + (dir * 0.05f);
				Vec3d checkPos2 = currentPosition.XYZ + (dir * 0.05f * 3f);

				// A direction counts as open only if the points at both 0.05 and 0.15 along it are
				// clear.
				if (!Collides(nearbyCollisionBoxes, checkPos) && !Collides(nearbyCollisionBoxes, checkPos2))
				{
					if (((EntityGasBase)entity).Buoyancy() > 0 && dir.Y > 0.5) { bestDirection = dir; break; }//if we are lighter than air, and we found an upward escape, then use it.

					// Otherwise the open direction closest to the current motion wins. A score
					// above 0.7 is accepted at once.
					float escapeScore = (float)(dir.Dot(motionDir));
					if (escapeScore > bestDot)
					{
						bestDot = escapeScore;
						bestDirection = dir;

						if (escapeScore > 0.7f) break;
					}
				}
			}

			if (bestDirection != Vec3d.Zero)
			{
				newPos = currentPosition.XYZ + (bestDirection * 0.05f);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Orders seven probes: straight up for buoyant gas or straight down otherwise, then four
		/// backward diagonals, then the two sideways directions. The side treated as blocked is
		/// tried last within each pair.
		/// </summary>
		private void UpdateProbeDirections(Vec3d motionDir, Vec3d wallAvoidanceForce = null)
		{
			Vec3d perp = GetPerpendicularVector(motionDir);
			back.Set(-motionDir.X, -motionDir.Y, -motionDir.Z);

			// True when the avoidance force points along +perp, which means the +perp side was
			// blocked and the -perp side was open.
			bool wallOnRight = wallAvoidanceForce.LengthSq() > 0 && wallAvoidanceForce.Dot(perp) > 0;
			bool lighterThanAir = ((EntityGasBase)entity).Buoyancy() > 0;

			if (wallOnRight)
			{
				if (lighterThanAir)
				{
					probe_directions[0] = yPositive;
					probe_directions[1] = (back + yPositive + (perp * -1)).Normalize();
					probe_directions[2] = (back + yPositive + perp).Normalize();
					probe_directions[3] = (back + (yPositive * -1) + (perp * -1)).Normalize();
					probe_directions[4] = (back + (yPositive * -1) + perp).Normalize();
				}
				else
				{
					probe_directions[0] = yPositive * -1;
					probe_directions[1] = (back + (yPositive * -1) + (perp * -1)).Normalize();
					probe_directions[2] = (back + yPositive + (perp * -1)).Normalize();
					probe_directions[3] = (back + (yPositive * -1) + perp).Normalize();
					probe_directions[4] = (back + yPositive + perp).Normalize();
				}

				probe_directions[5] = perp * -1;
				probe_directions[6] = perp;
			}
			else
			{
				if (lighterThanAir)
				{
					probe_directions[0] = yPositive;
					probe_directions[1] = (back + yPositive + perp).Normalize();
					probe_directions[2] = (back + yPositive + (perp * -1)).Normalize();
					probe_directions[3] = (back + (yPositive * -1) + perp).Normalize();
					probe_directions[4] = (back + (yPositive * -1) + (perp * -1)).Normalize();
				}
				else
				{
					probe_directions[0] = yPositive * -1;
					probe_directions[1] = (back + (yPositive * -1) + perp).Normalize();
					probe_directions[2] = (back + yPositive + perp).Normalize();
					probe_directions[3] = (back + (yPositive * -1) + (perp * -1)).Normalize();
					probe_directions[4] = (back + yPositive + (perp * -1)).Normalize();
				}

				probe_directions[5] = perp;
				probe_directions[6] = perp * -1;
			}
		}

		/// <summary>
		/// Crosses with the axis on which the vector has the smallest component, which keeps the
		/// cross product away from zero. Example: (0,1,0) gives (0,0,-1).
		/// </summary>
		private Vec3d GetPerpendicularVector(Vec3d vector)
		{
			gpv_absVec.Set(Math.Abs(vector.X), Math.Abs(vector.Y), Math.Abs(vector.Z));

			if (gpv_absVec.X <= gpv_absVec.Y && gpv_absVec.X <= gpv_absVec.Z)
				return vector.Cross(xPositive).Normalize();
			if (gpv_absVec.Y <= gpv_absVec.Z)
				return vector.Cross(yPositive).Normalize();
			return vector.Cross(zPositive).Normalize();
		}

		/// <summary>
		/// Adds -perp when the +perp side is open and +perp when the -perp side is open. Both open
		/// or both blocked gives zero.
		/// </summary>
		private Vec3d CalculateWallAvoidance(List<Cuboidf> nearbyCollisionBoxes, EntityPos currentPosition, Vec3d motionDir)
		{
			Vec3d perp = GetPerpendicularVector(motionDir);
			Vec3d avoidanceForce = Vec3d.Zero;

			Vec3d rightCheck = currentPosition.XYZ + (perp * 0.08f);
			if (!Collides(nearbyCollisionBoxes, rightCheck))
				avoidanceForce -= perp;

			Vec3d leftCheck = currentPosition.XYZ - (perp * 0.08f);
			if (!Collides(nearbyCollisionBoxes, leftCheck))
				avoidanceForce += perp;

			return avoidanceForce;
		}
	}
}
