// Starts the DuneWorm addon in a flight scene and runs its frames:
// dotnet run --project example -- [--body Duna|Kerbin] [--altitude METRES] [--seconds S] [--press KEY@SECONDS ...]
// The current directory is the game's folder, which holds GameData/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        string body = "Duna";
        double altitude = 0, seconds = 60;
        List<(KeyCode key, double time)> presses = new List<(KeyCode, double)>();
        // Options are read as flag and value pairs, so i steps by two and args[i + 1] is the value
        // of args[i].
        for (int i = 0; i < args.Length; i += 2)
        {
            string value = args[i + 1];
            switch (args[i])
            {
                case "--body": body = value; break;
                case "--altitude": altitude = double.Parse(value, CultureInfo.InvariantCulture); break;
                case "--seconds": seconds = double.Parse(value, CultureInfo.InvariantCulture); break;
                case "--press":
                    string[] press = value.Split('@');
                    // KEY@SECONDS with the key name matched in any case: "n@5" gives KeyCode.N,
                    // due at 5 s.
                    presses.Add(((KeyCode)Enum.Parse(typeof(KeyCode), press[0], true), double.Parse(press[1], CultureInfo.InvariantCulture)));
                    break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        Flight.Start(body, altitude);

        // The run's length in frames: the default 60 s at 0.02 s a frame is 3000 frames.
        int frames = (int)Math.Round(seconds / Flight.FrameTime);
        for (int frame = 1; frame <= frames; frame++)
        {
            // A press is sent in the first frame whose start time has reached its time, and is
            // then removed, so each key is down for one frame only.
            KeyCode[] keys = presses.Where(p => p.time <= Time.time).Select(p => p.key).ToArray();
            presses.RemoveAll(p => p.time <= Time.time);
            Flight.Step(keys);
            // 10 / 0.02 is 500, so a status line is printed every 500 frames, that is every 10
            // simulated seconds.
            if (frame % (int)Math.Round(10 / Flight.FrameTime) == 0)
            {
                Console.WriteLine(Flight.Status());
            }
        }

        Flight.End();
        // After End, this shows what leaving the scene left behind.
        Console.WriteLine(Flight.Status());
    }
}
