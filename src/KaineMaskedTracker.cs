using System;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using ModelReplacement.Monobehaviors.Enemies;
using UnityEngine;

namespace KaineSuit
{
    /// <summary>
    /// Per-enemy component that decides whether the Kaine visual belongs on this enemy, from the
    /// suit of the player it mimics; polled at most every 0.25 s.
    /// </summary>
    public sealed class KaineMaskedTracker : MonoBehaviour
    {
        private readonly MaskedSuitSelection selection = new MaskedSuitSelection();
        private MaskedPlayerEnemy enemy;
        private float nextCheck;

        /// <summary>
        /// The enemy is only assigned when the tracker is created here, so an existing tracker
        /// keeps its original enemy.
        /// </summary>
        internal static KaineMaskedTracker Get(MaskedPlayerEnemy enemy)
        {
            KaineMaskedTracker tracker = enemy.GetComponent<KaineMaskedTracker>();
            if (!tracker)
            {
                tracker = enemy.gameObject.AddComponent<KaineMaskedTracker>();
                tracker.enemy = enemy;
            }
            return tracker;
        }

        private void Snapshot(out int player, out int suit)
        {
            PlayerControllerB mimic = enemy.mimickingPlayer;
            // With no mimicked player, the snapshot is player 0 and suit -1.
            player = mimic ? mimic.GetInstanceID() : 0;
            suit = mimic ? mimic.currentSuitID : -1;
        }

        internal void SetSuit(int suit)
        {
            int player, observed;
            Snapshot(out player, out observed);
            selection.SetSuit(suit, player, observed);
            // Clearing the throttle makes this refresh run now instead of up to 0.25 s later.
            nextCheck = 0;
            Refresh();
        }

        internal void Refresh()
        {
            if (!enemy || Time.time < nextCheck) return;
            nextCheck = Time.time + 0.25f;
            int player, suit;
            Snapshot(out player, out suit);
            int active = selection.Resolve(player, suit);
            // A negative suit means nothing resolved, and the current visual is left as is.
            if (!StartOfRound.Instance || active < 0) return;
            var unlockables = StartOfRound.Instance.unlockablesList.unlockables;
            if (active >= unlockables.Count) return;
            // Lowercased and stripped to a-z and 0-9, so "Kaine Suit" and "kaine_suit" both become
            // a name containing "kaine".
            string scanName = Regex.Replace(
                unlockables[active].unlockableName.ToLowerInvariant(), "[^a-z0-9]", "");
            bool kaine = scanName.Contains("kaine");
            KaineMaskedVisual visible = enemy.GetComponent<KaineMaskedVisual>();
            if (kaine)
            {
                if (!visible)
                {
                    visible = enemy.gameObject.AddComponent<KaineMaskedVisual>();
                    Debug.LogWarning("KAINE_MASKED_SELECTED: suit=" + active + " mimic=" + player);
                }
                visible.Initialize(enemy);
            }
            else if (visible)
            {
                // Disabled first so its LateUpdate stops before the deferred Destroy takes effect.
                visible.enabled = false;
                UnityEngine.Object.Destroy(visible);
            }
        }
    }
}
