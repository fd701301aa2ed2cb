// Stand-in for the game (its assembly, namespaces RoR2, RoR2.Projectile and RoR2.CharacterAI), which is
// not on this machine: only the members that the plug-in, example/ and tests/ call. Players, bodies,
// teams, the chat log, fired projectiles and spawned allies are plain objects that can be read. The
// assets that the plug-in loads by path are blank placeholders, registered when the application wakes.
// CharacterMaster.Spawn and SpawnBody stand for the game's instantiation of master and body prefabs.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance;
        public static System.Random rng = new System.Random();
        public GameObject mainCanvas;

        void Awake()
        {
            instance = this;
            mainCanvas = new GameObject("MainCanvas");
            Resources.assets["Prefabs/Projectiles/ElectricOrbProjectile"] = Orb("ElectricOrbProjectile");
            Resources.assets["Prefabs/Projectiles/MagmaOrbProjectile"] = Orb("MagmaOrbProjectile");
            var stickyBomb = new GameObject("StickyBomb");
            stickyBomb.AddComponent<ProjectileController>().ghostPrefab = new GameObject("StickyBombGhost");
            Resources.assets["Prefabs/Projectiles/StickyBomb"] = stickyBomb;
            Resources.assets["Prefabs/CharacterMasters/DroneBackupMaster"] = new GameObject("DroneBackupMaster");
            Resources.assets["SpawnCards/CharacterSpawnCards/cscBeetleGuardAlly"] =
                new SpawnCard { name = "cscBeetleGuardAlly", prefab = new GameObject("BeetleGuardAllyMaster") };
        }

        static GameObject Orb(string name)
        {
            var orb = new GameObject(name);
            orb.AddComponent<ProjectileSimple>();
            orb.AddComponent<Rigidbody>();
            orb.AddComponent<ProjectileImpactExplosion>();
            return orb;
        }

        void Start() => UnitySystemConsoleRedirector.Redirect();

        public static class UnitySystemConsoleRedirector
        {
            public static void Redirect() =>
                On.RoR2.RoR2Application.UnitySystemConsoleRedirector.Call(() => Debug.Log("System.Console now writes to the game's log."));
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
    }

    public class NetworkUser : MonoBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();
        public string userName;
        public bool isLocalPlayer;
        public PlayerCharacterMasterController masterController;
        public CharacterMaster master => masterController.master;

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = list.AsReadOnly();
        public CharacterMaster master => GetComponent<CharacterMaster>();

        void Awake() => list.Add(this);
        void OnDestroy() => list.Remove(this);
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();
        public NetworkUser viewer;

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
    }

    public class CharacterMaster : MonoBehaviour
    {
        static readonly List<CharacterMaster> instances = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instances.AsReadOnly();
        public Inventory inventory;
        public GameObject bodyInstanceObject;
        public readonly List<(Deployable deployable, DeployableSlot slot)> deployables = new List<(Deployable, DeployableSlot)>();
        TeamIndex team = TeamIndex.None;

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);

        /// <summary>The master's team, which its body follows.</summary>
        public TeamIndex teamIndex
        {
            get => team;
            set
            {
                team = value;
                if (bodyInstanceObject) bodyInstanceObject.GetComponent<TeamComponent>().teamIndex = value;
            }
        }

        public GameObject GetBodyObject() => bodyInstanceObject;
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public void AddDeployable(Deployable deployable, DeployableSlot slot) => deployables.Add((deployable, slot));

        public static CharacterMaster Spawn(string masterName, string bodyName, Vector3 position, TeamIndex team)
        {
            var master = new GameObject(masterName).AddComponent<CharacterMaster>();
            master.inventory = master.gameObject.AddComponent<Inventory>();
            master.team = team;
            master.SpawnBody(bodyName, position);
            return master;
        }

        public CharacterBody SpawnBody(string bodyName, Vector3 position)
        {
            var body = new GameObject(bodyName).AddComponent<CharacterBody>();
            body.master = this;
            body.transform.position = position;
            body.gameObject.AddComponent<TeamComponent>().teamIndex = team;
            bodyInstanceObject = body.gameObject;
            return body;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;
        /// <summary>
        /// These are fixed starting values. RecalculateStats is empty here, so nothing recomputes
        /// them from level and items as the game does.
        /// </summary>
        public float damage = 12f;
        public float crit = 1f;

        /// <summary>A player's body has the player's name; any other has its own.</summary>
        public string GetUserName() => name;

        /// <summary>The game's stat calculation, which the plug-in's IL hook rewrites, is not here.</summary>
        public void RecalculateStats() { }

        public void OnKilledOther(DamageReport damageReport) =>
            On.RoR2.CharacterBody.Call(this, damageReport, (self, report) => { });
    }

    public class DamageReport { }

    public enum TeamIndex { None = -1, Neutral, Player, Monster }

    public class TeamComponent : MonoBehaviour
    {
        static readonly Dictionary<TeamIndex, List<TeamComponent>> members = new Dictionary<TeamIndex, List<TeamComponent>>();
        TeamIndex team = TeamIndex.None;

        public TeamIndex teamIndex
        {
            get => team;
            set
            {
                Members(team).Remove(this);
                Members(team = value).Add(this);
            }
        }

        static List<TeamComponent> Members(TeamIndex team) =>
            members.TryGetValue(team, out var list) ? list : members[team] = new List<TeamComponent>();

        void OnDestroy() => Members(team).Remove(this);

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team) => Members(team).AsReadOnly();

        public static TeamIndex GetObjectTeam(GameObject gameObject) =>
            gameObject && gameObject.GetComponent<TeamComponent>() ? gameObject.GetComponent<TeamComponent>().teamIndex : TeamIndex.None;
    }

    public static class Chat
    {
        public static readonly List<string> log = new List<string>();

        public class SimpleChatMessage
        {
            public string baseToken;
        }

        /// <summary>
        /// Only the raw base token is logged. The game sends the message to every client and shows
        /// it through its language tokens.
        /// </summary>
        public static void SendBroadcastChat(SimpleChatMessage message) => log.Add(message.baseToken);
    }

    public static class Util
    {
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            float length = forward.magnitude;
            return length == 0f ? new Quaternion(0f, 0f, 0f, 1f) : Quaternion.Euler(
                (float)(-System.Math.Asin(forward.y / length) * 180 / System.Math.PI),
                (float)(System.Math.Atan2(forward.x, forward.z) * 180 / System.Math.PI), 0f);
        }

        /// <summary>
        /// The master argument is ignored, so luck from its items never changes the roll, unlike
        /// the game's CheckRoll.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master) => Random.Range(0f, 100f) < percentChance;
    }

    public enum DamageColorIndex { Default, Item }

    public class SpawnCard : Object
    {
        public GameObject prefab;
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Approximate }

        public PlacementMode placementMode;
        public float minDistance;
        public float maxDistance;
        public Transform spawnOnTarget;
    }

    public class DirectorCore
    {
        public static readonly DirectorCore instance = new DirectorCore();

        /// <summary>Spawns the card's master, with a body, between the rule's distances from its target.</summary>
        public GameObject TrySpawnObject(SpawnCard spawnCard, DirectorPlacementRule placementRule, System.Random rng)
        {
            // The rng argument is ignored, Unity's Random picks a spot on a flat ring, and a spot
            // is always found. So this never returns null, while the game's director can fail to
            // place and return null.
            var offset = Random.insideUnitCircle.normalized * Random.Range(placementRule.minDistance, placementRule.maxDistance);
            var master = CharacterMaster.Spawn(spawnCard.prefab.name, spawnCard.prefab.name.Replace("Master", "Body"),
                placementRule.spawnOnTarget.position + new Vector3(offset.x, 0f, offset.y), TeamIndex.Neutral);
            master.gameObject.AddComponent<AIOwnership>();
            master.gameObject.AddComponent<BaseAI>();
            master.GetBodyObject().AddComponent<Deployable>();
            return master.gameObject;
        }
    }

    public class EquipmentSlot : MonoBehaviour
    {
        /// <summary>Spawns the prefab's master on this body's team, owned and led by this body.</summary>
        CharacterMaster SummonMaster(GameObject masterPrefab, Vector3 position)
        {
            var body = GetComponent<CharacterBody>();
            var master = CharacterMaster.Spawn(masterPrefab.name, masterPrefab.name.Replace("Master", "Body"), position, body.master.teamIndex);
            master.gameObject.AddComponent<AIOwnership>().ownerMaster = body.master;
            master.gameObject.AddComponent<BaseAI>().leader.gameObject = gameObject;
            return master;
        }
    }

    /// <summary>Kills its master, and the master's body, once lifeTimer seconds of game time have passed.</summary>
    public class MasterSuicideOnTimer : MonoBehaviour
    {
        public float lifeTimer;
        float age;

        void Update()
        {
            if ((age += Time.deltaTime) < lifeTimer) return;
            Destroy(GetComponent<CharacterMaster>().bodyInstanceObject);
            Destroy(gameObject);
        }
    }

    public enum ItemIndex { BoostDamage, BoostHp }

    public class Inventory : MonoBehaviour
    {
        public readonly int[] itemStacks = new int[System.Enum.GetValues(typeof(ItemIndex)).Length];

        public void GiveItem(ItemIndex itemIndex, int count) => itemStacks[(int)itemIndex] += count;
    }

    public class Deployable : MonoBehaviour { }

    public enum DeployableSlot { BeetleGuardAlly }
}

namespace RoR2.CharacterAI
{
    public class AIOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
        }

        public readonly Target leader = new Target();
    }
}

namespace RoR2.Projectile
{
    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();
        public readonly List<(GameObject prefab, Vector3 position, GameObject owner, float damage, bool crit)> fired =
            new List<(GameObject, Vector3, GameObject, float, bool)>();

        /// <summary>
        /// The shot is only recorded with its prefab, position, owner, damage and crit. Rotation,
        /// force, colour, target and speed are dropped, and no projectile object is made, unlike
        /// the game, which spawns one.
        /// </summary>
        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force,
            bool crit, DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f) =>
            fired.Add((prefab, position, owner, damage, crit));
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float velocity;
        public float lifetime;
    }

    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public enum TransformSpace { World }

        public TransformSpace transformSpace;
        public Vector3 minAngleOffset;
        public Vector3 maxAngleOffset;
        public float lifetime;
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
    }
}
