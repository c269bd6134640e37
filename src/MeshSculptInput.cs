/*
 * Turns loosely typed Grasshopper inputs into what the sculpting code needs: a Mesh, or a brush
 * type index from 0 to 3. ToMesh unwraps its input recursively until it reaches a mesh, or returns
 * null. ToBrushType accepts numbers, numeric text or named aliases, and falls back to 0 on
 * anything it cannot read.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace CncPath
{
    public static class MeshSculptInput
    {
        /// <summary>
        /// Checks run from the direct type match to the general goo cast. The mesh found is
        /// returned as-is, so callers that edit it should duplicate it first.
        /// </summary>
        public static Mesh ToMesh(object value)
        {
            if (value == null)
            {
                return null;
            }

            var directMesh = value as Mesh;
            if (directMesh != null)
            {
                return directMesh;
            }

            var ghMesh = value as GH_Mesh;
            if (ghMesh != null)
            {
                return ghMesh.Value;
            }

            var wrapper = value as GH_ObjectWrapper;
            if (wrapper != null)
            {
                // A wrapper may hold any object, including another wrapper, so the inner value
                // goes back through the same checks.
                return ToMesh(wrapper.Value);
            }

            var goo = value as IGH_Goo;
            Mesh casted;
            if (goo != null && goo.CastTo(out casted) && casted != null)
            {
                return casted;
            }

            return null;
        }

        /// <summary>
        /// Unknown names, null and any conversion error all map to 0, the spherical brush.
        /// </summary>
        public static int ToBrushType(object value)
        {
            if (value == null)
            {
                return 0;
            }

            try
            {
                var ghInteger = value as GH_Integer;
                if (ghInteger != null)
                {
                    return ClampBrushType(ghInteger.Value);
                }

                var ghNumber = value as GH_Number;
                if (ghNumber != null)
                {
                    // Numbers are rounded before clamping, so 1.6 gives 2 and 7.0 gives 3.
                    return ClampBrushType((int)Math.Round(ghNumber.Value));
                }

                var ghString = value as GH_String;
                if (ghString != null)
                {
                    // The string's text re-enters this method and reaches the name matching below,
                    // since a plain string is none of the Grasshopper types.
                    return ToBrushType(ghString.Value);
                }

                var text = value.ToString();
                if (text == null)
                {
                    return 0;
                }

                text = text.Trim().ToLowerInvariant();

                if (text == "sphere" || text == "spherical" || text == "کره" || text == "کره ای" || text == "کره\u200Cای")
                {
                    return 0;
                }

                if (text == "parabola" || text == "parabolic" || text == "پارابولا")
                {
                    return 1;
                }

                if (text == "mountain" || text == "cone" || text == "angle" || text == "angled" ||
                    text == "کوه" || text == "زاویه" || text == "زاویه دار" || text == "زاویه\u200Cدار")
                {
                    return 2;
                }

                if (text == "noise" || text == "نویز")
                {
                    return 3;
                }

                // Any other value, such as the text "2", is converted and clamped. Text that is
                // not a whole number, like "2.5" or "brush", throws and ends in the catch as 0.
                return ClampBrushType(Convert.ToInt32(value));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Keeps results inside the four brush types that ComputeFalloff in MeshSculptState handles
        /// by number.
        /// </summary>
        private static int ClampBrushType(int value)
        {
            if (value < 0)
            {
                return 0;
            }

            if (value > 3)
            {
                return 3;
            }

            return value;
        }
    }
}
