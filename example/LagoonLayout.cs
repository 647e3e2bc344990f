// The lagoon map's bundle content is art built in the Unity editor, which this repository does not hold. This is its
// blank placeholder layout: an IslandHolder with only the named objects the plugin looks for, registered with the
// stand-in engine as the bundle's scene, and the travel there.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Example
{
    public static class LagoonLayout
    {
        public const string MapId = "tournament_lagoon";
        public const string SceneName = "TournamentLagoon";
        public const string BundleFile = "tournamentlagoon.bundle";

        /// <summary>What the next lagoon load builds under its IslandHolder; the whole map by default.</summary>
        public static Action<Transform> Dress = BuildDefault;

        static bool _registered;

        /// <summary>Registers the bundle (a placeholder file beside map.json) and its scene with the stand-in engine.</summary>
        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            string bundle = Path.Combine(Paths.PluginPath, "Maps", "TournamentLagoon", BundleFile);
            if (!File.Exists(bundle)) File.WriteAllBytes(bundle, new byte[0]);
            AssetBundle.RegisterScene(bundle, "Assets/Maps/" + SceneName + ".unity");
            SceneManager.RegisterSceneBuilder(SceneName, -1, () => Dress(new GameObject("IslandHolder").transform));
        }

        static bool _kitRegistered;

        /// <summary>The raid kit's bundle (art not held here): a placeholder file beside the plugin holding a bomber, a
        /// mushroom cloud, a siren and the fade material.</summary>
        public static void RegisterRaidKit()
        {
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "RaidKit", "boomlagoon_raidkit");
            Directory.CreateDirectory(Path.GetDirectoryName(bundle));
            if (!File.Exists(bundle)) File.WriteAllBytes(bundle, new byte[0]);
            if (_kitRegistered) return;
            _kitRegistered = true;
            Transform kit = GameObject.CreatePrefab("RaidKit").transform;
            AddBomber(kit);
            GameObject cloud = Child(kit, "MushroomCloud");
            cloud.AddComponent<ParticleSystem>();
            cloud.SetActive(false);
            var fade = new Material(Shader.Find(GameHost.LitShaderName)) { name = "M_BomberFade" };
            fade.SetColor(Shader.PropertyToID("_BaseColor"), Color.white);
            var assets = new List<UnityEngine.Object> { fade };
            foreach (Transform part in new List<Transform>(kit.GetComponentsInChildren<Transform>(true)))
                if (part.parent == kit)
                {
                    UnityEngine.Object.MakePrefab(part.gameObject);
                    assets.Add(part.gameObject);
                }
            AssetBundle.Register(bundle, assets.ToArray());
        }

        /// <summary>Travels the session to the lagoon through the map loader and runs frames until it is in.</summary>
        public static Scene Travel(Action<Transform> dress = null)
        {
            Register();
            Dress = dress ?? BuildDefault;
            if (!HTFMapLoader.Plugin.TravelTo(MapId)) throw new InvalidOperationException("The map loader can't travel to the lagoon.");
            for (int i = 0; i < 300 && (IslandManager.IsLoading || Island.CurIsland == null
                || Island.CurIsland.gameObject.scene.name != SceneName); i++)
                Engine.Step(1f / 30f);
            // The lagoon components wait two frames after the load before they look around.
            Engine.Run(0.2f);
            return SceneManager.GetSceneByName(SceneName);
        }

        public static void BuildDefault(Transform holder)
        {
            AddBomb(holder);
            AddBomber(holder);
            AddShop(holder);
            AddWildlife(holder);
            AddRamp(holder);
            AddGreenery(holder);
            AddSurfaces(holder);
            // The host's spawn, on the beach beyond the FatManBomb's 70 m blast.
            Child(holder, SpawnManager.MainSpawnPointName).transform.localPosition = new Vector3(0f, 1f, -76f);
        }

        // The FatManBomb on its stand, and the mushroom cloud beside it (shown by the blast).
        public static Transform AddBomb(Transform holder)
        {
            Transform bomb = Box(holder, "FatManBomb", new Vector3(0f, 3f, 0f), new Vector3(3f, 3f, 6f));
            bomb.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
            var cloud = new GameObject("MushroomCloud");
            cloud.transform.SetParent(holder, false);
            cloud.transform.localPosition = new Vector3(0f, 5f, 0f);
            cloud.AddComponent<ParticleSystem>();
            cloud.SetActive(false);
            return bomb;
        }

        // The bomber: its plane circles the island on the BomberCircle clip with the A-bomb in its bay; the siren.
        public static Transform AddBomber(Transform holder, float radius = 150f, float altitude = 120f)
        {
            var root = new GameObject("Bomber");
            root.transform.SetParent(holder, false);
            Transform plane = Box(root.transform, "BombPlane", new Vector3(radius, altitude, 0f), new Vector3(20f, 4f, 16f));
            Box(plane, "ABomb", new Vector3(0f, -2f, 0f), new Vector3(0.4f, 0.4f, 1.5f));

            var clip = new AnimationClip { name = "BomberCircle", legacy = true, wrapMode = WrapMode.Loop };
            var x = new List<Keyframe>();
            var z = new List<Keyframe>();
            var yaw = new List<Keyframe>();
            const float lap = 60f;
            for (int i = 0; i <= 36; i++)
            {
                float t = lap * i / 36f, angle = 2f * Mathf.PI * i / 36f;
                x.Add(new Keyframe(t, radius * Mathf.Cos(angle)));
                z.Add(new Keyframe(t, radius * Mathf.Sin(angle)));
                yaw.Add(new Keyframe(t, -angle * Mathf.Rad2Deg));
            }
            clip.SetCurve("BombPlane", typeof(Transform), "localPosition.x", new AnimationCurve(x.ToArray()));
            clip.SetCurve("BombPlane", typeof(Transform), "localPosition.y", new AnimationCurve(new Keyframe(0f, altitude), new Keyframe(lap, altitude)));
            clip.SetCurve("BombPlane", typeof(Transform), "localPosition.z", new AnimationCurve(z.ToArray()));
            clip.SetCurve("BombPlane", typeof(Transform), "localEulerAngles.y", new AnimationCurve(yaw.ToArray()));
            var animation = root.AddComponent<Animation>();
            animation.clip = clip;

            var siren = new GameObject("AirRaidSiren");
            siren.transform.SetParent(holder, false);
            siren.transform.localPosition = new Vector3(10f, 5f, 10f);
            var source = siren.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = AudioClip.Create("AirRaidSiren", 44100 * 8, 1, 44100, false);
            return root.transform;
        }

        // The baked shop: purchasables whose asset the bundle lost, and the seller's marker. The hot dog stand came on
        // the default layer with a lost model left as a null in its outline list.
        public static void AddShop(Transform holder)
        {
            var shop = new GameObject("Shop").transform;
            shop.SetParent(holder, false);
            shop.localPosition = new Vector3(-30f, 1f, 0f);
            Child(shop, "Pistol (Purchasable)").AddComponent<ItemPurchasable>();
            Child(shop, "Dynamite (Purchasable)").AddComponent<ItemPurchasable>();
            GameObject hotDog = Child(shop, "Hot Dog (Purchasable)");
            hotDog.AddComponent<BoxCollider>().isTrigger = true;
            Transform model = Box(hotDog.transform, "HotDogModel", Vector3.zero, new Vector3(0.3f, 0.2f, 0.1f));
            typeof(Interactable).GetField("_modelsToOutline", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(hotDog.AddComponent<BoatBaitPurchase>(), new[] { model.gameObject, null });
            Child(shop, "BigMotor (Purchasable)").AddComponent<MotorPurchasable>();
            Child(shop, "GunShopSeller");
        }

        // Clam zones and the seagull marker.
        public static void AddWildlife(Transform holder)
        {
            Transform zones = Child(holder, "CreatureSpawners").transform;
            for (int i = 0; i < 2; i++)
            {
                GameObject zone = Child(zones, "ClamZone" + i);
                zone.transform.localPosition = new Vector3(20f * i - 10f, -2f, 25f);
                zone.transform.localScale = new Vector3(8f, 1f, 8f);
            }
            var birds = Child(holder, "BirdSpawners").transform;
            Child(birds, "SeagullSpawner").transform.localPosition = new Vector3(0f, 20f, -110f);
        }

        // A ramp with its boost pad.
        public static Transform AddRamp(Transform holder)
        {
            Box(holder, "Ramp", new Vector3(0f, 1f, -54f), new Vector3(8f, 0.5f, 8f));
            Transform pad = Box(holder, "BoostPad", new Vector3(0f, 0f, -60f), new Vector3(8f, 1f, 4f));
            pad.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            return pad;
        }

        // The ground, the piers and a military box, named as the meshes that have their own footstep sounds.
        public static void AddSurfaces(Transform holder)
        {
            Box(holder, "LagoonTerrain", new Vector3(0f, -0.5f, 0f), new Vector3(160f, 1f, 160f));
            Box(holder, "Pier", new Vector3(-40f, 0.5f, -20f), new Vector3(3f, 0.5f, 20f));
            Box(holder, "Pier (1)", new Vector3(40f, 0.5f, -20f), new Vector3(3f, 0.5f, 20f));
            Box(holder, "MilitaryBox", new Vector3(-28f, 1.5f, 4f), new Vector3(1.5f, 1f, 1f));
        }

        // Palm leaves and foliage that a blast takes away, and the sand it scorches.
        public static void AddGreenery(Transform holder)
        {
            Transform sand = Box(holder, "Sand", new Vector3(0f, 0f, 0f), new Vector3(120f, 1f, 120f));
            var palette = new Texture2D(2, 1) { name = "IslandPalette" };
            palette.SetPixels(new[] { new Color(0.2f, 0.7f, 0.2f), new Color(0.85f, 0.75f, 0.5f) });
            palette.Apply();
            sand.GetComponent<MeshRenderer>().sharedMaterial.SetTexture(Shader.PropertyToID("_Colors"), palette);
            Box(holder, "PalmLeafs", new Vector3(12f, 8f, -6f), new Vector3(4f, 1f, 4f));
            Box(holder, "Foliage", new Vector3(-14f, 1f, 9f), new Vector3(3f, 1f, 3f));
            var grass = new DecorationManager.DecorationType { InstanceName = "LagoonGrass", Mesh = new Mesh { name = "Grass" } };
            for (int i = 0; i < 8; i++) grass.Positions.Add(new Vector3(4f * i - 16f, 0.5f, 12f));
            Child(holder, "Decorations").AddComponent<DecorationManager>().DecorationTypes = new[] { grass };
        }

        public static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>A named box: a unit cube mesh with a lit material, scaled.</summary>
        public static Transform Box(Transform parent, string name, Vector3 localPosition, Vector3 size)
        {
            GameObject go = Child(parent, name);
            go.transform.localPosition = localPosition;
            go.transform.localScale = size;
            var mesh = new Mesh { name = name };
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            mesh.vertices = corners;
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(GameHost.LitShaderName)) { name = name };
            return go.transform;
        }
    }
}
