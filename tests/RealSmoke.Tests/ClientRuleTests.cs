/*
 * The rules the client's jobs rest on: the sphere system's pool and queue room and its crowding
 * drop (in a running game), the occlusion mask the shader decodes, the budget sums, the
 * immersion measure that feeds the fog pass, and the replica store's revisions.
 */
using RealSmoke.Smoke.Simulation;
using Xunit;

namespace RealSmoke.Tests;

public class ClientRuleTests
{
    [Fact]
    public void ClientSphereSystemRefusesSpawnsPastItsPoolAndDropsCrowdedOnes()
    {
        using var game = TestGame.Start("{ \"blocks\": [ { \"code\": \"game:stone\", \"from\": [0,0,0], \"to\": [4,0,4] } ], \"player\": { \"pos\": [2.5, 1, 2.5] } }");
        var spheres = game.Client.ModLoader.GetModSystem<SphereParticleSystem>()!;
        game.Client.Settings.Int["particleLevel"] = 1;
        Assert.Equal(600, spheres.LivePoolLimit);

        // Free spheres of radius 1 in the air: the queue takes the pool's 600, then refuses.
        var spawn = new SphereParticleSpawn { PositionX = 50.5, PositionY = 100.5, PositionZ = 50.5, Radius = 1, LifeLength = 30, PersistentDepth = 2, ColorAlpha = 255 };
        int queued = 0;
        while (queued < 1000 && spheres.Spawn(in spawn)) queued++;
        Assert.Equal(600, queued);
        Assert.False(spheres.HasQueueRoomFor(1));

        // All in one spot: 90 radius-1 spheres fill its neighbourhood (90 × 4.19 ≤ 27 × 14), the
        // rest are dropped; the live 90 leave room for 510.
        game.Run(0.1);
        Assert.True(spheres.HasQueueRoomFor(510));
        Assert.False(spheres.HasQueueRoomFor(511));

        // 510 more, a block apart elsewhere, fill the pool.
        for (int i = 0; i < 510; i++)
        {
            spawn.PositionX = 200.5 + i % 30;
            spawn.PositionZ = 200.5 + i / 30;
            Assert.True(spheres.Spawn(in spawn));
        }
        game.Run(0.1);
        Assert.False(spheres.HasQueueRoomFor(1));
    }

    [Fact]
    public void ClientOcclusionMaskGivesEachFaceAndEdgeNeighbourItsOwnExactBit()
    {
        var bits = new HashSet<int>();
        int all = 0;
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    int bit = SphereParticleOcclusion.BitFor(dx, dy, dz);
                    int axes = Math.Abs(dx) + Math.Abs(dy) + Math.Abs(dz);
                    if (axes is 0 or 3)
                    {
                        // The cell itself and the corners have no bit and change no mask.
                        Assert.Equal(-1, bit);
                        Assert.Equal(0, SphereParticleOcclusion.WithSolid(0, dx, dy, dz));
                        continue;
                    }
                    Assert.InRange(bit, 0, 17);
                    Assert.True(bits.Add(bit), $"({dx},{dy},{dz}) shares bit {bit}");
                    Assert.Equal(1 << bit, (int)(SphereParticleOcclusion.EncodeMask(1 << bit) + 0.5f));
                    all = SphereParticleOcclusion.WithSolid(all, dx, dy, dz);
                }
        Assert.Equal(18, bits.Count);
        // Every neighbour solid still reads back exactly from its one float.
        Assert.Equal((1 << 18) - 1, all);
        Assert.Equal(all, (int)(SphereParticleOcclusion.EncodeMask(all) + 0.5f));
        Assert.Equal(-1, SphereParticleOcclusion.BitFor(2, 0, 0));
        // The floor below is axis 1, negative side.
        Assert.Equal(2, SphereParticleOcclusion.BitFor(0, -1, 0));
    }

    [Fact]
    public void ClientBudgetAdmitsBatchesThatFitAndScalesDemandToThePool()
    {
        Assert.True(SphereParticleBudget.HasQueueRoomFor(576, 24, 600));
        Assert.False(SphereParticleBudget.HasQueueRoomFor(577, 24, 600));
        Assert.False(SphereParticleBudget.HasQueueRoomFor(int.MaxValue, 24, 600));
        Assert.False(SphereParticleBudget.HasQueueRoomFor(0, 1, 0));

        Assert.Equal(0.5f, SphereParticleBudget.ShareOfDemand(10_000, 18_000), 5);
        Assert.Equal(1f, SphereParticleBudget.ShareOfDemand(10_000, 100));
        Assert.Equal(0f, SphereParticleBudget.ShareOfDemand(0, 100));
    }

    [Fact]
    public void ClientReplicaStoreDecodesEveryRecordOfARevisionThatANewerOneOvertakes()
    {
        const int length = SmokeParcelRecordCodec.RecordLength;
        SmokeParcelReplicationBatch Part(uint revision, int index, int count, params byte[] slots)
        {
            var packed = new byte[slots.Length * length];
            for (int i = 0; i < slots.Length; i++)
            {
                SmokeParcelRecordCodec.Write(packed.AsSpan(i * length, length), default,
                    new SmokeParcelReplicationSource(slots[i], 64, 0, 0, 0, 0, 10, 0, 0, 0, 0, false));
                packed[i * length] = slots[i]; // a record starts with its handle's slot
            }
            return new SmokeParcelReplicationBatch { Revision = revision, PartIndex = index, PartCount = count, PackedRecords = packed };
        }
        var store = new SmokeParcelReplicaStore();
        store.Queue(Part(1, 0, 2, 1, 2));
        store.Queue(Part(1, 1, 2, 3));
        Assert.False(store.AdvancePending(1));
        store.Queue(Part(2, 0, 1, 4));
        Assert.True(store.AdvancePending(1));
        Assert.Equal((1u, 3), (store.Revision, store.Count));
    }

    [Fact]
    public void ClientImmersionMeasuresTheEyeInsideSpheresAndFadesTheNearOnes()
    {
        // Rotated a quarter turn about y, the view of an eye at (1, 2, 3) translates by (-3, -2, 1).
        float[] view = { 0, 0, -1, 0, 0, 1, 0, 0, 1, 0, 0, 0, -3, -2, 1, 1 };
        var eye = SphereParticleImmersion.CameraPosition(view);
        Assert.Equal(new[] { 1f, 2f, 3f }, new[] { eye.X, eye.Y, eye.Z }, new FloatNear());

        int n = 35;
        var floats = new float[n * SphereParticle.FloatsPerInstance];
        var bytes = new byte[n * SphereParticle.BytesPerInstance];
        void Put(int i, float x, float y, float z, float diameter, byte alpha, byte b = 0, byte g = 0, byte r = 255, byte hb = 0, byte hShare = 0)
        {
            int f = i * SphereParticle.FloatsPerInstance, c = i * SphereParticle.BytesPerInstance;
            (floats[f], floats[f + 1], floats[f + 2], floats[f + 3]) = (x, y, z, diameter);
            (bytes[c + 4], bytes[c + 5], bytes[c + 6], bytes[c + 7], bytes[c + 8], bytes[c + 11]) = (b, g, r, alpha, hb, hShare);
        }
        // Eye half a radius inside a red sphere that is a fifth highlighted blue.
        Put(0, 1.5f, 2, 3, 2, 255, hb: 255, hShare: 51);
        // 1.5 radii from a sphere: not inside, its silhouette hidden by the smooth step (≈ 0.74).
        Put(1, 1, 5, 3, 4, 255);
        // Transparent at the eye, and 2 radii off: neither counts.
        Put(2, 1, 2, 3, 2, 0);
        Put(3, 1, 2, 5, 2, 255);
        var faded = new SphereParticleImmersion.FadedParticles();
        float inside = SphereParticleImmersion.Measure(floats, bytes, 4, eye, faded);
        Assert.Equal(0.5f, inside, 4);
        Assert.Equal(2, faded.Count);
        Assert.Equal(new[] { 1.5f, 2, 3, 1, 0.8f, 0, 0.2f, 1 }, faded.Spheres[..4].Concat(faded.Tints[..4]), new FloatNear());
        Assert.Equal(1 - 7 / 27f, faded.Tints[7], 4);

        // Full, the set keeps its 32 and lets a more hidden sphere replace the faintest.
        for (int i = 0; i < 34; i++) Put(i, 1, 5, 3, 4, 255);
        Put(34, 1.5f, 2, 3, 2, 255);
        SphereParticleImmersion.Measure(floats, bytes, n, eye, faded);
        Assert.Equal(SphereParticleImmersion.FadedParticleCapacity, faded.Count);
        Assert.Contains(1f, faded.Tints.Where((_, i) => i % 4 == 3));

        // The fog eases in within a quarter second and out over a second.
        var fog = new SmokeImmersionFog();
        for (int i = 0; i < 5; i++) fog.Advance(4, 0.05f);
        Assert.Equal(SmokeImmersionFog.TargetLevel(4), fog.Level, 5);
        for (int i = 0; i < 5; i++) fog.Advance(0, 0.05f);
        Assert.Equal(SmokeImmersionFog.TargetLevel(4) - 0.25f, fog.Level, 4);
    }

    sealed class FloatNear : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-4f;
        public int GetHashCode(float value) => 0;
    }
}
