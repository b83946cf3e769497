// Each of DuneWorm's jobs, run through the example's own flight scene and frames.
using System;
using System.IO;
using UnityEngine;
using Xunit;

// The stand-in for the game keeps its state in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests : IDisposable
{
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;

    public JobTests()
    {
        Console.SetOut(log);
        // The repository's root stands for the game's folder: it holds the shipped GameData/DuneWorm.
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "GameData", "DuneWorm")))
        {
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
        }
        KSPUtil.ApplicationRootPath = root;
    }

    public void Dispose()
    {
        Flight.End();
        Console.SetOut(console);
    }

    private static void Run(double seconds)
    {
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
        Assert.True(Vector3.Dot(worm.forward, toVessel) > 0.99f);
        Assert.NotEmpty(Flight.Dust);
    }
}
