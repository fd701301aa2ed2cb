/*
 * Tracks a kill streak for the locally viewed player and turns it into stat bonuses, chat
 * announcements and tiered effects. Each kill goes through PlusOne, which refreshes the countdown,
 * raises the counter and bonuses, and asks CheckThreshold whether a new tier was entered. If one
 * was, ExecuteTier fires that tier's effects. UpdateTimer is called repeatedly, counts the timer
 * down about once per second, and clears the streak when it runs out. All streak state sits in
 * public fields that these methods share.
 */
using System.Linq;
using UnityEngine;

namespace Rampage
{
    public class RampageTracker
    {
        /// <summary>
        /// Kill counts in ascending order. Tier n is entered when the counter reaches
        /// rampageTiers[n - 1], so 15 kills is tier 1 and 520 or more is tier 13.
        /// </summary>
        public int[] rampageTiers;

        public int currentTier;

        /// <summary>
        /// Last tier announced. CheckThreshold compares against it so each tier is announced once,
        /// and UpdateTimer sets it back to 0 so a new streak can announce tiers again.
        /// </summary>
        public int oldTier;

        public float rampageTimer;

        /// <summary>
        /// Timer value left after the previous tick, so the streak is cleared only on the tick
        /// where the timer falls to zero from a positive value.
        /// </summary>
        public float oldRtimer;

        public int rampageCounter;

        public float incDamage;

        public float incMoveSpeed;

        /// <summary>
        /// Unix milliseconds of the current tick and of the last counted tick; their difference
        /// gates the countdown.
        /// </summary>
        public long time;

        public long oldTime;

        /// <summary>
        /// Five announcement texts filled by UpdateMsg; entries stay null until it runs while a
        /// current body exists.
        /// </summary>
        public string[] messages = new string[5];

        public RampageTracker()
        {
            rampageTiers = new int[13]
            {
                15,
                30,
                45,
                70,
                100,
                135,
                175,
                220,
                270,
                325,
                385,
                450,
                520
            };
            rampageTimer = 0f;
            rampageCounter = 0;
            // Returns at once when there is no current body, leaving the messages unset until
            // CheckThreshold calls it again.
            UpdateMsg();
        }

        /// <summary>
        /// Counts one kill, and does nothing when no run is active.
        /// </summary>
        public void PlusOne()
        {
            if (RoR2.Run.instance != null)
            {
                rampageTimer = Rampage.resetTimerConfig.Value;
                rampageCounter++;
                // Integer division gives one step per 20 kills, so 45 kills gives 45 / 20 = 2, a
                // damage bonus of 0.4 and a speed bonus of 0.2; kills 1 to 19 give nothing.
                incDamage = (rampageCounter / 20) * 0.2f;
                incMoveSpeed = (rampageCounter / 20) * 0.1f;
                // Stats are recalculated so the new bonuses apply at once, when the camera rig's
                // viewer has a body.
                if (Rampage.ViewerBody() != null)
                {
                    RoR2.CameraRigController.readOnlyInstancesList.First().viewer.masterController.master.GetBody()
                        .RecalculateStats();
                }

                // The counter rises by exactly one per call, so a tier change is seen on the kill
                // that reaches its threshold.
                if (CheckThreshold())
                {
                    ExecuteTier();
                }
            }
        }

        public void UpdateTimer()
        {
            // Runs only while the game is unpaused and a run exists, so paused time is not
            // counted.
            if (!(Time.timeScale == 0f || RoR2.Run.instance == null))
            {
                time = System.DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // oldTime starts at 0, so the first call always ticks. After that the timer loses
                // one per call that comes more than a second after the last tick, however long the
                // gap was.
                if (time - oldTime > 1000)
                {
                    rampageTimer--;
                    if (rampageTimer <= 0f)
                    {
                        rampageTimer = 0f;
                        // Example: the timer falls from 1 to 0 while oldRtimer is 1, so the streak
                        // is cleared. On the next tick it falls to -1 and is clamped to 0, but
                        // oldRtimer is now 0, so nothing is cleared again.
                        if (oldRtimer > 0f)
                        {
                            rampageCounter = 0;
                            oldTier = 0;
                            incDamage = 0f;
                            incMoveSpeed = 0f;
                            if (Rampage.ViewerBody() != null)
                            {
                                RoR2.CameraRigController.readOnlyInstancesList.First().viewer.masterController.master
                                    .GetBody().RecalculateStats();
                            }
                        }
                    }

                    oldRtimer = rampageTimer;
                    oldTime = System.DateTimeOffset.Now.ToUnixTimeMilliseconds();
                }
            }
        }

        /// <summary>
        /// Rebuilds the five texts with the current counter and the body's user name, which fills
        /// each {0} slot.
        /// </summary>
        public void UpdateMsg()
        {
            if (Rampage.currBody == null)
            {
                return;
            }

            messages[0] = string.Format("<style=cDeath>{0}</style> is on <style=cDeath>FIRE !</style> " + rampageCounter +
                                        " <style=cDeath>kills RAMPAGE</style>", Rampage.currBody.GetUserName());
            messages[1] = string.Format("<style=cDeath>{0}</style> is on a " + rampageCounter +
                                        " <style=cDeath>RAMPAGE streak !!!</style> ", Rampage.currBody.GetUserName());
            messages[2] = string.Format(
                "<style=cDeath>DIE ! DIE ! DIE ! {0}</style> has killed " + rampageCounter + " souls already !",
                Rampage.currBody.GetUserName());
            messages[3] = string.Format("<style=cDeath>BOOOOM !</style> " + rampageCounter +
                                        " kills for <style=cDeath>{0}</style>", Rampage.currBody.GetUserName());
            messages[4] = string.Format("<style=cDeath>HAHAHAHAHA !</style> " + rampageCounter +
                                        " kills for <style=cDeath>{0}</style> and counting !",
                Rampage.currBody.GetUserName());
        }

        /// <summary>
        /// Finds the tier whose range holds the counter, with the last tier open-ended. For 70
        /// kills, index 3 matches because 70 &lt;= 70 &lt; 100, so currentTier is 4. Returns true
        /// and broadcasts a random message only when that tier differs from oldTier.
        /// </summary>
        public bool CheckThreshold()
        {
            for (int i = 0; i < rampageTiers.Length; i++)
            {
                int nextTier = i + 1 < rampageTiers.Length ? rampageTiers[i + 1] : int.MaxValue;
                if (rampageTiers[i] <= rampageCounter && rampageCounter < nextTier)
                {
                    currentTier = i + 1;
                    if (currentTier != oldTier)
                    {
                        UpdateMsg();
                        // Next(5) yields 0 to 4, one index for each message.
                        int messageIndex = new System.Random().Next(5);
                        RoR2.Chat.SendBroadcastChat(new RoR2.Chat.SimpleChatMessage
                        {
                            baseToken = messages[messageIndex]
                        });
                        oldTier = currentTier;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Removes any FireNovaScript already on the body so the one added next does not sit beside
        /// it.
        /// </summary>
        private void CheckDuplicate()
        {
            if (Rampage.currBody.gameObject.GetComponent<FireNovaScript>() != null)
            {
                Rampage.currBody.gameObject.GetComponent<FireNovaScript>().Delete();
            }
        }

        private void ExecuteTier()
        {
            // Tiers 1 to 13 each have their own effects, and any other value does nothing. Tier 1
            // adds a FireNovaScript without first removing an existing one.
            switch (currentTier)
            {
                default:
                    return;
                case 1:
                {
                    FireNovaScript fireNovaScript = Rampage.currBody.gameObject.AddComponent<FireNovaScript>();
                    fireNovaScript.FireNova(2, 2, true, 0f);
                    break;
                }
                case 2:
                    Rampage.DetonateAlive(100f);
                    break;
                case 3:
                    Rampage.SendDataToServer.Invoke(45, null);
                    break;
                case 4:
                    Rampage.DetonateAlive(100f);
                    Rampage.SendDataToServer.Invoke(70, null);
                    break;
                case 5:
                {
                    CheckDuplicate();
                    FireNovaScript fireNovaScript = Rampage.currBody.gameObject.AddComponent<FireNovaScript>();
                    fireNovaScript.FireNova(2, 1, true, 0f);
                    break;
                }
                case 6:
                    Rampage.SendDataToServer.Invoke(135, null);
                    break;
                case 7:
                {
                    CheckDuplicate();
                    FireNovaScript fireNovaScript = Rampage.currBody.gameObject.AddComponent<FireNovaScript>();
                    fireNovaScript.FireNova(5, 2, false, 1000f);
                    break;
                }
                case 8:
                    Rampage.SendDataToServer.Invoke(220, null);
                    break;
                case 9:
                    Rampage.DetonateAlive(100f);
                    break;
                case 10:
                    Rampage.SendDataToServer.Invoke(220, null);
                    Rampage.DetonateAlive(100f);
                    break;
                case 11:
                {
                    CheckDuplicate();
                    FireNovaScript fireNovaScript = Rampage.currBody.gameObject.AddComponent<FireNovaScript>();
                    fireNovaScript.FireNova(5, 1, true, 1f);
                    break;
                }
                case 12:
                    Rampage.DetonateAlive(100f);
                    Rampage.DetonateAlive(100f);
                    break;
                case 13:
                {
                    CheckDuplicate();
                    FireNovaScript fireNovaScript = Rampage.currBody.gameObject.AddComponent<FireNovaScript>();
                    fireNovaScript.FireNova(5, 2, false, 500f);
                    Rampage.DetonateAlive(100f);
                    Rampage.DetonateAlive(100f);
                    Rampage.SendDataToServer.Invoke(135, null);
                    break;
                }
            }
        }
    }
}
