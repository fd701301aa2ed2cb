/*
 * Shows two text elements on the game's main canvas for as long as the viewed player has a body.
 * Awake creates one root object per text under the canvas. Update destroys the component when no
 * body can be found, and OnDestroy then removes both texts and their roots. SetPosition moves
 * either root.
 */
using System.Linq;
using RoR2;
using TMPro;

namespace Rampage
{
    using UnityEngine;

    internal class RampageUI : MonoBehaviour
    {
        public GameObject RootObject1 { get; set; }
        public GameObject RootObject2 { get; set; }
        public TextMeshProUGUI RampageCounterUI { get; set; }
        public TextMeshProUGUI RampageCounterTimerUI { get; set; }
        public Transform Parent { get; set; }

        private void Awake()
        {
            Parent = RoR2Application.instance.mainCanvas.transform;
            RootObject1 = new GameObject("rmpgGO1");
            RootObject2 = new GameObject("rmpgGO2");
            RampageCounterUI = RootObject1.AddComponent<TextMeshProUGUI>();
            RampageCounterUI.transform.SetParent(Parent);
            RampageCounterTimerUI = RootObject2.AddComponent<TextMeshProUGUI>();
            RampageCounterTimerUI.transform.SetParent(Parent);
        }

        /// <summary>
        /// Removes this component once there is no camera rig, or its viewer has no master or no
        /// body, which in turn removes the text through OnDestroy.
        /// </summary>
        private void Update()
        {
            if (Rampage.ViewerBody() == null)
            {
                Destroy(this);
                return;
            }
        }

        private void OnDestroy()
        {
            // The texts are destroyed together with their root objects, so nothing stays on the
            // canvas once this component is gone.
            Destroy(RampageCounterUI);
            Destroy(RampageCounterTimerUI);
            Destroy(RootObject1);
            Destroy(RootObject2);
        }

        /// <summary>
        /// An roID of 1 moves the first root; any other value moves the second.
        /// </summary>
        public void SetPosition(Vector3 position, int roID)
        {
            if (roID == 1)
            {
                RootObject1.transform.position = position;
            }
            else
            {
                RootObject2.transform.position = position;
            }
        }
    }
}
