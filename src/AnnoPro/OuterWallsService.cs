/*
 * Selects and measures the outer walls of a Revit model in plan. Each wall is reduced to its
 * location line and its Orientation vector flattened to XY, and walls are compared pairwise
 * through dot products with that direction and its perpendicular. The three filters and the
 * boundary trace each return a subset of the given walls, or the input list unchanged when they
 * cannot decide. GroupCoplanarWalls buckets walls by facing, ComputeExteriorCorner intersects
 * outer face lines at a wall end, and the solid and face helpers read wall geometry.
 * WallSelectionFilter restricts interactive picking, and no method keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace AnnoPro
{
    internal static class OuterWallsService
    {
        /// <summary>
        /// Keeps each wall that has no other same-facing wall further along its orientation
        /// overlapping it sideways. Example: two walls facing +X at x=0 and x=10, both spanning y
        /// 0..20; the x=0 wall has one ahead, so only the x=10 wall is kept.
        /// </summary>
        public static List<Wall> FilterOuterWalls(List<Wall> walls)
        {
            if (walls.Count <= 1) return walls;
            var result = new List<Wall>();
            foreach (var wall in walls)
            {
                // perp is orientation turned 90 degrees counterclockwise and measures positions
                // along the wall's length.
                var orientation = new XYZ(wall.Orientation.X, wall.Orientation.Y, 0).Normalize();
                var perp = new XYZ(-orientation.Y, orientation.X, 0);
                var locCurve = (wall.Location as LocationCurve)?.Curve as Line;
                // Walls without a straight location line cannot be compared, so they are kept
                // rather than dropped.
                if (locCurve == null)
                {
                    result.Add(wall);
                    continue;
                }
                // Normalized parameter 0.5 is the midpoint; pos is its offset along the facing
                // direction.
                var p = locCurve.Evaluate(0.5, true);
                var pos = new XYZ(p.X, p.Y, 0).DotProduct(orientation);
                var p0 = new XYZ(locCurve.GetEndPoint(0).X, locCurve.GetEndPoint(0).Y, 0);
                var p1 = new XYZ(locCurve.GetEndPoint(1).X, locCurve.GetEndPoint(1).Y, 0);
                var dist0 = p0.DotProduct(perp);
                var dist1 = p1.DotProduct(perp);
                var spanMin = Math.Min(dist0, dist1);
                var spanMax = Math.Max(dist0, dist1);
                var hasWallBehind = walls.Any(other =>
                {
                    if (other.Id == wall.Id) return false;
                    var otherOrient = new XYZ(other.Orientation.X, other.Orientation.Y, 0).Normalize();
                    // A cosine of 0.99 accepts only walls facing within about 8 degrees of this
                    // one, so opposite-facing walls never count.
                    if (otherOrient.DotProduct(orientation) < 0.99) return false;
                    var otherLine = (other.Location as LocationCurve)?.Curve as Line;
                    if (otherLine == null) return false;
                    var otherP = otherLine.Evaluate(0.5, true);
                    var otherPos = new XYZ(otherP.X, otherP.Y, 0).DotProduct(orientation);
                    // The other wall must lie more than 0.01 model units further out along the
                    // facing direction.
                    if (otherPos <= pos + 0.01) return false;
                    var o0 = new XYZ(otherLine.GetEndPoint(0).X, otherLine.GetEndPoint(0).Y, 0);
                    var o1 = new XYZ(otherLine.GetEndPoint(1).X, otherLine.GetEndPoint(1).Y, 0);
                    var otherMin = Math.Min(o0.DotProduct(perp), o1.DotProduct(perp));
                    var otherMax = Math.Max(o0.DotProduct(perp), o1.DotProduct(perp));
                    // Spans must overlap by more than 0.1 on each side, so walls that only meet
                    // end to end are ignored: spans 0..10 and 9.95..20 do not count.
                    return otherMax > spanMin + 0.1 && otherMin < spanMax - 0.1;
                });
                if (!hasWallBehind) result.Add(wall);
            }
            // If every wall was dropped, the input list is returned instead of an empty one.
            return result.Count > 0 ? result : walls;
        }

        /// <summary>
        /// Walks the outer loop of the wall graph counterclockwise, starting at the leftmost node
        /// and, at each node, taking the unused wall reached by the smallest counterclockwise turn
        /// from the direction just arrived from.
        /// </summary>
        public static List<Wall> TraceExteriorBoundary(List<Wall> walls)
        {
            if (walls.Count <= 2) return walls;
            var wallLines = new List<(Wall wall, XYZ p0, XYZ p1)>();
            foreach (var wall in walls)
            {
                var curve = (wall.Location as LocationCurve)?.Curve as Line;
                if (curve == null) continue;
                var p0 = new XYZ(curve.GetEndPoint(0).X, curve.GetEndPoint(0).Y, 0);
                var p1 = new XYZ(curve.GetEndPoint(1).X, curve.GetEndPoint(1).Y, 0);
                wallLines.Add((wall, p0, p1));
            }

            // Walls without straight lines are left out of the graph and therefore of any traced
            // path.
            if (wallLines.Count <= 2) return walls;

            // Endpoints closer than 0.5 merge into one node; a node keeps the position of the
            // first endpoint that created it.
            var tolerance = 0.5;
            var nodes = new List<XYZ>();
            // Entry 2*i+e holds the node index of end e of wallLines[i].
            var wallEndpoints = new int[wallLines.Count * 2];
            for (int i = 0; i < wallLines.Count; i++)
            {
                for (int e = 0; e < 2; e++)
                {
                    var pt = e == 0 ? wallLines[i].p0 : wallLines[i].p1;
                    int nodeIdx = -1;
                    for (int n = 0; n < nodes.Count; n++)
                    {
                        if (nodes[n].DistanceTo(pt) < tolerance)
                        {
                            nodeIdx = n;
                            break;
                        }
                    }
                    if (nodeIdx < 0)
                    {
                        nodeIdx = nodes.Count;
                        nodes.Add(pt);
                    }
                    wallEndpoints[2 * i + e] = nodeIdx;
                }
            }

            var adjacency = new Dictionary<int, List<(int wallIdx, int otherNode)>>();
            for (int i = 0; i < wallLines.Count; i++)
            {
                var n0 = wallEndpoints[2 * i];
                var n1 = wallEndpoints[2 * i + 1];
                // A wall whose two ends merged into one node would be a self-loop and is skipped.
                if (n0 == n1) continue;
                if (!adjacency.ContainsKey(n0)) adjacency[n0] = new List<(int, int)>();
                if (!adjacency.ContainsKey(n1)) adjacency[n1] = new List<(int, int)>();
                adjacency[n0].Add((i, n1));
                adjacency[n1].Add((i, n0));
            }

            var startNode = 0;
            for (int n = 1; n < nodes.Count; n++)
            {
                // Lowest X, ties within 1e-6 broken by lower Y; nothing lies left of this node, so
                // it is on the outer boundary.
                if (nodes[n].X < nodes[startNode].X - 1e-6 ||
                    (Math.Abs(nodes[n].X - nodes[startNode].X) < 1e-6 && nodes[n].Y < nodes[startNode].Y))
                {
                    startNode = n;
                }
            }

            if (!adjacency.ContainsKey(startNode) || adjacency[startNode].Count == 0)
                return walls;

            // The first reference points to -X, away from the building, since the start node is
            // leftmost.
            var incomingDir = new XYZ(-1, 0, 0);
            var path = new List<Wall>();
            var processedWalls = new HashSet<int>();
            var currentNode = startNode;

            // The step cap ends the walk if it never returns to the start.
            for (int step = 0; step < wallLines.Count + 1; step++)
            {
                if (!adjacency.ContainsKey(currentNode)) break;
                var options = adjacency[currentNode];
                var bestIdx = -1;
                var bestAngle = double.MaxValue;

                for (int o = 0; o < options.Count; o++)
                {
                    var (wIdx, otherNode) = options[o];
                    if (processedWalls.Contains(wIdx)) continue;

                    var nextDir = nodes[otherNode] - nodes[currentNode];
                    nextDir = new XYZ(nextDir.X, nextDir.Y, 0).Normalize();

                    // Atan2 of cross and dot gives the signed turn from incomingDir to nextDir,
                    // then mapped into (0, 2π]. Example: at start (0,0) with walls to (10,0) and
                    // (0,10), east measures π and north 3π/2, so the east wall is taken.
                    var cross = incomingDir.X * nextDir.Y - incomingDir.Y * nextDir.X;
                    var dot = incomingDir.X * nextDir.X + incomingDir.Y * nextDir.Y;
                    var angle = Math.Atan2(cross, dot);

                    if (angle < -1e-9) angle += Math.PI * 2;
                    // A direction equal to the reference counts as a full turn so it ranks last.
                    if (angle < 1e-9) angle = Math.PI * 2;

                    if (angle < bestAngle)
                    {
                        bestAngle = angle;
                        bestIdx = o;
                    }
                }

                if (bestIdx < 0) break;

                var (nextWall, next) = options[bestIdx];
                processedWalls.Add(nextWall);
                path.Add(wallLines[nextWall].wall);

                var nextPt = nodes[next];
                var curPt = nodes[currentNode];
                // The new reference points from the reached node back to the previous one.
                incomingDir = new XYZ(curPt.X - nextPt.X, curPt.Y - nextPt.Y, 0).Normalize();
                currentNode = next;

                if (currentNode == startNode) break;
            }

            // Only a loop that closes at the start with at least three walls is returned.
            if (currentNode != startNode || path.Count < 3) return walls;
            return path;
        }

        /// <summary>
        /// Drops a wall when any other wall facing more than 120 degrees away (dot below -0.5) has
        /// an endpoint within 1.0 in plan of one of its endpoints. Walls without a straight line
        /// are kept.
        /// </summary>
        public static List<Wall> FilterContinuousExteriorFace(List<Wall> walls)
        {
            return walls.Where(wall =>
            {
                var locCurve = (wall.Location as LocationCurve)?.Curve as Line;
                if (locCurve == null) return true;
                var orientation = new XYZ(wall.Orientation.X, wall.Orientation.Y, 0).Normalize();
                var endpoints = new[] { locCurve.GetEndPoint(0), locCurve.GetEndPoint(1) };
                foreach (var other in walls)
                {
                    if (other.Id == wall.Id) continue;
                    var otherLine = (other.Location as LocationCurve)?.Curve as Line;
                    if (otherLine == null) continue;
                    var otherOrient = new XYZ(other.Orientation.X, other.Orientation.Y, 0).Normalize();
                    if (orientation.DotProduct(otherOrient) >= -0.5) continue;
                    var otherEndpoints = new[] { otherLine.GetEndPoint(0), otherLine.GetEndPoint(1) };
                    foreach (var ep in endpoints)
                    {
                        if (new XYZ(ep.X - otherEndpoints[0].X, ep.Y - otherEndpoints[0].Y, 0).GetLength() < 1.0 ||
                            new XYZ(ep.X - otherEndpoints[1].X, ep.Y - otherEndpoints[1].Y, 0).GetLength() < 1.0)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }).ToList();
        }

        /// <summary>
        /// Groups walls greedily by facing alone: the first unassigned wall sets the direction and
        /// takes every unassigned wall within a 0.99 cosine, whatever its position. Group order
        /// follows the first occurrence in the input.
        /// </summary>
        public static List<List<Wall>> GroupCoplanarWalls(List<Wall> walls)
        {
            var groups = new List<List<Wall>>();
            var processed = new HashSet<ElementId>();
            foreach (var wall in walls)
            {
                if (processed.Contains(wall.Id)) continue;
                var orientation = new XYZ(wall.Orientation.X, wall.Orientation.Y, 0).Normalize();
                var group = walls.Where(w => !processed.Contains(w.Id) &&
                    new XYZ(w.Orientation.X, w.Orientation.Y, 0).Normalize().DotProduct(orientation) >= 0.99)
                    .ToList();
                foreach (var w in group) processed.Add(w.Id);
                groups.Add(group);
            }
            return groups;
        }

        /// <summary>
        /// Chooses the wall end at the low (isLeft) or high side along the perpendicular, finds the
        /// first other wall with an endpoint within 1.0 of it, and intersects both outer face
        /// lines. Example: orientation (0,1), wall (0,0)-(10,0) width 1, isLeft picks (10,0);
        /// neighbour (10,0)-(10,-10) width 1 facing ±X gives thisPos 0.5, otherPos 10.5, det -1,
        /// corner (10.5, 0.5).
        /// </summary>
        public static XYZ? ComputeExteriorCorner(Wall wall, XYZ groupOrientation, List<Wall> allWalls, bool isLeft)
        {
            var locCurve = (wall.Location as LocationCurve)?.Curve as Line;
            if (locCurve == null) return null;
            var orientationXY = new XYZ(groupOrientation.X, groupOrientation.Y, 0).Normalize();
            var perpXY = new XYZ(-orientationXY.Y, orientationXY.X, 0);
            var ep0 = locCurve.GetEndPoint(0);
            var ep1 = locCurve.GetEndPoint(1);
            var side0 = new XYZ(ep0.X, ep0.Y, 0).DotProduct(perpXY);
            var side1 = new XYZ(ep1.X, ep1.Y, 0).DotProduct(perpXY);
            var endpoint = isLeft ?
                (side0 < side1 ? ep0 : ep1) :
                (side0 > side1 ? ep0 : ep1);
            var wallMid = locCurve.Evaluate(0.5, true);
            // Midpoint offset plus half Width gives the line of the outer face along the
            // orientation.
            var thisPos = new XYZ(wallMid.X, wallMid.Y, 0).DotProduct(orientationXY) + wall.Width / 2.0;
            var perpDir = isLeft ? perpXY.Negate() : perpXY;
            foreach (var other in allWalls)
            {
                if (other.Id == wall.Id) continue;
                var otherLine = (other.Location as LocationCurve)?.Curve as Line;
                if (otherLine == null) continue;
                var oep0 = otherLine.GetEndPoint(0);
                var oep1 = otherLine.GetEndPoint(1);
                if (new XYZ(oep0.X - endpoint.X, oep0.Y - endpoint.Y, 0).GetLength() >= 1.0 &&
                    new XYZ(oep1.X - endpoint.X, oep1.Y - endpoint.Y, 0).GetLength() >= 1.0)
                    continue;
                var otherOrient = new XYZ(other.Orientation.X, other.Orientation.Y, 0).Normalize();
                // The neighbour's normal is flipped, if needed, to point away from this wall along
                // the chosen side.
                var orientedOrient = otherOrient.DotProduct(perpDir) >= 0 ? otherOrient : otherOrient.Negate();
                var otherMid = otherLine.Evaluate(0.5, true);
                var otherPos = new XYZ(otherMid.X, otherMid.Y, 0).DotProduct(orientedOrient) + other.Width / 2.0;
                var det = orientationXY.X * orientedOrient.Y - orientationXY.Y * orientedOrient.X;
                // Parallel neighbours have no single intersection and are skipped.
                if (Math.Abs(det) < 1e-6) continue;
                // Cramer's rule solves orientation·P = thisPos and orientedOrient·P = otherPos for
                // P's X and Y; Z comes from the chosen endpoint.
                var a = (thisPos * orientedOrient.Y - otherPos * orientationXY.Y) / det;
                var b = (orientationXY.X * otherPos - orientedOrient.X * thisPos) / det;
                return new XYZ(a, b, endpoint.Z);
            }
            return null;
        }

        /// <summary>
        /// Computes references so returned faces can be referenced later; only direct Solid objects
        /// with faces and positive volume are kept, nested instances are not opened.
        /// </summary>
        public static List<Solid> GetSolids(Wall wall)
        {
            var result = new List<Solid>();
            var options = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine,
            };
            foreach (GeometryObject geo in wall.get_Geometry(options))
            {
                if (geo is Solid solid && solid.Faces.Size > 0 && solid.Volume > 0)
                    result.Add(solid);
            }
            return result;
        }

        /// <summary>
        /// Returns the first planar face whose normal is almost equal to orientation, so
        /// orientation should be a unit vector; null when none matches.
        /// </summary>
        public static Face? GetFace(Wall wall, XYZ orientation)
        {
            foreach (var solid in GetSolids(wall))
            {
                foreach (Face face in solid.Faces)
                {
                    if (face is PlanarFace planar && planar.FaceNormal.IsAlmostEqualTo(orientation))
                        return planar;
                }
            }
            return null;
        }

        /// <summary>
        /// True for lines pointing straight up or straight down.
        /// </summary>
        public static bool IsLineVertical(Line line)
        {
            return line.Direction.IsAlmostEqualTo(XYZ.BasisZ) ||
                   line.Direction.IsAlmostEqualTo(-XYZ.BasisZ);
        }

        /// <summary>
        /// Lets only walls whose type function is Exterior be picked, optionally on one level;
        /// references are never selectable.
        /// </summary>
        public class WallSelectionFilter : ISelectionFilter
        {
            private readonly ElementId? _levelId;

            public WallSelectionFilter(ElementId? levelId = null)
            {
                _levelId = levelId;
            }

            public bool AllowElement(Element elem)
            {
                if (elem is not Wall wall) return false;
                // A null or invalid level id turns the level check off, and walls with no valid
                // level of their own also pass it.
                if (_levelId != null && _levelId != ElementId.InvalidElementId)
                {
                    var wallLevelId = elem.LevelId;
                    if (wallLevelId != ElementId.InvalidElementId && wallLevelId != _levelId)
                        return false;
                }
                // A wall with no WallType is rejected.
                return wall.WallType?.Function == WallFunction.Exterior;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }
    }
}
