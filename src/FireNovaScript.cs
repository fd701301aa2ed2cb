/*
 * Fires rings of projectiles outward from the object this component sits on, aimed relative to the
 * first camera's facing and owned by that camera viewer's body. FireNova stores the wave settings
 * in fields, then either fires one ring at once or schedules one ring per wave through Unity's
 * Invoke, which finds the spawner methods by their exact names. The arcing spawner starts one
 * coroutine per shot instead, so a ring sweeps round over time. Every shot goes through
 * FireProjectiles, which picks the lightning or fire prefab from projID and takes damage and crit
 * from Rampage.currBody.
 */
using RoR2;
using RoR2.Projectile;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rampage
{
    class FireNovaScript : MonoBehaviour
    {
        private CameraRigController AllSeeingEye;

        private Transform bodyTransform;

        private Vector3 upVec;

        private Vector3 angVec;

        private float ang;

        private int waveCount;

        private int projID;

        private bool arcing;

        private float ratio;

        private void Start()
        {
            waveCount = -1;
            arcing = false;
            ratio = 1f;
        }

        /// <summary>
        /// delayMilliSeconds becomes waves per second. With 500 ms, ratio is 2, so plain waves
        /// start at 0, 0.5 and 1 s. Arcing waves add 1.5 s each to cover their own sweep, so they
        /// start at 0, 2 and 4 s.
        /// </summary>
        public void FireNova(int waveCount, int projID = 1, bool arcing = false, float delayMilliSeconds = 0f)
        {
            // Loads the projectile prefabs if they are not set yet, since FireProjectiles passes
            // them straight to the projectile manager.
            if (Rampage.LightningProj == null)
            {
                Rampage.InitPrefabs();
            }

            this.waveCount = waveCount;
            this.arcing = arcing;
            this.ratio = 1000f / delayMilliSeconds;
            this.projID = projID;

            //can just fire them all at the same time
            if (waveCount == 1 && !arcing)
            {
                WaveSpawner(); 
                return;
            }
            
            //then fire single waves
            if (arcing)
            {
                
                for (int i = 0; i < waveCount; i++)
                {
                    Invoke("WaveSpawnerArcing", i / ratio + 1.5f * i);
                    
                }
            }
            else
            {
                for (int i = 0; i < waveCount; i++)
                {
                    Invoke("WaveSpawner", i / ratio);

                }
            }

        }

        private void WaveSpawner()
        {
            // Starting at 1 and stepping 24 while at most 360 gives angles 1, 25, ..., 337:
            // fifteen evenly spaced shots in the same frame.
            ang = 1f;
            while (ang <= 360f)
            {
                FireProjectiles(ang, projID);
                ang += 24f;
               
            }
        }
        private void WaveSpawnerArcing()
        {
            ang = 1f;
            // i counts shots, so each one starts 0.1 s after the previous. The bound of 361 also
            // admits ang 361 as a sixteenth shot, so one sweep lasts 1.5 s.
            float i = 0f;
            while (ang <= 361f)
            {
                // ang is passed by value, so each coroutine keeps the angle it was started with
                // while the field keeps advancing.
                StartCoroutine(DelayedFireProjectile(ang, i / 10 , projID));
                
                ang += 24f;
                i += 1f;

            }

        }
        
        private IEnumerator DelayedFireProjectile(float ang, float delay, int projID)
        {
            yield return new WaitForSeconds(delay);
            FireProjectiles(ang, projID);
            yield return null;
        }
        

        /// <summary>
        /// Aim is the first camera rig's forward direction turned by ang degrees around the
        /// vertical axis. Shots start 1.1 units above this object and deal twice currBody's damage.
        /// </summary>
        private void FireProjectiles(float ang, int projID)
        {
            // First throws when no camera rig exists, so a local camera is required here.
            AllSeeingEye = CameraRigController.readOnlyInstancesList.First();
            bodyTransform = AllSeeingEye.viewer.masterController.master.GetBodyObject().transform;
            upVec = new Vector3(0f, 1.1f, 0f);
            angVec = Quaternion.Euler(0f, ang, 0f) * AllSeeingEye.transform.forward;
            
            
            // projID 1 picks the lightning prefab; any other value picks the fire prefab.
            if (projID == 1)
            {
                ProjectileManager.instance.FireProjectile(Rampage.LightningProj, base.transform.position + upVec, Util.QuaternionSafeLookRotation(angVec), AllSeeingEye.viewer.masterController.master.GetBodyObject(), Rampage.currBody.damage * 2f, 0f, Util.CheckRoll(Rampage.currBody.crit, Rampage.currBody.master), DamageColorIndex.Item);
            }
            else
            {
                ProjectileManager.instance.FireProjectile(Rampage.FireProj, base.transform.position + upVec, Util.QuaternionSafeLookRotation(angVec), AllSeeingEye.viewer.masterController.master.GetBodyObject(), Rampage.currBody.damage * 2f, 0f, Util.CheckRoll(Rampage.currBody.crit, Rampage.currBody.master), DamageColorIndex.Item);
            }
        }


        /// <summary>
        /// Removes only this component; the game object it sits on stays.
        /// </summary>
        public void Delete()
        {
            Destroy(this);
        }
    }
}
