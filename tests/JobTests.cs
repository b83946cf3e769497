// Each of DuneWorm's jobs, run through the example's own flight scene and frames.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-in for the game keeps its state in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The constructor sends console output into log, which the assertions search for the addon's
/// messages; Dispose ends the flight, gives the console back and deletes the test's game folder if
/// Game made one.
/// </summary>
public class JobTests : IDisposable
{
    // The repository's root stands for the game's folder: it holds the shipped GameData/DuneWorm.
    private static readonly string repository = FindRepository();

    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;
    /// <summary>
    /// Made on the first call to Game and reused by later calls in the same test, so one test can
    /// try several settings.
    /// </summary>
    private string game;

    public JobTests()
    {
        Console.SetOut(log);
        // Tests that never call Game run against the repository's shipped GameData/DuneWorm.
        KSPUtil.ApplicationRootPath = repository;
    }

    public void Dispose()
    {
        Flight.End();
        Console.SetOut(console);
        if (game != null)
            Directory.Delete(game, true);
    }

    private static string FindRepository()
    {
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "GameData", "DuneWorm")))
        {
            // BaseDirectory ends with a separator, and GetDirectoryName of "a/b/" gives "a/b", so
            // the separator is trimmed first to step up one folder.
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
        }
        return root;
    }

    // A game folder of the test's own: the shipped art, and a settings.cfg with these lines (none
    // where they are null).
    private void Game(string settings, bool dustTexture = true)
    {
        game ??= Directory.CreateTempSubdirectory("DuneWorm").FullName;
        string shipped = Path.Combine(repository, "GameData", "DuneWorm");
        string mod = Path.Combine(game, "GameData", "DuneWorm");
        // The earlier copy goes first, so File.Copy meets no existing file and no settings.cfg
        // from an earlier call remains.
        if (Directory.Exists(mod))
            Directory.Delete(mod, true);
        foreach (string file in dustTexture ? new[] { "Models/worm.mu", "Textures/dust.png" } : new[] { "Models/worm.mu" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(mod, file)));
            File.Copy(Path.Combine(shipped, file), Path.Combine(mod, file));
        }
        if (settings != null)
            File.WriteAllText(Path.Combine(mod, "settings.cfg"), "DUNE_WORM_SETTINGS\n{\n" + settings + "\n}\n");
        KSPUtil.ApplicationRootPath = game;
    }

    private static void Run(double seconds)
    {
        // Run(12) is 600 frames; the count is rounded, so Run(4.9) is 245 frames and Run(0.2) is
        // 10.
        for (int frame = 0; frame < Math.Round(seconds / Flight.FrameTime); frame++)
        {
            Flight.Step();
        }
    }

    private static double WormDistance()
    {
        return Vector3d.Distance(Flight.Worm.transform.position, Flight.Vessel.GetWorldPos3D());
    }

    private static double Altitude(Vector3 position)
    {
        // Height over the stub's smooth sphere: distance from the body's centre less its radius.
        return Vector3d.Distance(position, Flight.Body.position) - Flight.Body.Radius;
    }

    [Fact]
    public void SummonPutsTheWormOnTheGroundAtSpawnDistanceHeadingForTheVessel()
    {
        Flight.Start("Duna");
        Flight.Step(KeyCode.N);

        Assert.Contains("[DuneWorm] Worm summoned.", log.ToString());
        Transform worm = Flight.Worm.transform;
        Assert.InRange(WormDistance(), 5590, 5600);
        Assert.InRange(Altitude(worm.position), -0.1, 0.1);
        Vector3 toVessel = (Flight.Vessel.transform.position - worm.position).normalized;
        // A dot product above 0.99 puts the worm's heading within about 8 degrees of the line to
        // the vessel.
        Assert.True(Vector3.Dot(worm.forward, toVessel) > 0.99f);
        Assert.NotEmpty(Flight.Dust);
    }

    [Fact]
    public void EscapeEndsEscapeDistanceBeyondTheLockPoint()
    {
        // With the vessel 100 m up, the run is expected to end without a catch, all three parts
        // still on the vessel.
        Flight.Start("Duna", 100);
        Flight.Step(KeyCode.N);
        GameObject worm = Flight.Worm;
        Vector3? lockPoint = null;
        Vector3 last = default;
        // The loop ends when the worm's object is destroyed, which the stub's == makes equal to
        // null, or after 20000 frames, 400 s.
        for (int frame = 0; frame < 20000 && worm != null; frame++)
        {
            last = worm.transform.position;
            // last was taken before this frame's Step, so the lock point is where the worm stood
            // at the end of the frame that logged the lock.
            if (lockPoint == null && log.ToString().Contains("[DuneWorm] Direction locked"))
                lockPoint = last;
            Flight.Step();
        }

        Assert.Contains("[DuneWorm] Straight run complete. Despawning.", log.ToString());
        Assert.DoesNotContain("more than 10 km", log.ToString());
        Assert.InRange(Vector3d.Distance(last, lockPoint.Value), 4990, 5005);
        Assert.Equal(3, Flight.Vessel.parts.Count);
    }

    [Fact]
    public void DustLiesOnTheGroundBehindAndRoundTheWormFacingTheCameraAndGoesWithItsMaterials()
    {
        // A worm that stays put, so that each quad's offset from it is where it was put.
        Game("wormSpeed = 0");
        Flight.Start("Duna");
        Flight.Step(KeyCode.N);
        Run(12);

        Transform worm = Flight.Worm.transform;
        Vector3 camera = FlightCamera.fetch.mainCamera.transform.position;
        GameObject[] dust = Flight.Dust;
        // The quad count must lie between 400 and 512.
        Assert.InRange(dust.Length, 400, 512);
        foreach (GameObject quad in dust)
        {
            Assert.InRange(Altitude(quad.transform.position), -0.1, 0.1);
            Assert.InRange(quad.transform.localScale.x, 20f, 40f);
            // Above 0.999, each quad faces the camera within about 2.6 degrees.
            Assert.True(Vector3.Dot(quad.transform.forward, (camera - quad.transform.position).normalized) > 0.999f);
        }
        float[] along = dust.Select(quad => Vector3.Dot(quad.transform.position - worm.position, worm.forward)).ToArray();
        float[] across = dust.Select(quad => Vector3.Dot(quad.transform.position - worm.position, worm.right)).ToArray();
        // A negative mean offset along the worm's heading puts the cloud behind it, and the
        // spreads below require it to be wider than 60 m both ways.
        Assert.True(along.Average() < -5f);
        Assert.True(along.Max() - along.Min() > 60f && across.Max() - across.Min() > 60f);

        // The vessel goes more than 10 km away, and the worm with its cloud.
        Flight.Vessel.transform.position = Flight.Body.GetWorldSurfacePosition(0, 90, 0);
        Flight.Step();
        Assert.Empty(Flight.Dust);
        // Once the cloud is gone, no Material object may remain live either.
        Assert.Empty(Object.FindObjectsOfType<Material>());

        Game(null, dustTexture: false);
        Flight.Start("Duna");
        Flight.Step(KeyCode.N);
        Run(1);
        // Without the texture, the worm still spawns but no dust is made.
        Assert.Contains("Warning: [DuneWorm] Dust texture not found: DuneWorm/Textures/dust", log.ToString());
        Assert.Empty(Flight.Dust);
    }

    [Fact]
    public void SettingsSetTheKeyInAnyCaseAndTheDistanceElseWarnOrKeepTheDefaults()
    {
        // The key is given in lower case and still matches M, and N no longer summons.
        Game("summonKey = m\nspawnDistance = 1000");
        Flight.Start("Duna");
        Flight.Step(KeyCode.N);
        Assert.Null(Flight.Worm);
        Flight.Step(KeyCode.M);
        Assert.InRange(WormDistance(), 990, 1000);

        // Both values are bad, so N stays the key and the distance stays at its default.
        Game("summonKey = NoSuchKey\nspawnDistance = far");
        Flight.Start("Duna");
        Flight.Step(KeyCode.N);
        Assert.Contains("Warning: [DuneWorm] Invalid summonKey: NoSuchKey", log.ToString());
        Assert.InRange(WormDistance(), 5590, 5600);

        Game(null);
        Flight.Start("Duna");
        Flight.Step(KeyCode.N);
        Assert.Contains("Warning: [DuneWorm] settings.cfg not found. Using defaults.", log.ToString());
        Assert.InRange(WormDistance(), 5590, 5600);
    }

    [Fact]
    public void SummonOnlyLogsASecondPressAndSpawnsNothingOutsideFlightOrWithoutTheModel()
    {
        Flight.Start("Duna");
        Flight.Step(KeyCode.N);
        Flight.Step(KeyCode.N);
        Assert.Contains("[DuneWorm] Worm already active.", log.ToString());
        Assert.Single(Object.FindObjectsOfType<GameObject>(), o => o.name == "DuneWorm");

        Flight.Start("Duna");
        // Start sets the flag, so it is cleared by hand after it, before the press.
        HighLogic.LoadedSceneIsFlight = false;
        Flight.Step(KeyCode.N);
        Assert.Null(Flight.Worm);

        Game("wormModelPath = DuneWorm/Models/none");
        Flight.Start("Duna");
        Flight.Step(KeyCode.N);
        Assert.Contains("Error: [DuneWorm] Model not found: DuneWorm/Models/none", log.ToString());
        Assert.Null(Flight.Worm);
    }

    [Fact]
    public void AutomaticSpawnRollsOnceEachIntervalOfUnpausedTimeAtDunaOnly()
    {
        Game("automaticSpawnInterval = 10\nautomaticSpawnChance = 1");
        Flight.Start("Kerbin");
        // 30 s spans three intervals with a sure chance, yet nothing spawns on Kerbin.
        Run(30);
        Assert.Null(Flight.Worm);

        Flight.Start("Duna");
        Run(5);
        Time.timeScale = 0f;
        // Time.time still goes on while paused, so the addon must count only unpaused time: 5 +
        // 4.9 = 9.9 s here, just under the interval.
        Run(20);
        Time.timeScale = 1f;
        Run(4.9);
        Assert.Null(Flight.Worm);
        // Another 0.2 s brings the unpaused time to 10.1 s, past the 10 s interval.
        Run(0.2);
        Assert.Contains("[DuneWorm] Automatic spawn triggered.", log.ToString());
        Assert.NotNull(Flight.Worm);

        Game("automaticSpawnInterval = 10\nautomaticSpawnChance = 0");
        Flight.Start("Duna");
        Run(10.1);
        Assert.Contains("[DuneWorm] Automatic spawn failed the chance roll.", log.ToString());
        Assert.Null(Flight.Worm);
    }

    [Fact]
    public void CatchExplodesEveryPartOfTheVesselAndTheWormGoes()
    {
        Flight.Start("Duna");
        Flight.Step(KeyCode.N);
        // 200 s is 10000 frames, enough for the worm to reach the vessel.
        Run(200);

        string text = log.ToString();
        // The lock message must be in the log at or before the catch message; a missing lock gives
        // -1 and fails the range.
        Assert.InRange(text.IndexOf("[DuneWorm] Direction locked"), 0, text.IndexOf("[DuneWorm] VESSEL CAUGHT!"));
        Assert.Empty(Flight.Vessel.parts);
        // The vessel's object is destroyed by Die, so the stub's == makes it equal to null.
        Assert.True(Flight.Vessel == null && FlightGlobals.ActiveVessel == null);
        Assert.Null(Flight.Worm);
        Assert.Empty(Flight.Dust);
    }

    [Fact]
    public void AWormMoreThan10KmFromTheVesselGoesInItsFirstFrame()
    {
        // 12000 m is past the 10 km limit from the start, so the worm is despawned in the same
        // frame as the summons.
        Game("spawnDistance = 12000");
        Flight.Start("Duna");
        Flight.Step(KeyCode.N);
        Assert.Contains("[DuneWorm] Vessel is more than 10 km away. Despawning.", log.ToString());
        Assert.Null(Flight.Worm);
    }

    [Fact]
    public void LeavingTheFlightSceneTakesTheWormAndItsDust()
    {
        Flight.Start("Duna");
        Flight.Step(KeyCode.N);
        Run(1);
        Assert.NotEmpty(Flight.Dust);
        Flight.End();
        Assert.Null(Flight.Worm);
        Assert.Empty(Flight.Dust);
    }
}
