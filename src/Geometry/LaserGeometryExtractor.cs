/*
 * Turns one Rhino object into a list of curve duplicates. A curve object is duplicated directly.
 * Any other geometry is probed by reflection in stages: Get3dCurves(true) and Get3dCurves(false),
 * then a parameterless Explode, then any public CreateCurves overload. Each later stage runs only
 * if the earlier ones produced nothing. Reflection failures are swallowed, so the result may be
 * empty but is never null.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoLaserGRBL.Diagnostics;
using System.Collections;

namespace RhinoLaserGRBL.Geometry;

internal static class LaserGeometryExtractor
{
    public static List<Curve> ExtractCurves(RhinoObject obj)
    {
        var result = new List<Curve>();
        // A null object or null geometry gives an empty list.
        if (obj is null || obj.Geometry is null)
            return result;

        if (obj.Geometry is Curve directCurve)
        {
            // Duplicating lets callers transform or join the curve without altering the document
            // object.
            result.Add(directCurve.DuplicateCurve());
            return result;
        }

        // A hatch gives its outer boundaries for true and its inner ones (holes) for false, so both
        // results are appended.
        TryMethod(obj.Geometry, "Get3dCurves", new object[] { true }, result);
        TryMethod(obj.Geometry, "Get3dCurves", new object[] { false }, result);

        // Explode is only tried when neither Get3dCurves call yielded curves, for example when the
        // geometry type has no such method.
        if (result.Count == 0)
            TryMethod(obj.Geometry, "Explode", Array.Empty<object>(), result);

        if (result.Count == 0)
            TryCreateCurves(obj.Geometry, result);

        return result;
    }

    /// <summary>
    /// Calls each public instance overload named CreateCurves with placeholder arguments: false for
    /// bool, 1.0 for double, 0 for int, the default value for other structs and null for reference
    /// types. It stops at the first overload that yields curves, and overloads that throw are
    /// skipped.
    /// </summary>
    private static void TryCreateCurves(object geometry, List<Curve> result)
    {
        try
        {
            var methods = geometry.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (var method in methods)
            {
                if (method.Name != "CreateCurves")
                    continue;

                var p = method.GetParameters();
                var args = new object?[p.Length];

                for (int i = 0; i < p.Length; i++)
                {
                    Type t = p[i].ParameterType;
                    if (t == typeof(bool))
                        args[i] = false;
                    else if (t == typeof(double))
                        args[i] = 1.0;
                    else if (t == typeof(int))
                        args[i] = 0;
                    else if (t.IsValueType)
                        args[i] = Activator.CreateInstance(t);
                    else
                        args[i] = null;
                }

                try
                {
                    AddResult(method.Invoke(geometry, args), result);
                    if (result.Count > 0)
                        return;
                }
                catch
                {
                    // Try next overload.
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Text curve extraction warning: {ex.Message}");
        }
    }

    /// <summary>
    /// Finds the overload whose parameters exactly match the runtime types of args, so { true }
    /// selects a single bool parameter. If no such method exists, nothing is added.
    /// </summary>
    private static void TryMethod(object geometry, string name, object[] args, List<Curve> result)
    {
        try
        {
            Type[] types = new Type[args.Length];
            for (int i = 0; i < args.Length; i++)
                types[i] = args[i].GetType();

            var method = geometry.GetType().GetMethod(name, types);
            if (method is null)
                return;

            AddResult(method.Invoke(geometry, args), result);
        }
        catch
        {
            // Rhino object types differ slightly between geometry versions.  We keep
            // fallback logic lenient and use whichever method returns curves.
        }
    }

    /// <summary>
    /// Accepts either one Curve or any enumerable of items. Items that are not curves are skipped,
    /// and every curve added is a duplicate.
    /// </summary>
    private static void AddResult(object? value, List<Curve> result)
    {
        if (value is null)
            return;

        if (value is Curve c)
        {
            result.Add(c.DuplicateCurve());
            return;
        }

        if (value is IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                if (item is Curve curve)
                    result.Add(curve.DuplicateCurve());
                else if (item is GeometryBase gb && gb is PolyCurve pc)
                    result.Add(pc.DuplicateCurve());
            }
        }
    }
}
