/*
 * Holds every setting for the plugin as static fields grouped by feature. Values players may
 * change are BepInEx ConfigEntry objects bound to the plugin's config file. Development-only
 * values are DevSetting wrappers fixed to the constants in each group's Defaults class.
 * Config.Bind fans out to each group's Bind, and that must run before any field is read: until
 * then each ConfigEntry field is null and each DevSetting field is a default struct whose Value is
 * default(T) (false, 0 or null). Groups made only of DevSettings ignore the ConfigFile argument,
 * so they add nothing to the cfg file.
 */
using BepInEx.Configuration;

namespace BoomLagoon
{
    /// <summary>
    /// Wraps a value that should be constant outside development, e.g.
    /// <c>DevSetting&lt;bool&gt; ShowSeagulls = new DevSetting&lt;bool&gt;(false)</c>.
    /// Read it with <c>.Value</c>, like a <see cref="ConfigEntry{T}"/>.
    ///
    /// Lives in code rather than on the ConfigurationManager panel.
    /// Swap back to a ConfigEntry-backed version when a setting is worth
    /// exposing to players.
    /// </summary>
    public readonly struct DevSetting<T>
    {
        /// <summary>
        /// Set only by the constructor, and the struct is readonly, so every copy of a DevSetting
        /// reports the value it was built with.
        /// </summary>
        private readonly T _fixedValue;

        public DevSetting(T fixedValue) => _fixedValue = fixedValue;

        /// <summary>
        /// Returns the stored value unchanged. A DevSetting field that was declared but never
        /// constructed yields default(T), e.g. false for DevSetting&lt;bool&gt;.
        /// </summary>
        public T Value => _fixedValue;
    }

    /// <summary>
    /// Inside Plugin this static class is shadowed by BaseUnityPlugin's Config property, which is
    /// why Plugin reaches it as BoomLagoon.Config.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Bound in <c>Plugin.BindConfig()</c> and written to
        /// <c>BepInEx/config/melrevo.howtofish.boomlagoon.cfg</c>.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // None of these Bind methods reads another group's fields, so reordering them changes
            // no values.
            RampBoost.Bind(config);
            FatManBomb.Bind(config);
            Bomber.Bind(config);
            Shop.Bind(config);
            MapLoader.Bind(config);
            Telemetry.Bind(config);
            Surface.Bind(config);
        }
        public static class MapLoader
        {
            // DEV ONLY: when true, installs the MapLoader IdleUpdate skip.
            public static DevSetting<bool> SkipIdleUpdate;

            /// <summary>
            /// The config argument is unused. The value comes only from Defaults, so editing the
            /// cfg file cannot change it.
            /// </summary>
            public static void Bind(ConfigFile config)
            {
                // Plugin.Awake reads this once right after binding to decide whether to install
                // the idle-update skip. A change to the default therefore takes effect only on the
                // next game start.
                SkipIdleUpdate = new DevSetting<bool>(Defaults.SkipIdleUpdate);
            }

            public static class Defaults
            {
                public const bool SkipIdleUpdate = true;
            }
        }
        public static class Telemetry
        {
            /// <summary>
            /// Gates everything in Plugin.AddTelemetry. When it is false, ProbeMethods is never
            /// consulted there and no diagnostics component is added.
            /// </summary>
            public static DevSetting<bool> Enabled;
            public static DevSetting<float> SampleSeconds;
            public static DevSetting<bool> WriteCsv;
            /// <summary>
            /// Only matters when Enabled is true. It then decides whether the method probes are
            /// installed on the plugin's shared Harmony instance.
            /// </summary>
            public static DevSetting<bool> ProbeMethods;
            public static DevSetting<float> HitchMilliseconds;

            /// <summary>
            /// As in the other DevSetting-only groups, config is unused, so the cfg file gets no
            /// Telemetry entries.
            /// </summary>
            public static void Bind(ConfigFile config)
            {
                // DEV ONLY instrumentation; off until measuring.
                Enabled = new DevSetting<bool>(Defaults.Enabled);
                SampleSeconds = new DevSetting<float>(Defaults.SampleSeconds);
                WriteCsv = new DevSetting<bool>(Defaults.WriteCsv);
                ProbeMethods = new DevSetting<bool>(Defaults.ProbeMethods);
                HitchMilliseconds = new DevSetting<float>(Defaults.HitchMilliseconds);
            }
            public static class Defaults
            {
                public const bool Enabled = false;
                public const float SampleSeconds = 10f;
                public const bool WriteCsv = true;
                public const bool ProbeMethods = true;
                public const float HitchMilliseconds = 33.4f;
            }
        }
        public static class Surface
        {
            /// <summary>
            /// Both are fixed at Bind to the Surface defaults below and, like the other dev values,
            /// cannot be changed from the cfg file.
            /// </summary>
            public static DevSetting<bool> ReceiveDecalsEnabled;
            public static DevSetting<bool> FootstepSoundsEnabled;

            public static void Bind(ConfigFile config)
            {
                ReceiveDecalsEnabled = new DevSetting<bool>(Defaults.ReceiveDecalsEnabled);
                FootstepSoundsEnabled = new DevSetting<bool>(Defaults.FootstepSoundsEnabled);
            }

            public static class Defaults
            {
                public const bool ReceiveDecalsEnabled = true;
                public const bool FootstepSoundsEnabled = true;
            }
        }
        // =====================================================================
        //  Shop
        // =====================================================================
        public static class Shop
        {
            /// <summary>
            /// Stored in the cfg file, so a player's saved value overrides
            /// Defaults.RespectIslandProgression. The field stays null until Shop.Bind runs.
            /// </summary>
            public static ConfigEntry<bool> RespectIslandProgression;

            public static void Bind(ConfigFile config)
            {
                // The section and key strings identify the entry in the cfg file. Renaming either
                // makes BepInEx create a fresh entry, and existing players fall back to the
                // default.
                RespectIslandProgression = config.Bind(
                    "Shop", "RespectIslandProgression", Defaults.RespectIslandProgression,
                    "Only stock shop items whose vanilla island the host has unlocked " +
                    "coordinates to (e.g. the Sniper Rifle appears once Island4 is on the " +
                    "map, the Assault Rifle once Island5 is). Items appear live as progress " +
                    "is made. Set false to always stock everything. In multiplayer the " +
                    "host's setting applies to everyone.");
            }

            public static class Defaults
            {
                /// <summary>
                /// Used only when the cfg file has no saved value for this key. Changing it does
                /// not alter a file a player already has.
                /// </summary>
                public const bool RespectIslandProgression = true;
            }
        }

        public static class RampBoost
        {
            public static ConfigEntry<bool> Enabled;
            public static ConfigEntry<float> BoostSpeed;
            public static ConfigEntry<bool> RequireDriver;

            public static void Bind(ConfigFile config)
            {
                // All three entries share the "Ramp" section rather than the class name RampBoost.
                Enabled      = config.Bind("Ramp", "Enabled", Defaults.Enabled,
                    "Enable the ramp boost pads baked into the map.");
                // Going by the description's top speed of 50, the default 20 sets the boat to 40%
                // of top speed on a pad. Only values above 50 lift the cap.
                BoostSpeed   = config.Bind("Ramp", "BoostSpeed", Defaults.BoostSpeed,
                    "On contact, the boat's speed is set to this many units/second " +
                    "along its direction of travel. The boat's normal top speed is 50, " +
                    "so 50 launches it at full speed and higher values exceed the normal " +
                    "cap (which is temporarily lifted to allow it, then restored as the " +
                    "boat slows).");
                RequireDriver = config.Bind("Ramp", "RequireDriver", Defaults.RequireDriver,
                    "Only boost the boat while it is being driven (has a driver). Set false " +
                    "to also boost an unoccupied boat that enters a pad.");
            }

            public static class Defaults
            {
                public const bool  Enabled       = true;
                public const float BoostSpeed    = 20f;
                public const bool  RequireDriver = true;
            }
        }

        /// <summary>
        /// Holds the bomb's shared object names, its player-facing entries and the many dev-only
        /// blast, flash and sound values.
        /// </summary>
        public static class FatManBomb
        {
            // Internal asset / object names.
            internal const string BombName = "FatManBomb";
            /// <summary>
            /// Each of these constants holds several names separated by commas in a single string.
            /// </summary>
            internal const string FireVfxNames = "LavaExplosion,VolcanoEruption";
            internal const string KillLeafsMatchNames = "PalmLeafs,Foliage,PineTreeLeafs,PineTreeSmall,Fern";
            internal const string DynamiteResourcePath = "items/purchasable/Dynamite";
            internal const string MushroomCloudObjectName = "MushroomCloud";
            // How close to the bomb a mushroom-cloud object must be to belong
            // to it.
            internal const float AssociationRadius = 3f;

            /// <summary>
            /// All six entries are filed under the BombName section, so renaming BombName moves
            /// them and resets players' saved values.
            /// </summary>
            public static ConfigEntry<bool> BlastKillAllBirds;
            public static ConfigEntry<int> SpawnDeadFishCount;
            public static ConfigEntry<int> MaxDeadFishOnMap;
            public static ConfigEntry<bool> BlastCooksAll;
            public static ConfigEntry<float> CookedLevel;
            public static ConfigEntry<bool> BlastKillGreenery;

            public static DevSetting<bool> ShootToDetonate;
            public static DevSetting<float> BlastMultiplier;
            public static DevSetting<float> RespawnAfterDetonationSeconds;
            public static DevSetting<float> FlashDurationSeconds;
            public static DevSetting<float> ExplosionDelayAfterFlashPeak;
            public static DevSetting<string> FlashbangSoundFile;
            public static DevSetting<float> FlashbangRingVolume;
            public static DevSetting<float> FlashbangToneVolumeScale;
            public static DevSetting<float> FlashbangRingFrequency;
            public static DevSetting<float> FlashbangRingDurationSeconds;
            public static DevSetting<string> MassiveExplosionSoundFile;
            public static DevSetting<float> MassiveExplosionVolume;
            public static DevSetting<float> MassiveExplosionMinDistance;
            public static DevSetting<float> MassiveExplosionMaxDistance;

            public static void Bind(ConfigFile config)
            {
                BlastKillAllBirds = config.Bind(BombName, "BlastKillAllBirds",
                    Defaults.BlastKillAllBirds,
                    "Kill every bird currently in the air over the island when the " +
                    "FatManBomb detonates (the base game's explosion only kills " +
                    "creatures within the damage radius). Birds over other islands " +
                    "are left alone.");
                BlastKillGreenery = config.Bind(BombName, "BlastKillGreenery",
                    Defaults.BlastKillGreenery,
                    "Blow the island's palm leaves, trees, plants and grass away at the " +
                    "moment the pre-detonation screen flash peaks, on whichever island the bomb " +
                    "hits. They stay gone on that island for " +
                    "the rest of the session (toggling the game's decorations " +
                    "graphics setting brings the grass back). In multiplayer the " +
                    "host's setting applies, and players who join later see the " +
                    "foliage already gone.");
                // The AcceptableValueRange makes BepInEx clamp out-of-range values: a cfg value of
                // 500 reads back as 200, and -5 reads back as 0.
                SpawnDeadFishCount = config.Bind(BombName, "SpawnDeadFishCount",
                    Defaults.SpawnDeadFishCount,
                    new ConfigDescription(
                        "Number of dead fish scattered underwater when the FatManBomb " +
                        "detonates (the same native behaviour dynamite has: already-dead " +
                        "fish scattered near the blast). 0 = no dead fish.",
                        new AcceptableValueRange<int>(0, 200)));
                // Per the description, the bomb spawns min(SpawnDeadFishCount, cap minus dead fish
                // present). With the defaults 10 and 10 and 4 dead fish already on the map, 6 more
                // appear. With 10 or more already present, none appear.
                MaxDeadFishOnMap = config.Bind(BombName, "MaxDeadFishOnMap",
                    Defaults.MaxDeadFishOnMap,
                    new ConfigDescription(
                        "Cap on dead fish present on the map after a FatManBomb " +
                        "detonation. The bomb only spawns the difference between this " +
                        "cap and the dead fish already there (never more than " +
                        "SpawnDeadFishCount).",
                        new AcceptableValueRange<int>(0, 200)));
                // The description fixes the order: birds are downed first, then cooking runs, so
                // BlastKillAllBirds victims are cooked too.
                BlastCooksAll = config.Bind(BombName, "BlastCooksAll",
                    Defaults.BlastCooksAll,
                    "When the FatManBomb detonates, cook EVERY creature on the island to " +
                    "CookedLevel -- fish, birds and clams, spawned or pre-existing, dead or " +
                    "alive, inside the blast radius or not; creatures at other islands are " +
                    "left alone (sets the same Cookness value the grill/lava use). Cookness " +
                    "persists, so a creature that is still alive when cooked stays cooked " +
                    "once it is later caught or killed. Runs after the birds are downed, " +
                    "so BlastKillAllBirds kills are cooked too.");
                // Clamped to 0..2, the game's raw-to-burnt range. The default of 1 sits on the
                // value peak the description names.
                CookedLevel = config.Bind(BombName, "CookedLevel",
                    Defaults.CookedLevel,
                    new ConfigDescription(
                        "Cookness value (the game's _cookness, 0 = raw, 2 = burnt) applied " +
                        "to every creature cooked by BlastCooksAll. 1 is the sweet spot -- " +
                        "the peak of the game's worth curve (1.5x raw value) -- same as " +
                        "CookWithlava; values above 1 start overcooking toward burnt (as " +
                        "low as 0.1x at 2).",
                        new AcceptableValueRange<float>(0f, 2f)));

                // The remaining FatManBomb values are DevSettings: they ignore config and are
                // reset to Defaults each time Bind runs.
                ShootToDetonate = new DevSetting<bool>(Defaults.ShootToDetonate);
                BlastMultiplier = new DevSetting<float>(Defaults.BlastMultiplier);
                RespawnAfterDetonationSeconds = new DevSetting<float>(Defaults.RespawnAfterDetonationSeconds);
                FlashDurationSeconds = new DevSetting<float>(Defaults.FlashDurationSeconds);
                ExplosionDelayAfterFlashPeak = new DevSetting<float>(Defaults.ExplosionDelayAfterFlashPeak);
                FlashbangSoundFile = new DevSetting<string>(Defaults.FlashbangSoundFile);
                FlashbangRingVolume = new DevSetting<float>(Defaults.FlashbangRingVolume);
                FlashbangToneVolumeScale = new DevSetting<float>(Defaults.FlashbangToneVolumeScale);
                FlashbangRingFrequency = new DevSetting<float>(Defaults.FlashbangRingFrequency);
                FlashbangRingDurationSeconds = new DevSetting<float>(Defaults.FlashbangRingDurationSeconds);
                MassiveExplosionSoundFile = new DevSetting<string>(Defaults.MassiveExplosionSoundFile);
                MassiveExplosionVolume = new DevSetting<float>(Defaults.MassiveExplosionVolume);
                MassiveExplosionMinDistance = new DevSetting<float>(Defaults.MassiveExplosionMinDistance);
                MassiveExplosionMaxDistance = new DevSetting<float>(Defaults.MassiveExplosionMaxDistance);
            }

            /// <summary>
            /// Holds the constant defaults for both kinds of field: for the ConfigEntries they only
            /// seed a missing key, while for the DevSettings they are the final value.
            /// </summary>
            public static class Defaults
            {
                public const bool  ShootToDetonate = false;
                public const float BlastMultiplier = 20f;
                public const bool  BlastKillAllBirds = true;
                public const bool  BlastKillGreenery = true;
                public const int   SpawnDeadFishCount = 10;
                public const int   MaxDeadFishOnMap = 10;
                public const bool  BlastCooksAll = true;
                public const float CookedLevel = 1f;
                public const float RespawnAfterDetonationSeconds = 60f;

                public const float FlashDurationSeconds = 0.75f;
                public const float ExplosionDelayAfterFlashPeak = 0f;

                public const string FlashbangSoundFile = "flashbang-gah-dayum.mp3";

                public const float FlashbangRingVolume = 1f;

                public const float FlashbangToneVolumeScale = 0.05f;

                public const float FlashbangRingFrequency = 4000f;

                public const float FlashbangRingDurationSeconds = 15f;

                public const string MassiveExplosionSoundFile = "MassiveExplosion.ogg";

                public const float MassiveExplosionVolume = 0.35f;

                public const float MassiveExplosionMinDistance = 150f;
                public const float MassiveExplosionMaxDistance = 2000f;
            }
        }

        /// <summary>
        /// Holds the bomber's object names, its two player settings and its dev-only timing and
        /// sound values; RootName also serves as the cfg section.
        /// </summary>
        public static class Bomber
        {
            // Asset/object names.
            internal const string RootName = "Bomber";
            internal const string PlaneName = "BombPlane";
            internal const string BombName = "ABomb";
            internal const string SirenName = "AirRaidSiren";

            // [Bomber] section: the two knobs worth exposing to
            // players. Every other number stays a DevSetting with a code default.
            public static ConfigEntry<bool> Enabled;
            /// <summary>
            /// Kept within 30 to 7200 seconds by the AcceptableValueRange given in Bind.
            /// </summary>
            public static ConfigEntry<float> RaidIntervalSeconds;

            // Dev-only knobs (ConfigurationManager ignores DevSettings).
            public static DevSetting<float> QueuedRaidDelaySeconds;
            public static DevSetting<float> KitSpawnDistance;
            public static DevSetting<float> LapSeconds;
            public static DevSetting<float> Altitude;
            public static DevSetting<float> SirenLeadSeconds;
            public static DevSetting<float> SirenVolume;

            public static void Bind(ConfigFile config)
            {
                Enabled = config.Bind(RootName, "Enabled", Defaults.Enabled,
                    "Show the bomber circling the island and run its recurring air raids " +
                    "(siren from the lighthouse, then the ABomb drops onto the FatManBomb " +
                    "and detonates it). In multiplayer the host's Bomber settings apply to " +
                    "everyone.");
                // Per the description, the real gap rounds up to whole laps. The default 300 s
                // over 40 s laps is 7.5, so raids fall every 8 laps, which is 320 s. The minimum
                // of 30 still waits one full 40 s lap.
                RaidIntervalSeconds = config.Bind(RootName, "RaidIntervalSeconds",
                    Defaults.RaidIntervalSeconds,
                    new ConfigDescription(
                        "Seconds between air raids. The bomb is only released when the " +
                        "plane is directly over the FatManBomb, so the actual gap is " +
                        "rounded up to a whole number of laps (LapSeconds).",
                        new AcceptableValueRange<float>(30f, 7200f)));

                // Fixed to Defaults just like the FatManBomb dev values; the cfg file never holds
                // these.
                QueuedRaidDelaySeconds = new DevSetting<float>(Defaults.QueuedRaidDelaySeconds);
                KitSpawnDistance = new DevSetting<float>(Defaults.KitSpawnDistance);
                LapSeconds = new DevSetting<float>(Defaults.LapSeconds);
                Altitude = new DevSetting<float>(Defaults.Altitude);
                SirenLeadSeconds = new DevSetting<float>(Defaults.SirenLeadSeconds);
                SirenVolume = new DevSetting<float>(Defaults.SirenVolume);
            }

            public static class Defaults
            {
                public const bool  Enabled = true;
                public const float RaidIntervalSeconds = 300f;   // 5 min between raids
                public const float QueuedRaidDelaySeconds = 30f;
                public const float KitSpawnDistance = 150f;
                public const float LapSeconds = 40f;             // one loop around the island
                public const float Altitude = 250f;
                public const float SirenLeadSeconds = 15f;       // siren this long before the bomb
                public const float SirenVolume = 0.35f;
            }
        }
    }
}
