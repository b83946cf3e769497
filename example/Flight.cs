// Plays the game's part for a Flight-scene addon: the scene, the addons started as the game
// starts them, and the frames. The tests run the plug-in through these same methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Flight
{
    public const float FrameTime = 0.02f;

    private static readonly Dictionary<string, double> radii = new Dictionary<string, double> { ["Duna"] = 320000, ["Kerbin"] = 600000 };
    private static readonly List<GameObject> addons = new List<GameObject>();

    public static CelestialBody Body { get; private set; }
    public static Vessel Vessel { get; private set; }

    // A flight at latitude 0, longitude 0, altitude metres above the ground, with its addons
    // started. An earlier flight is ended first, and what it left cleared.
    public static void Start(string bodyName = "Duna", double altitude = 0)
    {
        End();
        foreach (Object leftover in Object.FindObjectsOfType<Object>())
        {
            Object.Destroy(leftover);
        }
        HighLogic.LoadedSceneIsFlight = true;
        Time.time = 0f;
        Time.timeScale = 1f;
        Time.deltaTime = TimeWarp.deltaTime = FrameTime;

        double radius = radii[bodyName];
        // The world's origin is at the vessel, as the game keeps it.
        Body = new CelestialBody { bodyName = bodyName, Radius = radius, position = new Vector3d(-radius - altitude, 0, 0) };
        Vessel = new GameObject("Vessel").AddComponent<Vessel>();
        Vessel.mainBody = Body;
        Vessel.transform.position = Body.GetWorldSurfacePosition(0, 0, altitude);
        foreach (string name in new[] { "Pod", "Tank", "Engine" })
        {
            Vessel.parts.Add(new Part { name = name, vessel = Vessel });
        }
        FlightGlobals.ActiveVessel = Vessel;
        FlightCamera.fetch = new FlightCamera { mainCamera = new GameObject("FlightCamera").AddComponent<Camera>() };
        FlightCamera.fetch.mainCamera.transform.position = Body.GetWorldSurfacePosition(0, 0, altitude + 30);

        foreach (Type type in typeof(DuneWormSpawner).Assembly.GetTypes())
        {
            if (type.GetCustomAttribute<KSPAddon>()?.startup == KSPAddon.Startup.Flight)
            {
                GameObject addon = new GameObject(type.Name);
                addon.AddComponent(type);
                addons.Add(addon);
            }
        }
    }

    // One frame, in which the given keys are pressed.
    public static void Step(params KeyCode[] keys)
    {
        Input.keysDown.UnionWith(keys);
        foreach (GameObject addon in addons)
        {
            addon.SendMessage("Update");
        }
        Input.keysDown.Clear();
        Time.time += Time.deltaTime;
    }

    // Leaves the Flight scene: the addons' objects are destroyed.
    public static void End()
    {
        foreach (GameObject addon in addons)
        {
            Object.Destroy(addon);
        }
        addons.Clear();
        HighLogic.LoadedSceneIsFlight = false;
    }

    public static GameObject Worm => Object.FindObjectsOfType<GameObject>().FirstOrDefault(o => o.name == "DuneWorm");

    public static GameObject[] Dust => Object.FindObjectsOfType<GameObject>().Where(o => o.name == "DuneWormDust").ToArray();

    public static string Status()
    {
        GameObject worm = Worm;
        string wormText = worm == null ? "no worm" : "worm " + Vector3d.Distance(worm.transform.position, Vessel.GetWorldPos3D()).ToString("F0") + " m from the vessel";
        string vesselText = Vessel == null ? "vessel destroyed" : "vessel has " + Vessel.parts.Count + " parts";
        return "[" + Time.time.ToString("F0") + " s] " + wormText + ", " + Dust.Length + " dust quads, " + vesselText;
    }
}
