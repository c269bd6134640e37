/*
 * Turns loosely typed input (Grasshopper goo and object wrappers, object ids given as Guid or
 * text, Rhino geometry structs and classes, and nested collections of these) into a flat list of
 * boundary curves, which are closed curves unless open ones are requested. The public entry points
 * normalize the tolerance and call the recursive Collect, which unwraps each value and dispatches
 * on its type. Curve-like values go through AddClosedCurve; surfaces and solids go through
 * CollectBrepBoundaries; meshes go through CollectMeshBoundaries. Each of these tries a chain of
 * fallbacks and stops once the shared output list has grown past the count it had on entry. Curves
 * are appended to the caller's list, which is never cleared, and id lookups read the active Rhino
 * document.
 */
using System;
using Rhino;
using Rhino.Geometry;

namespace CncPath
{
    internal static class PatternInput
    {
        /// <summary>
        /// Appends closed curves found in value by calling Collect with its default closedOnly of
        /// true. A null list makes the call a no-op.
        /// </summary>
        public static void CollectPlanarBoundaries(object value, System.Collections.Generic.List<Curve> curves, double tolerance)
        {
            if (curves == null)
            {
                return;
            }
            // Zero, negative or near-zero tolerances become 0.001. With that value, joining uses
            // 0.004 and any curve of length 0.004 or less is dropped later.
            if (tolerance <= RhinoMath.ZeroTolerance)
            {
                tolerance = 0.001;
            }
            Collect(value, curves, tolerance);
        }

        /// <summary>
        /// Runs the full collection and keeps only the first curve, in input order. Returns null
        /// when nothing qualified.
        /// </summary>
        public static Curve GetFirstPlanarBoundary(object value, double tolerance)
        {
            var curves = new System.Collections.Generic.List<Curve>();
            CollectPlanarBoundaries(value, curves, tolerance);
            return curves.Count > 0 ? curves[0] : null;
        }

        /// <summary>
        /// Like CollectPlanarBoundaries, but lets the caller keep open curves when closedOnly is
        /// false.
        /// </summary>
        public static void CollectCurves(object value, System.Collections.Generic.List<Curve> curves, double tolerance, bool closedOnly)
        {
            if (curves == null)
            {
                return;
            }
            if (tolerance <= RhinoMath.ZeroTolerance)
            {
                tolerance = 0.001;
            }
            if (closedOnly)
            {
                // The tolerance is already normalized here, so the second check inside
                // CollectPlanarBoundaries changes nothing.
                CollectPlanarBoundaries(value, curves, tolerance);
            }
            else
            {
                // The false flag reaches only the Curve, Polyline, Line, Arc and goo-to-Curve
                // branches. Circles, rectangles, ellipses, breps and meshes still take the
                // closed-only defaults.
                Collect(value, curves, tolerance, false);
            }
        }

        public static Curve GetCurve(object value, double tolerance, bool closedOnly)
        {
            var curves = new System.Collections.Generic.List<Curve>();
            CollectCurves(value, curves, tolerance, closedOnly);
            return curves.Count > 0 ? curves[0] : null;
        }

        /// <summary>
        /// Recursive dispatcher: the first matching type branch handles the value and returns.
        /// Values that match no branch, such as a string that is not an id, add nothing.
        /// </summary>
        private static void Collect(object value, System.Collections.Generic.List<Curve> curves, double tolerance, bool closedOnly = true)
        {
            if (value == null || curves == null)
            {
                return;
            }

            // Unwrap has already replaced object wrappers, resolvable ids and goo with usable
            // script values. The branches below therefore mostly see plain geometry.
            var obj = Unwrap(value);
            if (obj == null)
            {
                return;
            }

            // Generic collection first.
            var enumerable = obj as System.Collections.IEnumerable;
            // Strings and Polyline are enumerable, but each must be handled as one value; a
            // Polyline would otherwise be walked point by point. Geometry and goo are also kept
            // whole rather than iterated.
            if (enumerable != null && !(obj is string) && !(obj is Polyline)
                && !(obj is Curve) && !(obj is GeometryBase) && !(obj is Grasshopper.Kernel.Types.IGH_Goo))
            {
                foreach (var item in enumerable)
                {
                    // Recursion flattens nested lists of any depth, keeps their order and passes
                    // closedOnly down unchanged.
                    Collect(item, curves, tolerance, closedOnly);
                }
                return;
            }

            if (obj is Curve curve)
            {
                AddClosedCurve(curve, curves, tolerance, closedOnly);
                return;
            }

            // Circles, rectangles and ellipses are closed by construction, so the default
            // closedOnly is passed.
            if (obj is Circle circle)
            {
                if (circle.IsValid)
                {
                    AddClosedCurve(circle.ToNurbsCurve(), curves, tolerance);
                }
                return;
            }

            if (obj is Rectangle3d rect)
            {
                if (rect.IsValid)
                {
                    AddClosedCurve(rect.ToNurbsCurve(), curves, tolerance);
                }
                return;
            }

            // A box becomes a closed solid with no naked edges, so CollectBrepBoundaries falls
            // through to the outer loop of its largest face.
            if (obj is Box box)
            {
                if (box.IsValid)
                {
                    var brep = box.ToBrep();
                    if (brep != null)
                    {
                        CollectBrepBoundaries(brep, curves, tolerance);
                    }
                }
                return;
            }

            // In closed-only mode, an open polyline is kept only if MakeClosed within tolerance
            // succeeds.
            if (obj is Polyline poly)
            {
                if (poly.IsValid)
                {
                    AddClosedCurve(new PolylineCurve(poly), curves, tolerance, closedOnly);
                }
                return;
            }

            // A single line is open, so under closedOnly it survives only if MakeClosed can close
            // it.
            if (obj is Line line)
            {
                if (line.IsValid)
                {
                    AddClosedCurve(new LineCurve(line), curves, tolerance, closedOnly);
                }
                return;
            }

            if (obj is Arc arc)
            {
                if (arc.IsValid)
                {
                    AddClosedCurve(new ArcCurve(arc), curves, tolerance, closedOnly);
                }
                return;
            }

            if (obj is Ellipse ellipse)
            {
                if (ellipse.IsValid)
                {
                    AddClosedCurve(ellipse.ToNurbsCurve(), curves, tolerance);
                }
                return;
            }

            if (obj is Brep brepValue)
            {
                CollectBrepBoundaries(brepValue, curves, tolerance);
                return;
            }

            // The face is copied into a standalone brep so the same boundary routine applies. Any
            // exception simply skips this value.
            if (obj is BrepFace brepFace)
            {
                Brep face = null;
                try
                {
                    face = brepFace.DuplicateFace(false);
                }
                catch
                {
                    face = null;
                }

                if (face != null)
                {
                    CollectBrepBoundaries(face, curves, tolerance);
                }
                return;
            }

            if (obj is Surface surface)
            {
                Brep brepFromSurface = null;
                try
                {
                    brepFromSurface = surface.ToBrep();
                }
                catch
                {
                    brepFromSurface = null;
                }

                if (brepFromSurface != null)
                {
                    CollectBrepBoundaries(brepFromSurface, curves, tolerance);
                }
                return;
            }

            if (obj is Extrusion extrusion)
            {
                Brep brepFromExtrusion = null;
                try
                {
                    brepFromExtrusion = extrusion.ToBrep();
                }
                catch
                {
                    brepFromExtrusion = null;
                }

                if (brepFromExtrusion != null)
                {
                    CollectBrepBoundaries(brepFromExtrusion, curves, tolerance);
                }
                return;
            }

            if (obj is Mesh meshValue)
            {
                CollectMeshBoundaries(meshValue, curves, tolerance);
                return;
            }

            // GH goo wrappers.
            if (obj is Grasshopper.Kernel.Types.GH_Circle ghCircle)
            {
                // These goo branches run only when Unwrap could not swap the goo for its script
                // value: it threw, returned null or returned the same object.
                var circleValue = ghCircle.Value;
                if (circleValue.IsValid)
                {
                    AddClosedCurve(circleValue.ToNurbsCurve(), curves, tolerance);
                }
                return;
            }

            if (obj is Grasshopper.Kernel.Types.GH_Rectangle ghRectangle)
            {
                var rectValue = ghRectangle.Value;
                if (rectValue.IsValid)
                {
                    AddClosedCurve(rectValue.ToNurbsCurve(), curves, tolerance);
                }
                return;
            }

            if (obj is Grasshopper.Kernel.Types.GH_Box ghBox)
            {
                var boxValue = ghBox.Value;
                if (boxValue.IsValid)
                {
                    var brep = boxValue.ToBrep();
                    if (brep != null)
                    {
                        CollectBrepBoundaries(brep, curves, tolerance);
                    }
                }
                return;
            }

            if (obj is Grasshopper.Kernel.Types.GH_Brep ghBrep)
            {
                var brep = ghBrep.Value;
                if (brep != null)
                {
                    CollectBrepBoundaries(brep, curves, tolerance);
                }
                return;
            }

            if (obj is Grasshopper.Kernel.Types.GH_Mesh ghMesh)
            {
                var mesh = ghMesh.Value;
                if (mesh != null)
                {
                    CollectMeshBoundaries(mesh, curves, tolerance);
                }
                return;
            }

            // The casts are tried in a fixed order and the first success wins. Curve is tried
            // first, so goo that casts to a curve keeps the caller's closedOnly flag.
            if (obj is Grasshopper.Kernel.Types.IGH_Goo gooValue)
            {
                if (gooValue.CastTo(out Curve curveValue)
                    && curveValue != null
                    && curveValue.IsValid)
                {
                    AddClosedCurve(curveValue, curves, tolerance, closedOnly);
                    return;
                }

                if (gooValue.CastTo(out Circle castedCircle) && castedCircle.IsValid)
                {
                    AddClosedCurve(castedCircle.ToNurbsCurve(), curves, tolerance);
                    return;
                }

                if (gooValue.CastTo(out Rectangle3d castedRectangle) && castedRectangle.IsValid)
                {
                    AddClosedCurve(castedRectangle.ToNurbsCurve(), curves, tolerance);
                    return;
                }

                if (gooValue.CastTo(out Box castedBox) && castedBox.IsValid)
                {
                    var brep = castedBox.ToBrep();
                    if (brep != null)
                    {
                        CollectBrepBoundaries(brep, curves, tolerance);
                    }
                    return;
                }

                if (gooValue.CastTo(out Brep castedBrep) && castedBrep != null && castedBrep.IsValid)
                {
                    CollectBrepBoundaries(castedBrep, curves, tolerance);
                    return;
                }

                if (gooValue.CastTo(out Surface castedSurface) && castedSurface != null && castedSurface.IsValid)
                {
                    var brep = castedSurface.ToBrep();
                    if (brep != null)
                    {
                        CollectBrepBoundaries(brep, curves, tolerance);
                    }
                    return;
                }

                if (gooValue.CastTo(out Extrusion castedExtrusion) && castedExtrusion != null)
                {
                    var brep = castedExtrusion.ToBrep();
                    if (brep != null)
                    {
                        CollectBrepBoundaries(brep, curves, tolerance);
                    }
                    return;
                }

                if (gooValue.CastTo(out Mesh castedMesh) && castedMesh != null && castedMesh.IsValid)
                {
                    CollectMeshBoundaries(castedMesh, curves, tolerance);
                    return;
                }
            }
        }

        /// <summary>
        /// Unwrapping order matters. Object wrappers are peeled first, then an id is resolved to
        /// document geometry, then goo is replaced by its script value. Each step recurses so that
        /// layered wrappers resolve fully.
        /// </summary>
        private static object Unwrap(object value)
        {
            if (value is null) return null;

            if (value is Grasshopper.Kernel.Types.GH_ObjectWrapper wrapper)
            {
                return Unwrap(wrapper.Value);
            }

            var resolved = ResolveGuid(value);
            if (resolved != null)
            {
                return resolved;
            }

            if (value is Grasshopper.Kernel.Types.IGH_Goo goo)
            {
                try
                {
                    var sv = goo.ScriptVariable();
                    // The reference check stops infinite recursion when a goo returns itself as
                    // its script value.
                    if (sv != null && sv != value)
                    {
                        return Unwrap(sv);
                    }
                }
                catch { }
            }

            // When nothing applies, the value comes back unchanged, and Collect's type branches
            // decide whether it is usable.
            return value;
        }

        /// <summary>
        /// Maps a Guid, or text that parses as one, to a copy of that object's geometry in the
        /// active document. Any other input, a missing document or an unknown id yields null, so
        /// Unwrap carries on with the original value.
        /// </summary>
        private static object ResolveGuid(object value)
        {
            if (value is null) return null;

            Guid id;
            if (value is Guid guid)
            {
                id = guid;
            }
            else if (value is string text)
            {
                if (string.IsNullOrWhiteSpace(text)) return null;
                if (!Guid.TryParse(text, out id)) return null;
            }
            else
            {
                return null;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc is null) return null;

            var obj = doc.Objects.FindId(id);
            if (obj is null || obj.Geometry is null)
            {
                return null;
            }

            // The copy keeps later processing away from the document's own object.
            return obj.Geometry.Duplicate();
        }

        /// <summary>
        /// Validates the curve, works on a duplicate so the caller's curve is never altered by
        /// MakeClosed, and rejects curves that stay open when closure is required. It also rejects
        /// curves too short to matter. Every accepted curve in this file enters the list through
        /// here.
        /// </summary>
        private static void AddClosedCurve(Curve input, System.Collections.Generic.List<Curve> curves, double tolerance, bool closedOnly = true)
        {
            if (input == null || !input.IsValid || curves == null)
            {
                return;
            }

            var duplicated = input.DuplicateCurve();
            if (duplicated == null || !duplicated.IsValid)
            {
                return;
            }

            if (closedOnly && !duplicated.IsClosed)
            {
                try
                {
                    // The bool result of MakeClosed is ignored, because IsClosed is checked again
                    // right after. A throw leaves the curve open so it is skipped.
                    duplicated.MakeClosed(tolerance);
                }
                catch
                {
                    // Ignore invalid curve attempts; caller keeps other curves.
                }
            }

            if (closedOnly && !duplicated.IsClosed)
            {
                return;
            }

            // Minimum length is four tolerances. For example, with tolerance 0.01, a closed curve
            // of length 0.04 is dropped and one of 0.05 is kept.
            if (duplicated.GetLength() <= tolerance * 4)
            {
                return;
            }

            curves.Add(duplicated);
        }

        /// <summary>
        /// Extracts boundaries in three tiers. The first is naked edges joined into loops. The
        /// second is the outer loop of the largest-area face, then that face's own naked edges. The
        /// third is all edges joined. Progress is measured against previousCount because the shared
        /// list may already hold curves from earlier inputs.
        /// </summary>
        private static void CollectBrepBoundaries(Brep brepInput, System.Collections.Generic.List<Curve> curves, double tolerance)
        {
            if (brepInput == null || !brepInput.IsValid || curves == null)
            {
                return;
            }

            int previousCount = curves.Count;

            // A naked Brep boundary is usually enough for planar shape/surface/box/rectangle/circle.
            Curve[] nakedCurves = null;
            try
            {
                // Both outer and inner naked edges are requested. A trimmed planar face with a
                // hole therefore yields its outline and the hole loop.
                nakedCurves = brepInput.DuplicateNakedEdgeCurves(true, true);
            }
            catch
            {
                nakedCurves = null;
            }

            if (nakedCurves != null && nakedCurves.Length > 0)
            {
                AddJoinedCurves(nakedCurves, curves, tolerance);
                // If the naked edges existed but none joined into an acceptable closed curve, the
                // face-based tiers are tried next.
                if (curves.Count > previousCount)
                {
                    return;
                }
            }

            // Fallback for open/solid wrappers: use the largest outer planar face first,
            // then edge curves if no face loop can be extracted.
            int bestFaceIndex = -1;
            // Starting at -1 lets a face with zero area still be chosen. The strict comparison
            // below keeps the earliest face on ties.
            double bestArea = -1.0;
            for (int i = 0; i < brepInput.Faces.Count; i++)
            {
                Brep faceBrep = null;
                try
                {
                    faceBrep = brepInput.Faces[i].DuplicateFace(false);
                }
                catch
                {
                    faceBrep = null;
                }

                if (faceBrep == null || !faceBrep.IsValid)
                {
                    continue;
                }

                AreaMassProperties amp = null;
                try
                {
                    amp = AreaMassProperties.Compute(faceBrep);
                }
                catch
                {
                    amp = null;
                }

                // Faces whose area computation fails or returns null are never selected.
                if (amp != null && amp.Area > bestArea)
                {
                    bestArea = amp.Area;
                    bestFaceIndex = i;
                }
            }

            if (bestFaceIndex >= 0)
            {
                var face = brepInput.Faces[bestFaceIndex];
                for (int li = 0; li < face.Loops.Count; li++)
                {
                    var loop = face.Loops[li];
                    // Only outer loops are used in this tier, so holes of the chosen face are
                    // ignored here.
                    if (loop == null || loop.LoopType != BrepLoopType.Outer)
                    {
                        continue;
                    }

                    Curve loopCurve = null;
                    try
                    {
                        loopCurve = loop.To3dCurve();
                    }
                    catch
                    {
                        loopCurve = null;
                    }

                    if (loopCurve == null || !loopCurve.IsValid)
                    {
                        continue;
                    }

                    AddClosedCurve(loopCurve, curves, tolerance);
                    // Stops after the first outer loop that was accepted.
                    if (curves.Count > previousCount)
                    {
                        return;
                    }
                }

                // Use the naked edges of the selected face on its own.
                Brep faceBrepValue = null;
                try
                {
                    // Reached when the outer loop could not be turned into an acceptable curve.
                    // The face is then copied again so that its own naked edges, which always
                    // bound a single face, can be tried.
                    faceBrepValue = face.DuplicateFace(false);
                }
                catch
                {
                    faceBrepValue = null;
                }

                if (faceBrepValue != null && faceBrepValue.IsValid)
                {
                    Curve[] faceNakedCurves = null;
                    try
                    {
                        faceNakedCurves = faceBrepValue.DuplicateNakedEdgeCurves(true, true);
                    }
                    catch
                    {
                        faceNakedCurves = null;
                    }

                    if (faceNakedCurves != null && faceNakedCurves.Length > 0)
                    {
                        AddJoinedCurves(faceNakedCurves, curves, tolerance);
                        if (curves.Count > previousCount)
                        {
                            return;
                        }
                    }
                }
            }

            // Last tier: every edge, including interior ones, is joined with the others. Whatever
            // closed results pass AddClosedCurve are added, with no further success check.
            Curve[] edgeCurves = null;
            try
            {
                edgeCurves = brepInput.DuplicateEdgeCurves(true);
            }
            catch
            {
                edgeCurves = null;
            }

            if (edgeCurves != null && edgeCurves.Length > 0)
            {
                AddJoinedCurves(edgeCurves, curves, tolerance);
            }
        }

        /// <summary>
        /// Tries mesh naked-edge polylines first, then a brep built from the mesh through the brep
        /// tiers, and finally the largest face of the mesh's bounding box. A later step runs only
        /// when the earlier ones added nothing.
        /// </summary>
        private static void CollectMeshBoundaries(Mesh meshInput, System.Collections.Generic.List<Curve> curves, double tolerance)
        {
            if (meshInput == null || !meshInput.IsValid || curves == null)
            {
                return;
            }

            int previousCount = curves.Count;

            Polyline[] nakedEdges = null;
            try
            {
                nakedEdges = meshInput.GetNakedEdges();
            }
            catch
            {
                nakedEdges = null;
            }

            if (nakedEdges != null && nakedEdges.Length > 0)
            {
                for (int i = 0; i < nakedEdges.Length; i++)
                {
                    var poly = nakedEdges[i];
                    if (!poly.IsValid)
                    {
                        continue;
                    }

                    // Each naked-edge polyline is offered separately. An open one is kept only if
                    // MakeClosed succeeds.
                    AddClosedCurve(new PolylineCurve(poly), curves, tolerance);
                }

                if (curves.Count > previousCount)
                {
                    return;
                }
            }

            // Fallback: treat mesh as brep and reuse the same boundary logic.
            Brep fromMesh = null;
            try
            {
                // A closed mesh has no naked edges and reaches this point. Its brep then has no
                // naked edges either, so the largest converted face usually supplies the loop.
                fromMesh = Brep.CreateFromMesh(meshInput, true);
            }
            catch
            {
                fromMesh = null;
            }

            if (fromMesh != null && fromMesh.IsValid)
            {
                CollectBrepBoundaries(fromMesh, curves, tolerance);
                if (curves.Count > previousCount)
                {
                    return;
                }
            }

            // Last resort: use the largest face of the mesh bounding box.
            var meshBox = meshInput.GetBoundingBox(true);
            if (meshBox.IsValid)
            {
                // This is the last step of the mesh chain. It yields an axis-aligned rectangle
                // that ignores the mesh's actual outline.
                AddBoundingBoxFace(meshBox, curves, tolerance);
            }
        }

        /// <summary>
        /// Joins pieces within four tolerances and offers each joined result to AddClosedCurve. If
        /// joining throws or returns nothing, the raw pieces are offered one by one, and each then
        /// needs to be closed on its own.
        /// </summary>
        private static void AddJoinedCurves(Curve[] inputCurves, System.Collections.Generic.List<Curve> curves, double tolerance)
        {
            if (inputCurves == null || inputCurves.Length == 0 || curves == null)
            {
                return;
            }

            Curve[] joined = null;
            try
            {
                joined = Curve.JoinCurves(inputCurves, tolerance * 4);
            }
            catch
            {
                joined = null;
            }

            if (joined != null && joined.Length > 0)
            {
                for (int i = 0; i < joined.Length; i++)
                {
                    AddClosedCurve(joined[i], curves, tolerance);
                }
            }
            else
            {
                for (int i = 0; i < inputCurves.Length; i++)
                {
                    AddClosedCurve(inputCurves[i], curves, tolerance);
                }
            }
        }

        /// <summary>
        /// Adds the largest of the three axis-aligned bounding-box faces as a closed rectangle,
        /// placed at the box's minimum coordinate on the dropped axis.
        /// </summary>
        private static void AddBoundingBoxFace(BoundingBox box, System.Collections.Generic.List<Curve> curves, double tolerance)
        {
            if (!box.IsValid || curves == null)
            {
                return;
            }

            double dx = Math.Abs(box.Max.X - box.Min.X);
            double dy = Math.Abs(box.Max.Y - box.Min.Y);
            double dz = Math.Abs(box.Max.Z - box.Min.Z);
            // A box no larger than tolerance on every axis is treated as a point and adds nothing.
            if (dx <= tolerance && dy <= tolerance && dz <= tolerance)
            {
                return;
            }

            double planeXY = dx * dy;
            double planeXZ = dx * dz;
            double planeYZ = dy * dz;
            var pts = new System.Collections.Generic.List<Point3d>();

            // Ties go to XY, then XZ. For example, extents dx=10, dy=2, dz=5 give XY=20, XZ=50,
            // YZ=10, so the XZ rectangle at y = Min.Y is used.
            if (planeXY >= planeXZ && planeXY >= planeYZ)
            {
                double z = box.Min.Z;
                pts.Add(new Point3d(box.Min.X, box.Min.Y, z));
                pts.Add(new Point3d(box.Max.X, box.Min.Y, z));
                pts.Add(new Point3d(box.Max.X, box.Max.Y, z));
                pts.Add(new Point3d(box.Min.X, box.Max.Y, z));
                // Repeating the first point closes the polyline, so the resulting PolylineCurve
                // already counts as closed in AddClosedCurve.
                pts.Add(new Point3d(box.Min.X, box.Min.Y, z));
            }
            else if (planeXZ >= planeXY && planeXZ >= planeYZ)
            {
                double y = box.Min.Y;
                pts.Add(new Point3d(box.Min.X, y, box.Min.Z));
                pts.Add(new Point3d(box.Max.X, y, box.Min.Z));
                pts.Add(new Point3d(box.Max.X, y, box.Max.Z));
                pts.Add(new Point3d(box.Min.X, y, box.Max.Z));
                pts.Add(new Point3d(box.Min.X, y, box.Min.Z));
            }
            else
            {
                double x = box.Min.X;
                pts.Add(new Point3d(x, box.Min.Y, box.Min.Z));
                pts.Add(new Point3d(x, box.Max.Y, box.Min.Z));
                pts.Add(new Point3d(x, box.Max.Y, box.Max.Z));
                pts.Add(new Point3d(x, box.Min.Y, box.Max.Z));
                pts.Add(new Point3d(x, box.Min.Y, box.Min.Z));
            }

            var poly = new Polyline(pts);
            if (poly.IsValid)
            {
                AddClosedCurve(new PolylineCurve(poly), curves, tolerance);
            }
        }
    }
}
