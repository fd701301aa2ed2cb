/*
 * Sets up a plugin that counts the local viewer's kill streak, raises that body's speed and damage
 * from it, and shows the count on screen. Awake wires everything in order: a config value, two
 * MiniRpc actions, the streak tracker with projectile prefabs and a kill hook, then IL hooks on
 * turret construction and stat recalculation. When the host sees a kill by another player's body
 * or Engineer turret, it forwards it to that player's client, which counts it on its own tracker.
 * The server action turns tier ids into drone or beetle guard spawns. Static fields carry state
 * between hooks, and currBody names the body that all bonuses and effects use.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using MiniRpcLib;
using MiniRpcLib.Action;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Projectile;
using CharacterAI = RoR2.CharacterAI;
using R2API.Utils;
using System.Collections.ObjectModel;

using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace Rampage
{
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("dev.wildbook.lib-minirpc", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(ModGuid, ModName, ModVer)]
    public class Rampage : BaseUnityPlugin
    {
        private const string ModVer = "0.0.8";
        private const string ModName = "Rampage";
        private const string ModGuid = "com.zalviLix.Rampage";

        //configwrappers
        public static ConfigWrapper<int> resetTimerConfig;

        //gui
        private static RampageUI ui;

        //projectiles stuff
        public static GameObject LightningProj;
        public static GameObject FireProj;

        /// <summary>
        /// Component handles kept while InitPrefabs edits their settings; the LP fields belong to
        /// the lightning prefab, the FP fields to the fire prefab.
        /// </summary>
        private static ProjectileSimple psLP;
        private static ProjectileSimple psFP;

        private static Rigidbody rbLP;
        private static Rigidbody rbFP;

        private static ProjectileImpactExplosion pieLP;
        private static ProjectileImpactExplosion pieFP;

        /// <summary>
        /// Sticky bomb prefab used by DetonateAlive, with its visual shrunk to near zero in
        /// InitPrefabs.
        /// </summary>
        private static GameObject ddBomb;

        //misc
        public static CharacterBody currBody;
        private static RampageTracker rampageTracker;
        /// <summary>
        /// Set by the turret-construction hook just before the turret master is stored, then read
        /// in the same hook to give that turret an owner.
        /// </summary>
        private static CharacterMaster turretOwner;
        /// <summary>
        /// The body whose stats are being recalculated, stored at the start of RecalculateStats so
        /// the later delegates know which body they are handling.
        /// </summary>
        private static CharacterBody thisCB;
        /// <summary>
        /// Values copied off the stack at the matching points in RecalculateStats; the delegates
        /// return them unchanged except where a streak bonus is added.
        /// </summary>
        private static float num31;
        private static float moveSpeedValue;
        private static float num35;
        private static float num35a;
        private static float damageValue;

        //server
        public static IRpcAction<int> SendDataToClient { get; set;}
        public static IRpcAction<int> SendDataToServer { get; set; }

        //init stuff
        public void Awake() 
        {
            InitConfig();
            InitNetworking();
            InitRampage();
            InitHooks();
        }

        /// <summary>
        /// Runs every frame: ticks the streak timer, then redraws the counter.
        /// </summary>
        public void Update()
        {
            rampageTracker.UpdateTimer();
            UpdateUI();
           
            
        }

        private void InitConfig()
        {
            resetTimerConfig = Config.Wrap<int>(ModName, "Timer", "Number of seconds before the Rampage streak reset to 0. Default : 8", 8);
        }

        private static void InitNetworking()
        {
            MiniRpcInstance miniRpc = MiniRpc.CreateInstance(ModGuid);
            //Client action
            SendDataToClient = miniRpc.RegisterAction(Target.Client, (NetworkUser user, int id) =>
            {
                // The host sends this after a kill by this client's body or turret. CheckBody
                // first points currBody at the current body, then the streak counts.
                CheckBody();
                rampageTracker.PlusOne();
            });
            //Server action
            SendDataToServer = miniRpc.RegisterAction(Target.Server, (NetworkUser user, int id) =>
            {
                Debug.Log($"[Rampage] {user.userName} wants server-needed tier. id : {id}");
                // Only ids 45, 70, 135 and 220 spawn anything; any other id is only logged. Ids 70
                // and 135 yield 6 and 11 drones, because SummonDrones adds one.
                if (id == 45)
                {
                    
                    SummonBeetles(user, 1);
                }
                if (id == 70)
                {
                    SummonDrones(user, 5);
                }
                if (id == 135)
                {
                    SummonDrones(user, 10);
                }
                if (id == 220)
                {
                    SummonBeetles(user, 2);
                }
            });
        }

        private static void InitRampage()
        {
            rampageTracker = new RampageTracker();
            InitPrefabs();

            // Runs after the game's own kill handling. A kill by the body named like currBody
            // counts here directly. Otherwise the loop looks for the first network user whose body
            // has the killer's name, or whose body owns the killing Engineer Turret. That user
            // gets a client message, and the loop stops there.
            On.RoR2.CharacterBody.OnKilledOther += (orig, self, damageReport) =>
            {
                orig(self, damageReport);
                CheckBody();
                if (currBody != null && self.GetUserName().Equals(currBody.GetUserName()))
                {
                    rampageTracker.PlusOne();
                    
                }
                else
                {
                    foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
                    {
                        if (self.GetUserName().Equals(user.master.GetBody()?.GetUserName()))
                        {
                            SendDataToClient.Invoke(1, user);
                            return;
                        }
                        else if (self.GetUserName().Equals("Engineer Turret"))
                        {
                            
                            // Reads the AIOwnership that the turret-construction hook attaches.
                            // Comparing to true keeps a missing body on either side from counting
                            // as a match.
                            if (self.master.gameObject.GetComponent<CharacterAI.AIOwnership>().ownerMaster.GetBody()?.GetUserName().Equals(user.master.GetBody()?.GetUserName()) == true)
                            {
                                SendDataToClient.Invoke(1, user);
                                return;
                            }
                        }
                    }
                }
                
                
            };
        }

        public static void InitPrefabs()
        {
            // Each block runs only while its field is null, so the setup happens once. The edits
            // change the loaded prefab asset itself, so every projectile later spawned from that
            // prefab carries them.
            if (LightningProj == null)
            {
                LightningProj = (GameObject)Resources.Load("Prefabs/Projectiles/ElectricOrbProjectile");
                psLP = LightningProj.GetComponent<ProjectileSimple>();
                rbLP = LightningProj.GetComponent<Rigidbody>();
                rbLP.useGravity = false;
                // Speed 100 with lifetime 1.6 s lets a shot travel about 160 units, without
                // gravity, before it expires.
                psLP.velocity = 100f;
                psLP.lifetime = 1.6f;
                pieLP = LightningProj.GetComponent<ProjectileImpactExplosion>();
                // Angle offsets span -20 to 20 degrees on each axis, applied in world space.
                pieLP.transformSpace = ProjectileImpactExplosion.TransformSpace.World;
                pieLP.minAngleOffset = new Vector3(-20f, -20f, -20f);
                pieLP.maxAngleOffset = new Vector3(20f, 20f, 20f);
                pieLP.lifetime = 1.5f;

            }

            if (FireProj == null)
            {
                // The fire prefab gets the same settings as the lightning one.
                FireProj = (GameObject)Resources.Load("Prefabs/Projectiles/MagmaOrbProjectile");
                psFP = FireProj.GetComponent<ProjectileSimple>();
                rbFP = FireProj.GetComponent<Rigidbody>();
                rbFP.useGravity = false;
                psFP.velocity = 100f;
                psFP.lifetime = 1.6f;
                pieFP = FireProj.GetComponent<ProjectileImpactExplosion>();
                pieFP.transformSpace = ProjectileImpactExplosion.TransformSpace.World;
                pieFP.minAngleOffset = new Vector3(-20f, -20f, -20f);
                pieFP.maxAngleOffset = new Vector3(20f, 20f, 20f);
                pieFP.lifetime = 1.5f;
            }

            if (ddBomb == null)
            {
                ddBomb = (GameObject)Resources.Load("Prefabs/Projectiles/StickyBomb");
                // Shrinks the bomb's visual ghost to a near-zero scale so it can hardly be seen;
                // the bomb's damage settings are untouched.
                ddBomb.GetComponent<ProjectileController>().ghostPrefab.transform.localScale = new Vector3(1E-09f, 1E-09f, 1E-09f);
            }
        }

        private static void InitHooks()
        {
            // Replaces the console redirect with a handler that never calls orig, so the game's
            // redirect does not run.
            On.RoR2.RoR2Application.UnitySystemConsoleRedirector.Redirect += (orig) => { return; };
            IL.RoR2.CharacterBody.HandleConstructTurret += (il) =>
            {
                ILCursor c = new ILCursor(il);
                // Stops before the store to local 2. The delegate takes the master on the stack,
                // records it as turretOwner and hands it back, so the method's own flow is
                // unchanged.
                c.GotoNext(x => x.MatchStloc(2));
                c.EmitDelegate<Func<CharacterMaster, CharacterMaster>>((master) => { turretOwner = master; return master; });
                c.GotoNext(x => x.MatchStloc(4));
                // Same pass-through at the store to local 4, the turret's master. It gains an
                // AIOwnership pointing at turretOwner unless it already has one, and the kill hook
                // reads that owner to credit turret kills.
                c.EmitDelegate<Func<CharacterMaster, CharacterMaster>>((turret) =>
                {
                    if (turret.gameObject.GetComponent<CharacterAI.AIOwnership>() != null)
                    {
                        return turret;
                    }
                    turret.gameObject.AddComponent<CharacterAI.AIOwnership>().ownerMaster = turretOwner;
                   
                    return turret;
                });
            };
            IL.RoR2.CharacterBody.RecalculateStats += (il) =>
            {
                ILCursor c = new ILCursor(il);
                // Pushes the body being recalculated and stores it in thisCB at the very start,
                // before any delegate below reads it.
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Action<CharacterBody>>((self) => { thisCB = self; });
                // Uses the store and load of local 40 followed by a load of local 23 as an anchor,
                // then steps back 99 instructions. These fixed offsets hit exact instructions of
                // the method body; any change to that body moves every delegate below onto other
                // values.
                c.GotoNext(x => x.MatchStloc(40), x => x.MatchLdloc(40), x => x.MatchLdloc(23));
                c.Index -= 99;
                c.EmitDelegate<Func<float, float>>((s0) =>
                {
                    // Only the body whose user name matches currBody's gets the speed bonus, but
                    // every body's value is still written to moveSpeedValue.
                    if (thisCB != null && currBody != null && thisCB.GetUserName().Equals(currBody.GetUserName()))
                    {                       
                        s0 += rampageTracker.incMoveSpeed;
                       
                    }
                    moveSpeedValue = s0;
                    return s0;
                });
                // Each Index step skips a fixed count of original instructions past the previous
                // insert, so the next delegate wraps whatever float is on the stack at that point.
                c.Index += 15;
                c.EmitDelegate<Func<float, float>>((s0) =>
                {
                    num31 = s0;
                    return s0;
                });

                c.Index += 92;
                c.EmitDelegate<Func<float, float>>((s1) =>
                {
                    num35 = s1;
                    return s1;
                });
                c.Index += 1;
                c.EmitDelegate<Func<float, float>>((s2) =>
                {
                    if (thisCB != null && currBody != null && thisCB.GetUserName().Equals(currBody.GetUserName()))
                    {
                        // Adds the streak's damage bonus, using the same name test as the speed
                        // bonus.
                        s2 += rampageTracker.incDamage;
                    }
                    damageValue = s2;
                    return s2;
                });
                c.Index += 1;
                c.EmitDelegate<Func<float, float>>((s3) =>
                {
                    num35a = s3;
                    return s3;
                });
            };
        }

        /// <summary>
        /// The body of the first camera rig's viewer, or null when there is no rig, viewer, master or body.
        /// </summary>
        internal static CharacterBody ViewerBody()
        {
            CameraRigController rig = CameraRigController.readOnlyInstancesList.FirstOrDefault();
            return rig != null && rig.viewer != null && rig.viewer.masterController != null && rig.viewer.masterController.master != null
                ? rig.viewer.masterController.master.GetBody() : null;
        }

        private static void CheckBody()
        {
            CameraRigController rig = CameraRigController.readOnlyInstancesList.FirstOrDefault();
            // Checks every link from rig to master before any of them is used.
            if (rig != null && rig.viewer != null && rig.viewer.masterController != null && rig.viewer.masterController.master != null && PlayerCharacterMasterController.instances != null)
            {
                // Takes the viewer's body when none is held yet and at least one player exists, or
                // when the held body is no longer the body of the viewer's master.
                if ((PlayerCharacterMasterController.instances.Count >= 1 && currBody == null) || (currBody != null && currBody != CameraRigController.readOnlyInstancesList.FirstOrDefault().viewer.masterController.master.GetBody()))
                {
                    // Leaves currBody unchanged while the viewer has no user name or no body yet.
                    if (CameraRigController.readOnlyInstancesList.FirstOrDefault().viewer.userName != null && CameraRigController.readOnlyInstancesList.FirstOrDefault().viewer.masterController.master.GetBody() != null)
                    {
                        currBody = CameraRigController.readOnlyInstancesList.FirstOrDefault().viewer.masterController.master.GetBody();
                    }
                }
            }
        }

        private static void UpdateUI()
        {
            
            // Nothing is drawn until CheckBody has found a body.
            if (currBody == null)
            {
                
                return;
            }
            // The UI is added to the body's object only once. Unity reports a destroyed component
            // as null, so a new one is built after the old body's object is gone.
            if (ui == null)
            {
                ui = currBody.gameObject.AddComponent<RampageUI>();
                ui.transform.SetParent(currBody.transform);
                // Positions are fractions of the screen: on 1920x1080, element 1 goes to (288,
                // 842.4) and element 2 to (326.4, 810).
                ui.SetPosition(new Vector3(Screen.width * 15 / 100f, Screen.height * 78 / 100f, 0), 1);
                ui.SetPosition(new Vector3(Screen.width * 17 / 100f, Screen.height * 75 / 100f, 0), 2);

                // Both text boxes become 200 by 200, with the counter at font size 24 and the
                // timer at 12.
                RectTransform RectBigger = ui.RampageCounterUI.GetComponent<RectTransform>();
                Vector2 size = RectBigger.sizeDelta;
                size.x = 200f;
                size.y = 200f;
                RectBigger.sizeDelta = size;
                ui.RampageCounterUI.fontSize = 24;
                ui.RampageCounterTimerUI.GetComponent<RectTransform>().sizeDelta = size;
                ui.RampageCounterTimerUI.fontSize = 12;

            }
            // A time scale of 0, as when the game is paused, blanks both texts.
            if (Time.timeScale != 0)
            {
                ui.RampageCounterUI.text = "<style=cDeath>RAMPAGE : " + rampageTracker.rampageCounter.ToString() + "</style>";
                ui.RampageCounterTimerUI.text = "<style=cDeath>timer : " + rampageTracker.rampageTimer.ToString() + "</style> ";
            }
            else
            {
                ui.RampageCounterUI.text = "";
                ui.RampageCounterTimerUI.text = "";
            }
        }

        /// <summary>
        /// Needs currBody to be set, because position, damage and crit all come from it.
        /// </summary>
        public static void DetonateAlive(float radius)
        {
            if (ddBomb == null)
            {
                InitPrefabs();
            }
            ReadOnlyCollection<TeamComponent> teamMembers = RoR2.TeamComponent.GetTeamMembers(TeamIndex.Monster);
            for (int i = 0; i < teamMembers.Count; i++)
            {

                // Compares squared lengths, which avoids a square root. With radius 10 the limit
                // is 100, so a monster 8 away (64) is hit and one 11 away (121) is not.
                if (Vector3.SqrMagnitude(teamMembers[i].transform.position - currBody.transform.position) <= radius * radius)
                {
                    Vector3 position = currBody.transform.position;
                    Vector3 direction = teamMembers[i].transform.position - position;
                    // A monster at zero distance gets a random facing, since a zero direction has
                    // no look rotation.
                    Quaternion rotation = (direction.magnitude != 0f) ? Util.QuaternionSafeLookRotation(direction) : UnityEngine.Random.rotationUniform;
                    // The bomb appears at the monster's position with 40 times currBody's damage
                    // and force 100. The last argument grows with distance, so a monster 5 units
                    // away gives 300.
                    ProjectileManager.instance.FireProjectile(ddBomb, teamMembers[i].transform.position, rotation, currBody.gameObject, currBody.damage * 40f, 100f, Util.CheckRoll(currBody.crit, currBody.master), DamageColorIndex.Item, null, direction.magnitude * 60f);
                }

            }
        }

        private static void SummonDrones(NetworkUser user, int amount)
        {
            // Runs only on the server; anywhere else the call does nothing.
            if (NetworkServer.active)
            {
                // The loop runs amount + 1 times, so 5 gives 6 drones.
                for (int i = 0; i < amount + 1; i++)
                {
                    // Normalizing puts each drone 3 units from the player's body at a random
                    // angle, at the body's height.
                    Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * 3f;
                    Vector3 spawnPosition = user.master.GetBodyObject().transform.position + new Vector3(offset.x, 0f, offset.y);
                    // SummonMaster is called by name through reflection on the body's
                    // EquipmentSlot, with the backup drone master prefab and the spawn point. The
                    // object of the returned master is kept.
                    GameObject drone = Reflection.InvokeMethod<CharacterMaster>(user.master.GetBodyObject().GetComponent<EquipmentSlot>(), "SummonMaster", new object[]
                    {
                                    Resources.Load<GameObject>("Prefabs/CharacterMasters/DroneBackupMaster"),
                                    spawnPosition
                    }).gameObject;
                    MasterSuicideOnTimer masterSuicideOnTimer = drone.AddComponent<MasterSuicideOnTimer>();
                    // Each drone kills itself after 25 to 28 seconds.
                    masterSuicideOnTimer.lifeTimer = 25f + UnityEngine.Random.Range(0f, 3f);
                }
            }
        }

        private static void SummonBeetles(NetworkUser user, int amount)
        {
            for (int i = 0; i < amount; i++)
            {
                // The server check runs for each beetle; off the server no beetle spawns.
                if (NetworkServer.active)
                {
                    // Approximate placement asks the director for a spot 3 to 40 units from the
                    // player's body. When no spot is found, beetle is falsy and that beetle is
                    // skipped.
                    GameObject beetle = DirectorCore.instance.TrySpawnObject((SpawnCard)Resources.Load("SpawnCards/CharacterSpawnCards/cscBeetleGuardAlly"), new DirectorPlacementRule
                    {
                        placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                        minDistance = 3f,
                        maxDistance = 40f,
                        spawnOnTarget = user.master.GetBody().transform
                    }, RoR2Application.rng);
                    if (beetle)
                    {
                        CharacterMaster beetleMaster = beetle.GetComponent<CharacterMaster>();
                        CharacterAI.AIOwnership aiOwnership = beetle.GetComponent<CharacterAI.AIOwnership>();
                        CharacterAI.BaseAI baseAI = beetle.GetComponent<CharacterAI.BaseAI>();
                        MasterSuicideOnTimer masterSuicideOnTimer = beetle.AddComponent<MasterSuicideOnTimer>();
                        masterSuicideOnTimer.lifeTimer = 30f;
                        if (beetleMaster)
                        {
                            // The beetle joins the player's team and gets 30 BoostDamage and 10
                            // BoostHp items.
                            beetleMaster.teamIndex = TeamComponent.GetObjectTeam(user.master.GetBodyObject().gameObject);
                            beetleMaster.inventory.GiveItem(ItemIndex.BoostDamage, 30);
                            beetleMaster.inventory.GiveItem(ItemIndex.BoostHp, 10);
                            GameObject bodyObject = beetleMaster.GetBodyObject();
                            if (bodyObject)
                            {
                                Deployable deployable = bodyObject.GetComponent<Deployable>();
                                // Adds the beetle's body Deployable to the player's master under
                                // the BeetleGuardAlly slot.
                                user.master.AddDeployable(deployable, DeployableSlot.BeetleGuardAlly);
                            }
                        }
                        if (aiOwnership)
                        {
                            // Owner and AI leader both point at the requesting user, so the
                            // beetle's AI takes that player's body as its leader.
                            aiOwnership.ownerMaster = user.master;
                        }
                        if (baseAI)
                        {
                            baseAI.leader.gameObject = user.master.GetBodyObject().gameObject;
                        }
                    }
                }
            }
        }
    }
}
