using System;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Moves smoke parcels one step through block cells, walking each axis separately so that closed
/// faces and collision boxes can stop travel partway.
/// </summary>
public static class SmokeDisplacement
{
    /// <summary>How far from a face plane a parcel comes to rest when a face or box stops it.</summary>
    public const double WallMargin = 0.01;

    /// <summary>
    /// With 16 voxels per block, 4 / VoxelsPerBlock is a quarter block. Gaps narrower than that are
    /// centred rather than clamped.
    /// </summary>
    private const double VoxelsPerBlock = 16;
    /// <summary>
    /// Travel on any one axis is clamped to this many blocks per step. This bounds how many cells
    /// one walk can cross.
    /// </summary>
    private const double MaximumTravelPerStep = 8;

    /// <summary>The gap, in blocks, a parcel keeps from the surfaces above and below it.</summary>
    public const double SurfaceClearance = 0.125;

    /// <summary>How fast, per second, the gap to the clear position is closed.</summary>
    private const double SurfaceClearanceRate = 2;

    /// <summary>How much of a rising parcel's travel leans along the escape direction.</summary>
    private const double RisingFlowLean = 0.3;

    private static class Axis
    {
        public const int X = 0;
        public const int Y = 1;
        public const int Z = 2;
    }

    // The vertical axis first, then the horizontal ones.
    private static readonly int[] AxisOrder = { Axis.Y, Axis.X, Axis.Z };

    /// <summary>
    /// Returns true where the main travel was stopped by a face or box on any axis. Clearance,
    /// settling and detour moves never count as a collision.
    /// </summary>
    public static bool Advance(
        SmokeParcelStore store,
        int denseIndex,
        float deltaTime,
        int buoyancySign,
        SmokeFlow flow,
        SmokeBlockField startField,
        Func<int, int, int, SmokeBlockField> fieldAt,
        double restingDepth = SurfaceClearance,
        double flowConversion = 1)
    {
        store.GetPosition(denseIndex, out double x, out double y, out double z);
        store.GetVelocity(denseIndex, out double velocityX, out double velocityY, out double velocityZ);

        // The start is captured before any movement, so interpolation begins from where the parcel was.
        store.SetPreviousPosition(denseIndex, x, y, z);

        // The previous position is already written, so a rejected step leaves the parcel unmoved
        // and not interpolating. Velocity is untouched and no division by zero is reached.
        if (!float.IsFinite(deltaTime) || deltaTime <= 0f)
        {
            return false;
        }

        // A non-finite velocity component contributes no travel instead of spreading NaN into the
        // position.
        double travelX = FiniteComponent(velocityX) * deltaTime;
        double travelY = FiniteComponent(velocityY) * deltaTime;
        double travelZ = FiniteComponent(velocityZ) * deltaTime;

        double localX = x - startField.X;
        double localY = y - startField.Y;
        double localZ = z - startField.Z;

        // Blocked buoyancy is redirected along the escape instead of being clipped away.
        RedirectBlockedBuoyancy(
            ref travelX, ref travelY, ref travelZ, out double settleY,
            buoyancySign, flow, localX, localY, localZ, startField, restingDepth, deltaTime, flowConversion);
        // The detour runs after the buoyancy redirect, so it sees travel that has already been
        // leaned along the flow.
        DetourAroundBlockedPassage(
            ref travelX, ref travelY, ref travelZ,
            out var held, out var detour,
            localX, localY, localZ, flow.Face, startField);
        KeepClearOfSurfaces(ref travelX, ref travelY, ref travelZ, out double easeX, out double easeY, out double easeZ,
            localX, localY, localZ, deltaTime, startField);

        double enteredX = x;
        double enteredY = y;
        double enteredZ = z;

        // Only this first walk decides the collision result and the new velocity. The later ease
        // walk below changes position alone.
        bool collided = TravelThroughOpenFaces(ref x, ref y, ref z, travelX, travelY, travelZ, startField, fieldAt);

        // The velocity keeps what the walk moved plus what the detour held back.
        store.SetVelocity(denseIndex,
            (x - enteredX + held.X) / deltaTime,
            (y - enteredY + held.Y) / deltaTime,
            (z - enteredZ + held.Z) / deltaTime);

        // Clearance and settling in the same direction take the larger of the two; otherwise they add up.
        double releaseRateY = easeY * settleY > 0 ? Math.CopySign(Math.Max(Math.Abs(easeY), Math.Abs(settleY)), settleY) : easeY + settleY;

        // Eases, settling and detour move the parcel without entering the velocity. This keeps
        // corrective nudges from building up momentum.
        TravelThroughOpenFaces(ref x, ref y, ref z,
            easeX + detour.X, releaseRateY + detour.Y, easeZ + detour.Z, startField, fieldAt);

        // This runs last, so no step can leave the parcel inside a box of its final cell.
        PushOutOfCollisionBoxes(ref x, ref y, ref z, startField, fieldAt);

        store.SetPosition(denseIndex, x, y, z);
        store.CollisionStates[denseIndex] = collided;

        return collided;
    }

    /// <summary>
    /// Passing a null start field makes every cell lookup go through fieldAt. The coordinates are
    /// copies, so the caller's position is never moved.
    /// </summary>
    public static bool IsTravelBlocked(
        double x,
        double y,
        double z,
        double travelX,
        double travelY,
        double travelZ,
        Func<int, int, int, SmokeBlockField> fieldAt)
    {
        return TravelThroughOpenFaces(ref x, ref y, ref z, travelX, travelY, travelZ, null, fieldAt);
    }

    /// <summary>Walks one travel vector through the open faces it crosses, reporting whether a face ahead stopped it.</summary>
    private static bool TravelThroughOpenFaces(
        ref double x, ref double y, ref double z,
        double travelX, double travelY, double travelZ,
        SmokeBlockField startField, Func<int, int, int, SmokeBlockField> fieldAt)
    {
        bool collided = false;

        // Y is walked first, so the horizontal walks start from the already-moved height and may
        // be in a different cell row.
        foreach (int axis in AxisOrder)
        {
            collided |= !TryTravelAlong(axis, ref x, ref y, ref z, Select(axis, travelX, travelY, travelZ), startField, fieldAt);
        }

        return collided;
    }

    /// <summary>
    /// Redirects a blocked vertical travel into a release along the escape direction instead of clipping it away.
    /// A parcel already heading out along the buoyant face only leans toward the escape; otherwise the travel
    /// beyond the available room is shed from the vertical and added along the flow, and a parcel past its
    /// resting height settles back toward it.
    /// </summary>
    private static void RedirectBlockedBuoyancy(
        ref double travelX,
        ref double travelY,
        ref double travelZ,
        out double settleY,
        int buoyancySign,
        SmokeFlow flow,
        double localX,
        double localY,
        double localZ,
        SmokeBlockField field,
        double restingDepth,
        float deltaTime,
        double flowConversion)
    {
        settleY = 0;
        if (buoyancySign == 0) // Stopped parcels have no direction to redirect.
        {
            return;
        }

        int sign = Math.Sign(buoyancySign);
        int buoyantFace = SmokeCellFaces.AlongBuoyancy(sign);

        double heading = travelY * sign;
        double strength = SafeConversion(flowConversion);
        // A parcel already escaping through the buoyant face is only tilted toward the flow.
        // Nothing is taken from its vertical travel.
        if (flow.Face == buoyantFace)
        {
            if (heading <= 0)
            {
                return;
            }

            travelX += flow.X * heading * RisingFlowLean * strength;
            travelZ += flow.Z * heading * RisingFlowLean * strength;
            return;
        }

        if (!TryFindRoomAlongBuoyancy(sign, buoyantFace, flow.Face != SmokeEscapeSearch.NoFlow, localX, localY, localZ, field, restingDepth, out double room))
        {
            return;
        }

        if (room < 0)
        {
            // Past the resting height, the parcel settles back at a rate that reaches the full gap
            // in half a second. For example, room -0.2 with dt 0.05 gives a settle of -0.02 when
            // rising.
            settleY = room * sign * Math.Min(1, deltaTime / 0.5);
        }

        // A negative room counts as zero, so a parcel above its rest height has its whole heading
        // as overshoot.
        double overshoot = heading - Math.Max(0, room);
        if (heading <= 0 || overshoot <= 0)
        {
            return;
        }

        double release = overshoot * strength;

        // Against a closed buoyant face the whole overshoot is removed from the vertical.
        double releasedY = field.IsOpen(buoyantFace) ? release : overshoot;

        travelY -= releasedY * sign;
        travelX += flow.X * release;
        travelZ += flow.Z * release;
    }

    /// <summary>
    /// NaN gives no conversion. Other values are kept within 0..1 so the redirect never adds more
    /// than the overshoot.
    /// </summary>
    private static double SafeConversion(double flowConversion) =>
        double.IsNaN(flowConversion) ? 0 : Math.Clamp(flowConversion, 0, 1);

    /// <summary>
    /// The room along the buoyancy axis before the parcel reaches its resting height below a ceiling or
    /// above a floor, measured in the buoyancy's direction.
    /// </summary>
    /// <returns>False where the buoyant face is open and there is no flow to release through.</returns>
    private static bool TryFindRoomAlongBuoyancy(
        int sign,
        int buoyantFace,
        bool hasFlow,
        double localX,
        double localY,
        double localZ,
        SmokeBlockField field,
        double restingDepth,
        out double room)
    {
        room = 0;
        if (field.IsOpen(buoyantFace))
        {
            return hasFlow;
        }

        // The resting depth is never less than the surface clearance, and a non-finite depth falls
        // back to it.
        double headroom = double.IsFinite(restingDepth) ? Math.Max(restingDepth, SurfaceClearance) : SurfaceClearance;

        FindObstructions(Axis.Y, localX, localY, localZ, field, out double lower, out double upper);

        if (sign > 0)
        {
            // The ceiling rest point is never below the floor plus clearance. This keeps room
            // defined in a short gap, for example upper 0.3 and lower 0 give max(0.175, 0.125) =
            // 0.175.
            double ceiling = Math.Max(upper - headroom, Math.Max(lower, 0) + SurfaceClearance);
            room = ceiling - localY;
        }
        else
        {
            double floor = Math.Min(lower + headroom, Math.Min(upper, 1) - SurfaceClearance);
            room = localY - floor;
        }

        return true;
    }

    /// <summary>
    /// Steers travel toward a closed escape face through that face's passage columns instead of holding it
    /// against the face. The travel toward the face is held back and a detour of at most the same length
    /// toward the passage is returned.
    /// </summary>
    private static void DetourAroundBlockedPassage(
        ref double travelX,
        ref double travelY,
        ref double travelZ,
        out (double X, double Y, double Z) held,
        out (double X, double Y, double Z) detour,
        double localX,
        double localY,
        double localZ,
        int flowFace,
        SmokeBlockField field)
    {
        detour = held = default;
        if (flowFace == SmokeEscapeSearch.NoFlow)
        {
            return;
        }

        int along = AxisOf(flowFace);
        ref double heading = ref Select(along, ref travelX, ref travelY, ref travelZ);
        double towardEscape = heading * FaceSign(flowFace);
        // Only travel heading into the escape face is detoured. Travel away from it, or with no
        // passage found, is left alone.
        if (towardEscape <= 0 || !field.PassageColumns(flowFace).TryFindDetour(localX, localY, localZ, out double tX, out double tY, out double tZ))
        {
            return;
        }

        double detourX = tX - localX;
        double detourY = tY - localY;
        double detourZ = tZ - localZ;
        double reach = Math.Sqrt(
            detourX * detourX + detourY * detourY + detourZ * detourZ);
        if (reach <= 0)
        {
            return;
        }

        // The detour length is capped at the travel toward the escape. For example, 0.1 of travel
        // and a passage 0.5 away give a detour of 0.1 toward it.
        double meter = Math.Min(towardEscape, reach) / reach;
        detour = new(detourX * meter, detourY * meter, detourZ * meter);
        // The held component is reported back into the velocity, so the parcel keeps its speed
        // toward the escape while its position takes the detour.
        held = (along == Axis.X ? heading : 0, along == Axis.Y ? heading : 0, along == Axis.Z ? heading : 0);
        heading = 0;
    }

    /// <summary>
    /// Eases a parcel in a cell that needs clearance away from the surfaces around it, cancelling travel that
    /// would push it back toward them.
    /// </summary>
    private static void KeepClearOfSurfaces(
        ref double travelX,
        ref double travelY,
        ref double travelZ,
        out double easeX,
        out double easeY,
        out double easeZ,
        double localX,
        double localY,
        double localZ,
        float deltaTime,
        SmokeBlockField field)
    {
        easeX = easeY = easeZ = 0;
        if (!field.NeedsClearance)
        {
            return;
        }

        // The fraction of the gap closed this step is capped at 1, so a long step never overshoots
        // the clear position.
        double amount = Math.Min(1, SurfaceClearanceRate * deltaTime);
        foreach (int axis in AxisOrder)
        {
            FindObstructions(axis, localX, localY, localZ, field, out double lower, out double upper);

            double position = Select(axis, localX, localY, localZ);
            double targeted = ClearPosition(position, lower, upper) - position;
            if (targeted == 0)
            {
                continue;
            }

            ref double travel = ref Select(axis, ref travelX, ref travelY, ref travelZ);
            // Travel is only cancelled where it directly opposes the ease. Travel along the ease
            // direction is kept.
            if (Math.Sign(travel) == -Math.Sign(targeted))
            {
                travel = 0;
            }

            Select(axis, ref easeX, ref easeY, ref easeZ) = targeted * amount;
        }
    }

    /// <summary>
    /// In a gap under a quarter block, two clearances cannot both fit, so the middle is used. Open
    /// faces give infinite bounds, which leave the position unclamped on that side.
    /// </summary>
    private static double ClearPosition(double position, double lower, double upper) =>
        upper - lower < 4 / VoxelsPerBlock
            ? (lower + upper) / 2
            : Math.Clamp(position, lower + SurfaceClearance, upper - SurfaceClearance);

    /// <summary>
    /// How far either direction along an axis a parcel's cell lets it go: unbounded through an open face,
    /// the cell's edge through a closed one, pulled in to the nearest nearby box spanning the parcel.
    /// </summary>
    private static void FindObstructions(int axis, double localX, double localY, double localZ, SmokeBlockField field, out double lower, out double upper)
    {
        double position = Select(axis, localX, localY, localZ);

        lower = field.IsOpen(FaceAlong(axis, false)) ? double.NegativeInfinity : 0;
        upper = field.IsOpen(FaceAlong(axis, true)) ? double.PositiveInfinity : 1;

        if (field.NearBoxes == null)
        {
            return;
        }

        foreach (Cuboidf box in field.NearBoxes)
        {
            if (!SpansAcross(axis, box, localX, localY, localZ))
            {
                continue;
            }

            double closedLow = Select(axis, box.X1, box.Y1, box.Z1);
            double closedHigh = Select(axis, box.X2, box.Y2, box.Z2);
            if (closedLow >= position)
            {
                upper = Math.Min(upper, closedLow);
            }
            else if (closedHigh <= position)
            {
                lower = Math.Max(lower, closedHigh);
            }
        }
    }

    /// <summary>
    /// Boundaries are strict, so a box only touching the parcel's line does not bound it.
    /// </summary>
    private static bool SpansAcross(int axis, Cuboidf box, double localX, double localY, double localZ) =>
        (axis == Axis.X || localX > box.X1 && localX < box.X2)
        && (axis == Axis.Y || localY > box.Y1 && localY < box.Y2)
        && (axis == Axis.Z || localZ > box.Z1 && localZ < box.Z2);

    private static bool TryTravelAlong(
        int axis,
        ref double x,
        ref double y,
        ref double z,
        double travel,
        SmokeBlockField startField,
        Func<int, int, int, SmokeBlockField> fieldAt)
    {
        if (travel == 0)
        {
            return true;
        }

        travel = Math.Clamp(travel, -MaximumTravelPerStep, MaximumTravelPerStep);

        bool positive = travel > 0;
        ref double position = ref Select(axis, ref x, ref y, ref z);
        int face = FaceAlong(axis, positive);

        int cellX = (int)Math.Floor(x);
        int cellY = (int)Math.Floor(y);
        int cellZ = (int)Math.Floor(z);
        ref int cell = ref Select(axis, ref cellX, ref cellY, ref cellZ);

        double scannedPosition = position;
        double acrossTravel = position + travel;

        while (true)
        {
            // The box check comes before the cell-edge check, so a box face within the travel
            // stops the parcel even inside its starting cell.
            SmokeBlockField field = FieldOfCell(cellX, cellY, cellZ, startField, fieldAt);

            // A sub-voxel collision box on this path ends the walk at its face, the same wall as a closed block.
            double boundary = positive ? Math.Min(acrossTravel, cell + 1) : Math.Max(acrossTravel, cell);
            if (TryFindBoxAhead(field.Cell.CollisionBoxes, axis, positive, x - cellX, y - cellY, z - cellZ, boundary - cell, out double boxSide))
            {
                // The resting point is pulled back by the margin, but never behind where the scan
                // began. A parcel is never moved backward by a box.
                double boxWall = cell + boxSide - (positive ? WallMargin : -WallMargin);
                position = positive ? Math.Max(scannedPosition, boxWall) : Math.Min(scannedPosition, boxWall);
                return false;
            }

            // The asymmetry (< on the positive side, >= on the negative) keeps a landing exactly
            // on a cell edge inside the cell the Floor of the coordinate picks.
            if (positive ? acrossTravel < cell + 1 : acrossTravel >= cell)
            {
                position = acrossTravel;
                return true;
            }

            if (!field.IsOpen(face))
            {
                position = positive ? Math.Min(acrossTravel, cell + 1 - WallMargin) : Math.Max(acrossTravel, cell + WallMargin);
                return false;
            }

            cell += positive ? 1 : -1;
            // Position is set on the shared face between the cells so the next box check measures
            // from the new cell's edge.
            position = positive ? cell : cell + 1;
        }
    }

    /// <summary>
    /// The nearest collision-box face on the travel's side, ahead of the parcel but within the travel,
    /// measured in cell coordinates.
    /// </summary>
    private static bool TryFindBoxAhead(
        Cuboidf[] boxes,
        int axis,
        bool isPositive,
        double localX,
        double localY,
        double localZ,
        double localReach,
        out double nearestSide)
    {
        nearestSide = localReach;
        if (boxes == null)
        {
            return false;
        }

        double position = Select(axis, localX, localY, localZ);

        bool anyAhead = false;
        foreach (Cuboidf box in boxes)
        {
            if (box == null || !SpansHalfOpen(axis, box, localX, localY, localZ))
            {
                continue;
            }

            double side = isPositive ? Select(axis, box.X1, box.Y1, box.Z1) : Select(axis, box.X2, box.Y2, box.Z2);
            // A side exactly at the parcel counts as ahead. A parcel resting on a box face is
            // stopped there, not passed through.
            bool isAhead = isPositive ? side >= position && side <= nearestSide : side <= position && side >= nearestSide;
            if (!isAhead)
            {
                continue;
            }

            nearestSide = side;
            anyAhead = true;
        }

        return anyAhead;
    }

    /// <summary>
    /// Half-open on the lower side, unlike SpansAcross, so a parcel sitting exactly on a box's low
    /// edge is still treated as in its path.
    /// </summary>
    private static bool SpansHalfOpen(int axis, Cuboidf box, double localX, double localY, double localZ) =>
        (axis == Axis.X || localX >= box.X1 && localX < box.X2)
        && (axis == Axis.Y || localY >= box.Y1 && localY < box.Y2)
        && (axis == Axis.Z || localZ >= box.Z1 && localZ < box.Z2);

    private static SmokeBlockField FieldOfCell(int cellX, int cellY, int cellZ, SmokeBlockField startField, Func<int, int, int, SmokeBlockField> fieldAt) =>
        startField != null && cellX == startField.X && cellY == startField.Y && cellZ == startField.Z
            ? startField
            : fieldAt(cellX, cellY, cellZ);

    /// <summary>
    /// Pushes a parcel out of the collision box its final cell holds it inside, through the nearest free exit
    /// of that box, or into a neighbouring cell where the cell offers none or is sealed on every face.
    /// </summary>
    private static void PushOutOfCollisionBoxes(
        ref double x,
        ref double y,
        ref double z,
        SmokeBlockField startField,
        Func<int, int, int, SmokeBlockField> fieldAt)
    {
        int cellX = (int)Math.Floor(x);
        int cellY = (int)Math.Floor(y);
        int cellZ = (int)Math.Floor(z);

        SmokeBlockField field = FieldOfCell(cellX, cellY, cellZ, startField, fieldAt);
        SmokeCell cell = field.Cell;
        if (cell.CollisionBoxes == null)
        {
            return;
        }

        double localX = x - cellX;
        double localY = y - cellY;
        double localZ = z - cellZ;

        Cuboidf containing = FindContainingBox(cell.CollisionBoxes, localX, localY, localZ);
        // A cell sealed on all six faces is always ejected into a neighbour, even where no box
        // contains the parcel.
        bool sealedOnEveryFace = cell.SealedFaces == SmokeCellFaces.AllFaces;
        if (containing == null && !sealedOnEveryFace)
        {
            return;
        }

        if (!sealedOnEveryFace && TryFindFreeExit(containing, cell.CollisionBoxes, localX, localY, localZ, field, out int exitFace))
        {
            int exitAxis = AxisOf(exitFace);
            Select(exitAxis, ref x, ref y, ref z) =
                Select(exitAxis, cellX, cellY, cellZ) + ExitCoordinate(containing, exitFace) + FaceSign(exitFace) * WallMargin;
            return;
        }

        EjectIntoNeighbor(ref x, ref y, ref z, localX, localY, localZ, cellX, cellY, cellZ, fieldAt);
    }

    /// <summary>
    /// The least-movement exit of a containing box: an exit inside the cell must not lie in another box,
    /// and one at or past the cell's edge must go through an open face.
    /// </summary>
    private static bool TryFindFreeExit(Cuboidf containing, Cuboidf[] boxes, double localX, double localY, double localZ, SmokeBlockField field, out int exitFace)
    {
        exitFace = -1;
        double leastMovement = double.MaxValue;
        for (int face = 0; face < SmokeCellFaces.FaceCount; face++)
        {
            int axis = AxisOf(face);
            double exit = ExitCoordinate(containing, face) + FaceSign(face) * WallMargin;
            double movement = Math.Abs(exit - Select(axis, localX, localY, localZ));
            // An exit at or past the cell edge needs an open face. An exit inside the cell must
            // not land in another box. Ties keep the lower face index.
            if ((exit is <= 0 or >= 1
                ? field.IsOpen(face)
                : FindContainingBox(boxes, Replace(axis, Axis.X, localX, exit), Replace(axis, Axis.Y, localY, exit), Replace(axis, Axis.Z, localZ, exit)) == null)
                && movement < leastMovement)
            {
                leastMovement = movement;
                exitFace = face;
            }
        }

        return exitFace >= 0;
    }

    /// <summary>
    /// Moves a parcel into the nearest neighbouring cell whose facing side is not sealed, preferring a
    /// neighbour without collision boxes. Where every neighbour is sealed, the parcel is left as it is.
    /// </summary>
    private static void EjectIntoNeighbor(
        ref double x,
        ref double y,
        ref double z,
        double localX,
        double localY,
        double localZ,
        int cellX,
        int cellY,
        int cellZ,
        Func<int, int, int, SmokeBlockField> fieldAt)
    {
        int neighborFace = -1;
        bool preferFree = true;
        double nearestFace = double.MaxValue;

        for (int face = 0; face < SmokeCellFaces.FaceCount; face++)
        {
            Vec3i offset = BlockFacing.ALLFACES[face].Normali;
            SmokeCell neighbor = fieldAt(cellX + offset.X, cellY + offset.Y, cellZ + offset.Z).Cell;
            if ((neighbor.SealedFaces & SmokeCellFaces.SealedBit(SmokeCellFaces.Opposite(face))) != 0)
            {
                continue;
            }

            double backSideAxis = Select(AxisOf(face), localX, localY, localZ);
            double towardFreeFace = FaceSign(face) > 0 ? 1 - backSideAxis : backSideAxis;
            bool hasBoxes = neighbor.CollisionBoxes != null;
            // A box-free neighbour is taken over any boxed one. Within the same kind, the nearer
            // face wins. preferFree becomes false once a box-free neighbour is chosen.
            if (neighborFace < 0 || preferFree && !hasBoxes || preferFree == hasBoxes && towardFreeFace < nearestFace)
            {
                neighborFace = face;
                preferFree = hasBoxes;
                nearestFace = towardFreeFace;
            }
        }

        if (neighborFace < 0)
        {
            return;
        }

        int crossedAxis = AxisOf(neighborFace);
        int entryBoundary = FaceSign(neighborFace) > 0 ? 1 : 0;
        // Only the axis crossed is changed. The parcel lands just inside the neighbour by the wall
        // margin.
        Select(crossedAxis, ref x, ref y, ref z) = Select(crossedAxis, cellX, cellY, cellZ) + entryBoundary + FaceSign(neighborFace) * WallMargin;
    }

    private static Cuboidf FindContainingBox(Cuboidf[] boxes, double localX, double localY, double localZ)
    {
        // The first containing box in array order is used, and null entries are skipped.
        foreach (Cuboidf box in boxes)
        {
            if (box != null && localX > box.X1 && localX < box.X2 && localY > box.Y1 && localY < box.Y2 && localZ > box.Z1 && localZ < box.Z2)
            {
                return box;
            }
        }

        return null;
    }

    private static double ExitCoordinate(Cuboidf box, int face) => face switch
    {
        SmokeCellFaces.PositiveX => box.X2,
        SmokeCellFaces.NegativeX => box.X1,
        SmokeCellFaces.PositiveY => box.Y2,
        SmokeCellFaces.NegativeY => box.Y1,
        SmokeCellFaces.PositiveZ => box.Z2,
        _ => box.Z1
    };

    /// <summary>
    /// Every face not named positive counts as negative, including out-of-range values.
    /// </summary>
    private static int FaceSign(int face) =>
        face == SmokeCellFaces.PositiveX || face == SmokeCellFaces.PositiveY || face == SmokeCellFaces.PositiveZ ? 1 : -1;

    private static int AxisOf(int face) => face switch
    {
        SmokeCellFaces.PositiveX or SmokeCellFaces.NegativeX => Axis.X,
        SmokeCellFaces.PositiveY or SmokeCellFaces.NegativeY => Axis.Y,
        _ => Axis.Z
    };

    private static int FaceAlong(int axis, bool positive) => axis switch
    {
        Axis.X => positive ? SmokeCellFaces.PositiveX : SmokeCellFaces.NegativeX,
        Axis.Y => positive ? SmokeCellFaces.PositiveY : SmokeCellFaces.NegativeY,
        _ => positive ? SmokeCellFaces.PositiveZ : SmokeCellFaces.NegativeZ
    };

    private static double Select(int axis, double x, double y, double z) => axis switch
    {
        Axis.X => x,
        Axis.Y => y,
        _ => z
    };

    private static double Replace(int replacedAxis, int axis, double original, double replacement) =>
        replacedAxis == axis ? replacement : original;

    private static ref double Select(int axis, ref double x, ref double y, ref double z)
    {
        if (axis == Axis.X)
        {
            return ref x;
        }

        if (axis == Axis.Y)
        {
            return ref y;
        }

        return ref z;
    }

    private static ref int Select(int axis, ref int x, ref int y, ref int z)
    {
        if (axis == Axis.X)
        {
            return ref x;
        }

        if (axis == Axis.Y)
        {
            return ref y;
        }

        return ref z;
    }

    private static double FiniteComponent(double value) => double.IsFinite(value) ? value : 0;
}
