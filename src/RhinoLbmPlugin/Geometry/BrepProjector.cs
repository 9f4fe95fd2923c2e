using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RhinoLbmPlugin.Geometry;

// Turns building Breps into closed obstacle curves lying in the simulation plane.
public static class BrepProjector
{
    public static List<Curve> ProjectToClosedCurves(IEnumerable<Brep> breps, Plane plane, RhinoDoc doc, out List<string> warnings)
    {
        var curves = new List<Curve>();
        warnings = new List<string>();
        var index = 0;
        foreach (var brep in breps)
        {
            var added = false;
            // A null mesh array or outline array counts as empty; open outlines are dropped.
            foreach (var mesh in Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh) ?? [])
            {
                foreach (var outline in mesh.GetOutlines(plane) ?? [])
                {
                    var curve = new PolylineCurve(outline);
                    if (curve.IsClosed)
                    {
                        curves.Add(curve);
                        added = true;
                    }
                }
            }

            // Index counts every input Brep, so warnings match input positions.
            if (!added)
            {
                warnings.Add($"Brep {index} gave no closed outline in the domain plane and was skipped.");
            }

            index++;
        }

        return curves;
    }

    public static List<Curve> SectionToClosedCurves(IEnumerable<Brep> breps, Plane plane, RhinoDoc doc, out List<string> warnings)
    {
        var curves = new List<Curve>();
        warnings = new List<string>();
        var index = 0;
        foreach (var brep in breps)
        {
            Intersection.BrepPlane(brep, plane, doc.ModelAbsoluteTolerance, out var sections, out _);
            // Open section curves are dropped; only a Brep with no closed section gets a warning.
            var closed = (sections ?? []).Where(curve => curve.IsClosed).ToList();
            if (closed.Count == 0)
            {
                warnings.Add($"Brep {index} is not cut by the section plane.");
            }

            curves.AddRange(closed);
            index++;
        }

        return curves;
    }

    public static List<Brep> ExtractBreps(IEnumerable<ObjRef> objRefs)
    {
        var breps = new List<Brep>();
        foreach (var objRef in objRefs)
        {
            var brep = objRef.Brep();
            // Refs that yield no Brep are skipped without a warning.
            if (brep is not null)
            {
                breps.Add(brep);
            }
        }

        return breps;
    }
}
