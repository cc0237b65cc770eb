/*
 * Each FindFlow call first tests the straight column along the buoyancy and only then runs a
 * breadth-first search over states that pack a horizontal offset, the layers climbed and a region
 * of the cell. The search reuses the same preallocated arrays every call, marking visits with a
 * per-search stamp instead of clearing them. Each queued state records its parent and the first
 * face taken from the start. When a climb reaches the goal, FlowAlongPath follows the parent links
 * back to pick a cell near the start and builds the direction from it.
 */
using System;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Finds whether, and in which direction, smoke can escape along its buoyancy through open block faces.
/// A breadth-first search over cells and their vertical regions spreads horizontally within a reach and
/// climbs along the buoyancy until it has climbed the goal height; the direction reported points toward
/// a cell a few steps along the path it found.
/// </summary>
public sealed class SmokeEscapeSearch
{
    /// <summary>
    /// Also stored as an sbyte in firstFaceByState for the start state, which has not yet left
    /// through any face.
    /// </summary>
    public const int NoFlow = -1;

    /// <summary>
    /// Number of path steps from the start to the cell the reported direction points at.
    /// </summary>
    private const int FlowLookahead = 2;
    private const int NoParent = -1;
    /// <summary>
    /// Regions are bits of an int mask from regionsOnFace, and a state is cell * 8 + region.
    /// </summary>
    private const int RegionsPerCell = 8;

    /// <summary>
    /// Because TryQueue drops states already seen, this order decides which of two equally short
    /// paths is kept.
    /// </summary>
    private static readonly int[] HorizontalFaces =
    {
        SmokeCellFaces.NegativeZ, SmokeCellFaces.PositiveX, SmokeCellFaces.PositiveZ, SmokeCellFaces.NegativeX
    };

    private readonly Func<int, int, int, int, bool> isFaceOpen;
    private readonly Func<int, int, int, int, int> regionsOnFace;
    /// <summary>
    /// A state counts as visited only when its entry equals the current searchStamp.
    /// </summary>
    private readonly int[] visitedStampByState;
    private readonly sbyte[] firstFaceByState;
    private readonly int[] parentByState;
    private readonly int[] queuedStates;
    private readonly int horizontalReach;
    private readonly int climbGoal;
    private readonly int searchSpan;
    private int searchStamp;

    public SmokeEscapeSearch(
        Func<int, int, int, int, bool> isFaceOpen,
        Func<int, int, int, int, int> regionsOnFace,
        int horizontalReach,
        int climbGoal)
    {
        this.isFaceOpen = isFaceOpen ?? throw new ArgumentNullException(nameof(isFaceOpen));
        this.regionsOnFace = regionsOnFace ?? throw new ArgumentNullException(nameof(regionsOnFace));

        if (horizontalReach < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(horizontalReach));
        }

        if (climbGoal < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(climbGoal));
        }

        this.horizontalReach = horizontalReach;
        this.climbGoal = climbGoal;

        searchSpan = 2 * horizontalReach + 1;
        // For example, reach 2 and goal 3 give span 5 and 5 * 5 * 4 * 8 = 800 states. TryQueue
        // queues each state at most once per search, so the queue never outgrows this.
        int states = searchSpan * searchSpan * (climbGoal + 1) * RegionsPerCell;
        visitedStampByState = new int[states];
        firstFaceByState = new sbyte[states];
        parentByState = new int[states];
        queuedStates = new int[states];
    }

    /// <summary>
    /// Names the escape direction for a parcel in the given cell along its buoyancy, or none where no
    /// route within reach climbs the goal height.
    /// </summary>
    /// <param name="startRegion">
    /// The parcel's own region of its cell: only faces that connect to this region count as a way out.
    /// </param>
    public SmokeFlow FindFlow(int startX, int startY, int startZ, int buoyancySign, int startRegion = 0)
    {
        // A start region outside 0 to 7 has no bit in the face masks.
        if (buoyancySign == 0 || startRegion is < 0 or >= RegionsPerCell)
        {
            return SmokeFlow.None;
        }

        int buoyantFace = SmokeCellFaces.AlongBuoyancy(buoyancySign);
        // A column open for all goal layers through connected regions needs no search and flows
        // straight along the buoyancy.
        if (IsColumnOpen(startX, startY, startZ, buoyancySign, buoyantFace, startRegion))
        {
            return SmokeFlow.AlongFace(buoyantFace);
        }

        BeginSearch();
        int head = 0;
        int tail = 0;

        TryQueue(EncodeState(EncodeCell(0, 0, 0), startRegion), NoFlow, NoParent, ref tail);

        while (head < tail)
        {
            int state = queuedStates[head++];
            int region = RegionOf(state);
            DecodeCell(CellOf(state), out int offsetX, out int climbed, out int offsetZ);
            int worldX = startX + offsetX;
            // Climbed is counted along the buoyancy, so world Y moves with its sign.
            int worldY = startY + climbed * buoyancySign;
            int worldZ = startZ + offsetZ;
            int firstFace = firstFaceByState[state];

            if (CanLeave(worldX, worldY, worldZ, buoyantFace, region))
            {
                // A climb straight from the start state takes the buoyant face as its first face.
                int flowFace = firstFace == NoFlow ? buoyantFace : firstFace;
                // The climbed cell is never queued: reaching the goal layer ends the search with
                // the first path found.
                if (climbed + 1 == climbGoal)
                {
                    return FlowAlongPath(state, offsetX, climbed + 1, offsetZ, flowFace, startX, startY, startZ, buoyancySign, startRegion);
                }

                QueueEntered(offsetX, climbed + 1, offsetZ, worldX, worldY + buoyancySign, worldZ, SmokeCellFaces.Opposite(buoyantFace), flowFace, state, ref tail);
            }

            foreach (int face in HorizontalFaces)
            {
                Vec3i normal = BlockFacing.ALLFACES[face].Normali;
                int neighborX = offsetX + normal.X;
                int neighborZ = offsetZ + normal.Z;
                // Sideways steps stay within the square of half-width horizontalReach around the
                // start, and the search never moves against the buoyancy.
                if (Math.Abs(neighborX) > horizontalReach || Math.Abs(neighborZ) > horizontalReach || !CanLeave(worldX, worldY, worldZ, face, region))
                {
                    continue;
                }

                QueueEntered(neighborX, climbed, neighborZ, worldX + normal.X, worldY, worldZ + normal.Z, SmokeCellFaces.Opposite(face), firstFace == NoFlow ? face : firstFace, state, ref tail);
            }
        }

        return SmokeFlow.None;
    }

    private bool IsColumnOpen(int x, int y, int z, int buoyancySign, int buoyantFace, int startRegion)
    {
        // Only the start region's bit is set at first. Each climbed layer then replaces the mask
        // with the regions touching that layer's entry face.
        int reached = 1 << startRegion;
        for (int climbed = 0; climbed < climbGoal; climbed++)
        {
            int climbedY = y + climbed * buoyancySign;
            if (!isFaceOpen(x, climbedY, z, buoyantFace) || (regionsOnFace(x, climbedY, z, buoyantFace) & reached) == 0)
            {
                return false;
            }

            reached = regionsOnFace(x, climbedY + buoyancySign, z, SmokeCellFaces.Opposite(buoyantFace));
        }

        return true;
    }

    /// <summary>
    /// The face must be open and must touch the given region.
    /// </summary>
    private bool CanLeave(int x, int y, int z, int face, int region) =>
        isFaceOpen(x, y, z, face) && (regionsOnFace(x, y, z, face) & (1 << region)) != 0;

    private void QueueEntered(
        int offsetX,
        int climbed,
        int offsetZ,
        int worldX,
        int worldY,
        int worldZ,
        int entryFace,
        int firstFace,
        int parent,
        ref int queueTail)
    {
        int cell = EncodeCell(offsetX, climbed, offsetZ);
        // Every region the entry face touches becomes its own state, all sharing the same parent
        // and first face.
        int regions = regionsOnFace(worldX, worldY, worldZ, entryFace);
        for (int entered = 0; entered < RegionsPerCell; entered++)
        {
            if ((regions & (1 << entered)) != 0)
            {
                TryQueue(EncodeState(cell, entered), firstFace, parent, ref queueTail);
            }
        }
    }

    /// <summary>
    /// The direction from the start toward the cell a few steps along the found path, keeping only the
    /// components the start cell can leave through.
    /// </summary>
    private SmokeFlow FlowAlongPath(int lastState, int goalX, int goalClimbed, int goalZ, int firstFace, int startX, int startY, int startZ, int buoyancySign, int startRegion)
    {
        int depth = 0;
        // Depth is the number of steps from the start state to the state that made the final
        // climb.
        for (int state = lastState; parentByState[state] != NoParent; state = parentByState[state])
        {
            depth++;
        }

        int lookedX = goalX;
        int lookedClimbed = goalClimbed;
        int lookedZ = goalZ;
        // Walking back until two steps remain lands on the state two steps from the start. For
        // example, depth 3 walks back once. A shorter path points at the goal cell instead.
        if (depth >= FlowLookahead)
        {
            int lookedState = lastState;
            for (int steps = depth; steps > FlowLookahead; steps--)
            {
                lookedState = parentByState[lookedState];
            }

            DecodeCell(CellOf(lookedState), out lookedX, out lookedClimbed, out lookedZ);
        }

        (int X, int Y, int Z, int Region) start = (startX, startY, startZ, startRegion);
        double directionX = OpenComponent(lookedX, start, SmokeCellFaces.PositiveX, SmokeCellFaces.NegativeX);
        // A vertical component is kept only when the path began by climbing. Otherwise the flow is
        // horizontal.
        double directionY = firstFace == SmokeCellFaces.AlongBuoyancy(buoyancySign)
            ? OpenComponent(lookedClimbed * buoyancySign, start, SmokeCellFaces.PositiveY, SmokeCellFaces.NegativeY)
            : 0;
        double directionZ = OpenComponent(lookedZ, start, SmokeCellFaces.PositiveZ, SmokeCellFaces.NegativeZ);

        double reach = Math.Sqrt(directionX * directionX + directionY * directionY + directionZ * directionZ);
        // If the start can leave through none of the signs the offsets need, the flow falls back
        // to the first face's unit normal.
        return reach > 0
            ? new SmokeFlow(firstFace, (float)(directionX / reach), (float)(directionY / reach), (float)(directionZ / reach))
            : SmokeFlow.AlongFace(firstFace);
    }

    private double OpenComponent(int offset, (int X, int Y, int Z, int Region) start, int positiveFace, int negativeFace) =>
        offset != 0 && CanLeave(start.X, start.Y, start.Z, offset > 0 ? positiveFace : negativeFace, start.Region) ? offset : 0;

    private void TryQueue(int state, int firstFace, int parent, ref int queueTail)
    {
        if (visitedStampByState[state] == searchStamp)
        {
            return;
        }

        visitedStampByState[state] = searchStamp;
        firstFaceByState[state] = (sbyte)firstFace;
        parentByState[state] = parent;
        queuedStates[queueTail++] = state;
    }

    private void BeginSearch()
    {
        // Without this clear, wrapping the stamp would let stamps from old searches match new
        // ones.
        if (searchStamp == int.MaxValue)
        {
            Array.Clear(visitedStampByState);
            searchStamp = 0;
        }

        searchStamp++;
    }

    private static int EncodeState(int cell, int region) => cell * RegionsPerCell + region;

    private static int CellOf(int state) => state / RegionsPerCell;

    private static int RegionOf(int state) => state % RegionsPerCell;

    private int EncodeCell(int offsetX, int climbed, int offsetZ) =>
        (climbed * searchSpan + offsetZ + horizontalReach) * searchSpan + offsetX + horizontalReach;

    private void DecodeCell(int cell, out int offsetX, out int climbed, out int offsetZ)
    {
        // Decoding 28: 28 % 5 - 2 = 1, then 5 % 5 - 2 = -2, and climbed is 5 / 5 = 1.
        offsetX = cell % searchSpan - horizontalReach;
        int remainder = cell / searchSpan;
        offsetZ = remainder % searchSpan - horizontalReach;
        climbed = remainder / searchSpan;
    }
}
