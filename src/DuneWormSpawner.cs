/*
 * Runs a Kerbal Space Program flight-scene addon that sends a worm model across the ground toward
 * the active vessel. The worm appears when the summon key is pressed, or after a timed chance roll
 * while the vessel is at Duna. Each frame, Update handles the key press and the automatic timer,
 * then UpdateWorm. UpdateWorm despawns the worm if the vessel is beyond 10 km, destroys the vessel
 * if it comes within KillDistance, and otherwise moves the worm according to WormState. The worm's
 * position is held relative to its body and snapped to the terrain every step, with dust quads
 * trailing behind it. DespawnWorm returns all worm fields to their starting values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Random = UnityEngine.Random;
/// <summary>
/// Flight startup with false makes KSP create a fresh instance every time the flight scene loads,
/// not just the first time.
/// </summary>
[KSPAddon(KSPAddon.Startup.Flight, false)]
public class DuneWormSpawner : MonoBehaviour {
    /// <summary>
    /// SEARCHING covers both the chase and the locked straight run. ESCAPE lasts only until the
    /// next UpdateWorm, which calls UpdateEscape and despawns the worm.
    /// </summary>
    private enum WormState
    {
        SEARCHING,
        ESCAPE
    }

    /// <summary>
    /// A dust quad together with its birth time and lifespan, both in Time.time seconds.
    /// UpdateDustCloud removes it once Time.time - SpawnTime &gt;= Lifetime.
    /// </summary>
    private class DustParticle
    {
        public GameObject Object;
        public float SpawnTime;
        public float Lifetime;
    }

    private string WormModelPath = "DuneWorm/Models/worm";

    private KeyCode SummonKey = KeyCode.N;

    /// <summary>
    /// Distance in metres along the ground's tangent plane from the vessel, measured before the
    /// point is snapped to the terrain.
    /// </summary>
    private float SpawnDistance = 5600f;
    /// <summary>
    /// Metres per second, multiplied by TimeWarp.deltaTime, so the worm speeds up under time warp.
    /// </summary>
    private float WormSpeed = 30f;

    /// <summary>
    /// With the default 5600 m spawn, the worm chases for about (5600 - 500) / 30 ≈ 170 s before
    /// locking on to a stationary vessel.
    /// </summary>
    private float LockOnDistance = 500f;
    /// <summary>
    /// Length of the straight run measured from the point where the heading locks.
    /// </summary>
    private float EscapeDistance = 5000f;

    /// <summary>
    /// A straight 3D distance to the vessel's position, so a vessel flying more than 20 m above the
    /// worm's ground point is not caught.
    /// </summary>
    private float KillDistance = 20f;
    /// <summary>
    /// Added to the terrain altitude in ProjectToGround. LoadSettings does not read it.
    /// </summary>
    private double GroundOffset = 0.0;

    /// <summary>
    /// The timer counts scaled seconds of Time.deltaTime and rolls once per interval. With the
    /// defaults, that is a 25% chance every 180 s.
    /// </summary>
    private float AutomaticSpawnInterval = 180f;
    private float AutomaticSpawnChance = 0.25f;
    private float automaticSpawnTimer = 0f;

    /// <summary>
    /// None of the dust settings below are read from settings.cfg. DustCount caps how many
    /// particles are alive. DustBehind is negative so that particles fall behind the worm.
    /// </summary>
    private int DustCount = 512;
    private float DustRadius = 50f;
    private float DustMinSize = 20f;
    private float DustMaxSize = 40f;
    private float DustBehind = -30f;
    /// <summary>
    /// The timer resets to zero instead of subtracting the interval. At 60 fps, a spawn happens
    /// every second frame, about 30 per second. With 8–16 s lifetimes, that keeps about 240–480
    /// particles alive, below the 512 cap.
    /// </summary>
    private float DustSpawnInterval = 0.02f;
    private float DustMinLifetime = 8f;
    private float DustMaxLifetime = 16f;
    private string DustTexturePath = "DuneWorm/Textures/dust";

    private List<DustParticle> dustCloud = new List<DustParticle>();
    private float dustSpawnTimer = 0f;

    private GameObject wormObject;
    private CelestialBody wormBody;
    /// <summary>
    /// The body's world position can change between frames, so the worm is stored relative to the
    /// body's centre and has wormBody.position added back whenever it is used.
    /// </summary>
    private Vector3d wormRelativePosition;

    private WormState wormState = WormState.SEARCHING;
    /// <summary>
    /// A unit heading on the ground's tangent plane. Once directionLocked is set, only the lock
    /// step changes it.
    /// </summary>
    private Vector3d wormDirection;
    private Vector3d targetPosition;
    private bool hasTarget;

    /// <summary>
    /// A ground point EscapeDistance ahead of where the heading locked. The run ends when the worm
    /// comes within 5 m of it.
    /// </summary>
    private Vector3d escapeTarget;
    private bool hasEscapeTarget;
    private bool directionLocked;

    /// <summary>
    /// Gates UpdateWorm and makes SpawnWorm refuse a second worm.
    /// </summary>
    private bool wormActive;

    private void Awake()
    {
        // Loads settings in Awake so they are in place before the first Update can read SummonKey.
        LoadSettings();
    }

    private void LoadSettings()
    {
        // If the file is missing, fails to load, or lacks the DUNE_WORM_SETTINGS node, the method
        // returns early and every field keeps its default.
        string settingsPath = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "DuneWorm", "settings.cfg");
        if (!File.Exists(settingsPath))
        {
            Debug.LogWarning("[DuneWorm] settings.cfg not found. Using defaults.");
            return;
        }

        ConfigNode file = ConfigNode.Load(settingsPath);
        if (file == null)
            return;

        ConfigNode node = file.GetNode("DUNE_WORM_SETTINGS");
        if (node == null)
            return;

        if (node.HasValue("wormModelPath"))
        {
            WormModelPath = node.GetValue("wormModelPath");
        }

        if (node.HasValue("summonKey"))
        {
            string key = node.GetValue("summonKey");
            try
            {
                // Matching ignores case, so "n" and "N" both give KeyCode.N. If the name is
                // unknown, the previous key is kept.
                SummonKey = (KeyCode)Enum.Parse(typeof(KeyCode), key, true);
            }
            catch
            {
                Debug.LogWarning("[DuneWorm] Invalid summonKey: " + key);
            }
        }

        // Only keys that are present and parse cleanly override a default. Any other value is
        // ignored silently.
        ParseFloat(node, "spawnDistance", ref SpawnDistance);
        ParseFloat(node, "wormSpeed", ref WormSpeed);
        ParseFloat(node, "lockOnDistance", ref LockOnDistance);
        ParseFloat(node, "escapeDistance", ref EscapeDistance);
        ParseFloat(node, "killDistance", ref KillDistance);
        ParseFloat(node, "automaticSpawnInterval", ref AutomaticSpawnInterval);
        ParseFloat(node, "automaticSpawnChance", ref AutomaticSpawnChance);

        Debug.Log("[DuneWorm] Settings loaded.");
    }

    private void ParseFloat(ConfigNode node, string key, ref float value)
    {
        if (!node.HasValue(key))
            return;

        float parsed;
        // Invariant culture makes "0.25" parse the same way whatever decimal separator the system
        // locale uses.
        if (float.TryParse(node.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
        {
            value = parsed;
        }
    }

    private void Update()
    {
        if (!HighLogic.LoadedSceneIsFlight)
            return;

        // A manual summon works on any body, unlike the automatic spawn, which is limited to Duna.
        if (Input.GetKeyDown(SummonKey))
        {
            SpawnWorm();
        }

        UpdateAutomaticSpawn();

        if (wormActive)
        {
            UpdateWorm();
        }
    }

    private void UpdateAutomaticSpawn()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;

        if (vessel == null || vessel.mainBody == null)
            return;

        // Leaving Duna throws away any accumulated time, so the full interval must pass again
        // after returning.
        if (!string.Equals(vessel.mainBody.bodyName, "Duna", StringComparison.OrdinalIgnoreCase))
        {
            automaticSpawnTimer = 0f;
            return;
        }

        if (wormActive)
        {
            automaticSpawnTimer = 0f;
            return;
        }

        // While the game is paused, the timer is frozen rather than reset.
        if (Time.timeScale <= 0f)
            return;

        automaticSpawnTimer += Time.deltaTime;

        if (automaticSpawnTimer < AutomaticSpawnInterval)
        {
            return;
        }

        automaticSpawnTimer = 0f;

        // Clamping treats values above 1 as a certain spawn and negative values as no spawn.
        if (Random.value <= Mathf.Clamp01(AutomaticSpawnChance))
        {
            Debug.Log("[DuneWorm] Automatic spawn triggered.");
            SpawnWorm();
        }
        else
        {
            Debug.Log("[DuneWorm] Automatic spawn failed the chance roll.");
        }
    }

    private void SpawnWorm()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;

        if (vessel == null || vessel.mainBody == null)
            return;

        if (wormActive)
        {
            Debug.Log("[DuneWorm] Worm already active.");
            return;
        }

        // The body is captured at spawn and kept until DespawnWorm, even if the vessel later moves
        // to another body.
        wormBody = vessel.mainBody;

        // Pick a direction on the planet's surface (tangent to the ground at the vessel).
        Vector3 randomDir = Random.onUnitSphere;
        Vector3 planetNormal = vessel.GetWorldPos3D() - wormBody.position;
        planetNormal.Normalize();

        // Remove the component that lies along the outward normal so the spawn
        // point stays on the tangent plane of the sphere.
        randomDir = Vector3.ProjectOnPlane(randomDir, planetNormal);
        // A random direction almost parallel to the vertical projects to nearly zero, so the
        // vessel's forward axis is used instead.
        if (randomDir.sqrMagnitude < 0.001f)
        {
            randomDir = vessel.transform.forward;
        }
        randomDir.Normalize();

        // The point is offset straight along the tangent and then dropped or raised onto the
        // terrain at that latitude and longitude.
        Vector3d spawnPosition = vessel.GetWorldPos3D() + (Vector3d)randomDir * SpawnDistance;
        spawnPosition = ProjectToGround(spawnPosition, wormBody);

        wormObject = GameDatabase.Instance.GetModel(WormModelPath);

        // If the model is missing, wormActive stays false, so Update never calls UpdateWorm and no
        // dust is created.
        if (wormObject == null)
        {
            Debug.LogError("[DuneWorm] Model not found: " + WormModelPath);
            return;
        }

        wormObject.name = "DuneWorm";
        wormObject.SetActive(true);

        // Activates every child and renderer, including any that were disabled in the model.
        foreach (Transform t in wormObject.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.SetActive(true);
        }

        foreach (Renderer r in wormObject.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = true;
        }

        wormRelativePosition = spawnPosition - wormBody.position;
        wormObject.transform.position = spawnPosition;

        targetPosition = vessel.GetWorldPos3D();
        hasTarget = true;

        // The first heading points at the vessel, flattened onto the ground. If the vessel is
        // directly above or below the spawn point, the flattened vector vanishes and the random
        // tangent is used.
        Vector3d surfaceDir = GetSurfaceDirection(targetPosition - spawnPosition, spawnPosition);
        if (surfaceDir.sqrMagnitude < 0.001)
        {
            surfaceDir = randomDir;
        }

        wormDirection = surfaceDir.normalized;
        OrientWorm(spawnPosition, wormDirection);
        wormState = WormState.SEARCHING;

        // Clears leftover run state so each summon starts with an unlocked chase.
        escapeTarget = Vector3d.zero;
        hasEscapeTarget = false;
        directionLocked = false;

        wormActive = true;
        CreateDustCloud();

        Debug.Log("[DuneWorm] Worm summoned. Spawn distance: " + SpawnDistance + " m.");
    }

    /// <summary>
    /// Builds one camera-facing quad without a collider, using an alpha-blended particle shader
    /// (two names are tried) and the dust texture. If either is missing, it returns null, and the
    /// worm then runs with no dust at all.
    /// </summary>
    private GameObject CreateDustParticle()
    {
        GameObject particleObject = GameObject.CreatePrimitive(PrimitiveType.Quad);
        particleObject.name = "DuneWormDust";

        Collider col = particleObject.GetComponent<Collider>();
        if (col != null)
        {
            UnityEngine.Object.Destroy(col);
        }

        Shader particleShader = Shader.Find("Particles/Alpha Blended");
        if (particleShader == null)
        {
            particleShader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        }

        if (particleShader == null)
        {
            Debug.LogWarning("[DuneWorm] Transparent particle shader not found.");
            UnityEngine.Object.Destroy(particleObject);
            return null;
        }

        Texture2D dustTexture = GameDatabase.Instance.GetTexture(DustTexturePath, false);
        if (dustTexture == null)
        {
            Debug.LogWarning("[DuneWorm] Dust texture not found: " + DustTexturePath);
            UnityEngine.Object.Destroy(particleObject);
            return null;
        }

        Material material = new Material(particleShader);
        material.mainTexture = dustTexture;
        // A value of 0 matches Unity's CullMode.Off, so both faces of the quad are drawn.
        material.SetInt("_Cull", 0);

        Renderer renderer = particleObject.GetComponent<Renderer>();
        renderer.material = material;

        return particleObject;
    }

    private void SpawnDustParticle(Vector3d wormPosition)
    {
        if (wormBody == null || wormObject == null)
            return;

        GameObject dustObject = CreateDustParticle();
        if (dustObject == null)
            return;

        Vector3d planetNormal = (wormPosition - wormBody.position).normalized;
        Vector3d motionDirection = wormDirection.normalized;
        // Despite its name, this is the worm's forward heading flattened onto the ground. It is
        // the negative behind offset that places particles to the rear.
        Vector3d behindDirection = GetSurfaceDirection(motionDirection, wormPosition);
        if (behindDirection.sqrMagnitude < 0.001)
        {
            behindDirection = motionDirection;
        }
        behindDirection.Normalize();

        // The cross product of up and heading is a sideways vector lying in the ground plane. If
        // the heading is degenerate, the model's right axis is used instead.
        Vector3d sideDirection = Vector3d.Cross(planetNormal, behindDirection);
        if (sideDirection.sqrMagnitude < 0.001)
        {
            sideDirection = wormObject.transform.right;
        }
        sideDirection.Normalize();

        float angle = Random.Range(0f, Mathf.PI * 2f);
        float radius = Random.Range(0f, DustRadius);
        float behind = Random.Range(0f, DustBehind);

        // behind is drawn between 0 and DustBehind (-30 by default), so it is zero or negative and
        // adding it moves the particle back along the heading. The angle and radius spread the
        // particles over a disc round that point.
        Vector3d dustPosition = wormPosition + behindDirection * behind;
        // The disc lies in the plane spanned by the side and heading axes. For example, angle 0,
        // radius 50 and behind -30 puts a particle 30 m back and 50 m to the side, before it is
        // snapped to the ground.
        dustPosition += sideDirection * (Mathf.Cos(angle) * radius);
        dustPosition += behindDirection * (Mathf.Sin(angle) * radius);
        dustPosition = ProjectToGround(dustPosition, wormBody);

        dustObject.transform.position = dustPosition;
        float dustSize = Random.Range(DustMinSize, DustMaxSize);
        dustObject.transform.localScale = Vector3.one * dustSize;

        DustParticle dust = new DustParticle();
        dust.Object = dustObject;
        dust.SpawnTime = Time.time;
        dust.Lifetime = Random.Range(DustMinLifetime, DustMaxLifetime);

        dustCloud.Add(dust);
    }

    /// <summary>
    /// Removes any old particles and seeds one particle at the worm's spawn point. The rest are
    /// added over time by UpdateDustCloud.
    /// </summary>
    private void CreateDustCloud()
    {
        DestroyDustCloud();
        dustSpawnTimer = 0f;

        if (wormObject != null)
        {
            SpawnDustParticle(wormObject.transform.position);
        }
    }

    private void UpdateDustCloud(Vector3d wormPosition)
    {
        Camera activeCamera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;

        dustSpawnTimer += Time.deltaTime;
        if (dustSpawnTimer >= DustSpawnInterval)
        {
            dustSpawnTimer = 0f;
            // At most one particle is added per interval, and never more than DustCount are alive.
            // Each new particle creates a new Material, which is destroyed along with its object.
            if (dustCloud.Count < DustCount)
            {
                SpawnDustParticle(wormPosition);
            }
        }

        // Looping from the end lets RemoveAt run without skipping the element that moves into the
        // freed slot.
        for (int i = dustCloud.Count - 1; i >= 0; --i)
        {
            DustParticle dust = dustCloud[i];
            // Entries whose object was destroyed elsewhere are dropped from the list.
            if (dust == null || dust.Object == null)
            {
                dustCloud.RemoveAt(i);
                continue;
            }

            if (Time.time - dust.SpawnTime >= dust.Lifetime)
            {
                // The material is destroyed separately because CreateDustParticle made a new one
                // for each particle.
                UnityEngine.Object.Destroy(dust.Object.GetComponent<Renderer>().material);
                UnityEngine.Object.Destroy(dust.Object);
                dustCloud.RemoveAt(i);
                continue;
            }

            if (activeCamera != null)
            {
                // Turns each quad toward the camera. With culling off, the quad shows whichever
                // face points at the camera. If there is no flight camera, the quads keep their
                // last rotation.
                dust.Object.transform.LookAt(activeCamera.transform);
            }
        }
    }

    private void DestroyDustCloud()
    {
        foreach (DustParticle dust in dustCloud)
        {
            if (dust != null && dust.Object != null)
            {
                UnityEngine.Object.Destroy(dust.Object.GetComponent<Renderer>().material);
                UnityEngine.Object.Destroy(dust.Object);
            }
        }
        dustCloud.Clear();
        dustSpawnTimer = 0f;
    }

    private void UpdateWorm()
    {
        // The order matters here: the pause check comes first, then the range check, then the
        // catch check, then movement. Both earlier checks can despawn the worm, which nulls
        // wormBody.
        if (!wormActive || wormObject == null || wormBody == null)
            return;

        if (Time.timeScale <= 0f)
            return;

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel != null)
        {
            Vector3d wormCheckPosition = wormBody.position + wormRelativePosition;
            Vector3d vesselCheckPosition = vessel.GetWorldPos3D();
            double distanceCheck = Vector3d.Distance(wormCheckPosition, vesselCheckPosition);
            // For a stationary vessel, the run ends at most about 500 + 5000 m away, so this limit
            // only triggers if the vessel itself moves far away.
            if (distanceCheck > 10000d)
            {
                Debug.Log("[DuneWorm] Vessel is more than 10 km away. Despawning.");
                DespawnWorm();
                return;
            }
        }

        CheckForVesselCollision();

        // CheckForVesselCollision may already have despawned the worm. Without this check, the
        // state update would dereference the null wormBody.
        if (!wormActive)
            return;

        switch (wormState)
        {
            case WormState.SEARCHING:
                UpdateSearching();
                break;
            case WormState.ESCAPE:
                UpdateEscape();
                break;
        }
    }

    /// <summary>
    /// Re-aims at the vessel every frame until the lock. After the lock, it keeps the fixed
    /// heading. Either way it moves the worm, snaps it to the ground, updates the dust and tests
    /// for arrival.
    /// </summary>
    private void UpdateSearching()
    {
        Vector3d position = wormBody.position + wormRelativePosition;

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null)
            return;

        targetPosition = vessel.GetWorldPos3D();

        Vector3d toTarget = targetPosition - position;
        double distanceToTarget = toTarget.magnitude;

        // Lock the straight-line heading once the vessel is within LockOnDistance.
        // After that the worm keeps running until it is EscapeDistance from the lock point.
        if (!directionLocked && distanceToTarget <= LockOnDistance)
        {
            directionLocked = true;
            wormDirection = GetSurfaceDirection(toTarget, position);
            if (wormDirection.sqrMagnitude < 0.001)
            {
                wormDirection = wormObject.transform.forward;
            }
            wormDirection.Normalize();

            // The path is re-projected to the ground every frame, so escapeTarget is put on the
            // ground too, where the worm comes within the 5 m that the arrival test below allows.
            escapeTarget = ProjectToGround(position + wormDirection * EscapeDistance, wormBody);
            hasEscapeTarget = true;

            Debug.Log("[DuneWorm] Direction locked at " + distanceToTarget.ToString("F0") + " m. Entering straight run.");
        }

        if (!directionLocked)
        {
            // If the vessel is directly above the worm, the flattened direction is near zero and
            // the previous heading is kept.
            Vector3d surfaceDirection = GetSurfaceDirection(toTarget, position);
            if (surfaceDirection.sqrMagnitude > 0.001)
            {
                surfaceDirection.Normalize();
                wormDirection = surfaceDirection;
            }
        }

        // For example, at 30 m/s and a 0.02 s step, the worm advances 0.6 m before being snapped
        // back onto the terrain.
        double speedThisFrame = WormSpeed * TimeWarp.deltaTime;
        position += wormDirection * speedThisFrame;
        position = ProjectToGround(position, wormBody);
        wormRelativePosition = position - wormBody.position;

        OrientWorm(position, wormDirection);

        wormObject.transform.position = position;
        UpdateDustCloud(position);

        if (directionLocked && hasEscapeTarget)
        {
            double distanceToEscape = Vector3d.Distance(position, escapeTarget);
            if (distanceToEscape <= 5.0)
            {
                BeginEscape(position);
            }
        }
    }

    /// <summary>
    /// Only switches the state. The actual removal happens in the next UpdateWorm.
    /// </summary>
    private void BeginEscape(Vector3d wormPosition)
    {
        wormState = WormState.ESCAPE;
        Debug.Log("[DuneWorm] Straight run complete. Despawning.");
    }

    private void UpdateEscape()
    {
        DespawnWorm();
    }

    /// <summary>
    /// Subtracts the component along the local up direction (body centre to position), leaving the
    /// part tangent to the ground. The result is not normalized and is zero for a purely vertical
    /// input.
    /// </summary>
    private Vector3d GetSurfaceDirection(Vector3d direction, Vector3d position)
    {
        Vector3d up = (position - wormBody.position).normalized;
        return direction - up * Vector3d.Dot(direction, up);
    }

    /// <summary>
    /// Points the model's forward along the heading with its up away from the body's centre. A zero
    /// heading leaves the current rotation unchanged.
    /// </summary>
    private void OrientWorm(Vector3d position, Vector3d direction)
    {
        Vector3d up = (position - wormBody.position).normalized;
        Vector3 forward = ((Vector3)direction).normalized;
        Vector3 upVector = ((Vector3)up).normalized;

        if (forward.sqrMagnitude < 0.001f)
            return;

        wormObject.transform.rotation = Quaternion.LookRotation(forward, upVector);
    }

    private void CheckForVesselCollision()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null)
            return;

        Vector3d wormPosition = wormBody.position + wormRelativePosition;
        Vector3d vesselPosition = vessel.GetWorldPos3D();

        double distanceToVessel = Vector3d.Distance(wormPosition, vesselPosition);

        if (distanceToVessel <= KillDistance)
        {
            Debug.Log("[DuneWorm] VESSEL CAUGHT! " + distanceToVessel.ToString("F1") + " m.");
            // The vessel is destroyed before the worm despawns, and DespawnWorm clears wormActive
            // so UpdateWorm stops for this frame.
            DestroyCaughtVessel(vessel);
            DespawnWorm();
        }
    }

    private static void DestroyCaughtVessel(Vessel vessel)
    {
        if (vessel == null)
            return;

        if (vessel.parts == null || vessel.parts.Count == 0)
        {
            vessel.Die();
            return;
        }

        // Iterates over a copy so that parts leaving vessel.parts as they explode cannot disturb
        // the loop.
        List<Part> partsToDestroy = new List<Part>(vessel.parts);
        foreach (Part part in partsToDestroy)
        {
            if (part != null)
            {
                part.explode();
            }
        }
    }

    /// <summary>
    /// Finds the latitude and longitude of the point, looks up the terrain height there, and
    /// rebuilds the world position at that height plus GroundOffset. A null body returns the input
    /// unchanged.
    /// </summary>
    private Vector3d ProjectToGround(Vector3d worldPosition, CelestialBody body)
    {
        if (body == null)
            return worldPosition;

        double lat = body.GetLatitude(worldPosition);
        double lon = body.GetLongitude(worldPosition);
        double groundAltitude = body.TerrainAltitude(lat, lon);

        return body.GetWorldSurfacePosition(lat, lon, groundAltitude + GroundOffset);
    }

    /// <summary>
    /// Every step checks for null, so it also works when no worm exists. The fields return to their
    /// declared defaults, so the next SpawnWorm starts fresh.
    /// </summary>
    private void DespawnWorm()
    {
        DestroyDustCloud();

        if (wormObject != null)
        {
            UnityEngine.Object.Destroy(wormObject);
        }

        wormObject = null;
        wormBody = null;
        wormRelativePosition = Vector3d.zero;
        wormDirection = Vector3d.zero;
        targetPosition = Vector3d.zero;
        escapeTarget = Vector3d.zero;
        hasTarget = false;
        hasEscapeTarget = false;
        directionLocked = false;
        wormActive = false;
        wormState = WormState.SEARCHING;
    }

    /// <summary>
    /// Runs when the addon object is destroyed, for example when leaving the flight scene, and
    /// removes the worm and its dust.
    /// </summary>
    private void OnDestroy()
    {
        DestroyDustCloud();
        DespawnWorm();
    }
}
