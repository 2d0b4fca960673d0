// Stands in for the game's Utils: small helpers on names, distances, transforms and byte buffers.
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static Camera GetMainCamera() => Camera.main;

    /// <summary>
    /// searchType is ignored, so the search is always depth-first, even when BreadthFirst is asked
    /// for.
    /// </summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType)
    {
        if (aParent == null) return null;
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName, searchType);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// last, acceleration, deacceleration and minDegreesDelta are ignored, so this turns at a
    /// steady rate of at most maxDegreesDelta, with no easing.
    /// </summary>
    public static Quaternion RotateTorwardsSmooth(Quaternion from, Quaternion to, Quaternion last, float maxDegreesDelta, float acceleration, float deacceleration, float minDegreesDelta)
        => Quaternion.RotateTowards(from, to, maxDegreesDelta);

    public static byte[] Decompress(byte[] inputArray)
    {
        using (var input = new GZipStream(new MemoryStream(inputArray), CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            input.CopyTo(output);
            return output.ToArray();
        }
    }
}
