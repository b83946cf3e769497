// Stand-in for Kerbal Space Program's own types, which can't be had here: only the members that
// DuneWorm and its example call. The terrain is a smooth sphere round each body's centre.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Math = System.Math;

[System.AttributeUsage(System.AttributeTargets.Class)]
public class KSPAddon : System.Attribute
{
    public enum Startup
    {
        /// <summary>
        /// Only Flight here; the game's enum also has values for its other scenes, such as MainMenu
        /// and SpaceCentre.
        /// </summary>
        Flight
    }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class KSPUtil
{
    // The game's folder, which holds GameData/.
    public static string ApplicationRootPath = Directory.GetCurrentDirectory();
}

public static class HighLogic
{
    public static bool LoadedSceneIsFlight;
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
}

public class FlightCamera
{
    public static FlightCamera fetch;
    public Camera mainCamera;
}

public static class TimeWarp
{
    public static float deltaTime;
}

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3d zero => default;

    public double sqrMagnitude => Dot(this, this);

    public double magnitude => Math.Sqrt(sqrMagnitude);

    public Vector3d normalized => magnitude > 1e-12 ? this * (1.0 / magnitude) : zero;

    public void Normalize()
    {
        this = normalized;
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);

    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);

    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);

    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);

    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static double Distance(Vector3d a, Vector3d b) => (a - b).magnitude;
}

public class CelestialBody
{
    public string bodyName;
    public Vector3d position;
    public double Radius;

    // Latitude and longitude in degrees: latitude towards +y, longitude from +x towards +z.
    public double GetLatitude(Vector3d worldPosition)
    {
        return Math.Asin(Math.Clamp((worldPosition - position).normalized.y, -1.0, 1.0)) * 180.0 / Math.PI;
    }

    public double GetLongitude(Vector3d worldPosition)
    {
        Vector3d local = worldPosition - position;
        return Math.Atan2(local.z, local.x) * 180.0 / Math.PI;
    }

    public double TerrainAltitude(double lat, double lon)
    {
        // Always 0 here, unlike the game, which gives the height of the body's terrain at that
        // latitude and longitude.
        return 0.0;
    }

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double latRad = lat * Math.PI / 180.0, lonRad = lon * Math.PI / 180.0;
        Vector3d up = new Vector3d(Math.Cos(latRad) * Math.Cos(lonRad), Math.Sin(latRad), Math.Cos(latRad) * Math.Sin(lonRad));
        return position + up * (Radius + alt);
    }
}

public class Vessel : MonoBehaviour
{
    public CelestialBody mainBody;
    public List<Part> parts = new List<Part>();

    public Vector3d GetWorldPos3D()
    {
        return transform.position;
    }

    public void Die()
    {
        Debug.Log("[Vessel] " + gameObject.name + " was destroyed.");
        if (ReferenceEquals(FlightGlobals.ActiveVessel, this))
            FlightGlobals.ActiveVessel = null;
        Destroy(gameObject);
    }
}

/// <summary>
/// A plain object with no GameObject of its own here, unlike the game's Part, which is a
/// MonoBehaviour on its own object.
/// </summary>
public class Part : UnityEngine.Object
{
    public Vessel vessel;

    public void explode()
    {
        Debug.Log("[Part] " + name + " exploded.");
        vessel.parts.Remove(this);
        Destroy(this);
        if (vessel.parts.Count == 0)
            vessel.Die();
    }
}

public class ConfigNode
{
    public string name;
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    // Reads the game's cfg format: NAME { key = value }, nested nodes and // comments; a brace
    // may stand on the name's line or on its own. Gives the file's root node.
    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path))
            return null;

        ConfigNode root = new ConfigNode { name = "root" };
        ConfigNode node = root;
        Stack<ConfigNode> parents = new Stack<ConfigNode>();
        string pendingName = null;
        foreach (string line in File.ReadAllLines(path))
        {
            foreach (string piece in Regex.Split(line.Split("//")[0], "([{}])"))
            {
                string text = piece.Trim();
                int equals = text.IndexOf('=');
                if (text == "{")
                {
                    ConfigNode child = new ConfigNode { name = pendingName };
                    node.nodes.Add(child);
                    parents.Push(node);
                    node = child;
                }
                else if (text == "}")
                {
                    node = parents.Count > 0 ? parents.Pop() : root;
                }
                else if (equals >= 0)
                {
                    node.values.Add(new KeyValuePair<string, string>(text.Substring(0, equals).Trim(), text.Substring(equals + 1).Trim()));
                }
                else if (text.Length > 0)
                {
                    pendingName = text;
                }
            }
        }
        return root;
    }

    public ConfigNode GetNode(string name)
    {
        return nodes.Find(n => n.name == name);
    }

    public bool HasValue(string name)
    {
        return values.Exists(v => v.Key == name);
    }

    public string GetValue(string name)
    {
        return values.Find(v => v.Key == name).Value;
    }
}

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();

    private static bool Exists(string url, string extension)
    {
        // The file is looked for on disk at each call, whereas the game looks up what it loaded
        // from GameData at startup.
        return File.Exists(Path.Combine(KSPUtil.ApplicationRootPath, "GameData", url + extension));
    }

    // A new, inactive object for GameData/<url>.mu, or null where there is none.
    public GameObject GetModel(string url)
    {
        if (!Exists(url, ".mu"))
            return null;

        GameObject model = new GameObject(Path.GetFileName(url));
        model.SetActive(false);
        return model;
    }

    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        // asNormalMap is ignored here; the game uses it to choose the normal-map form of the
        // texture.
        return Exists(url, ".png") ? new Texture2D { name = url } : null;
    }
}
