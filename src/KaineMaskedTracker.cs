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
        /// Set by a visual whose binding failed. No new visual is added after it, because a new
        /// one would build the model and fail the same way at every check.
        /// </summary>
        internal bool bindFailed;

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
            KaineMaskedVisual visual = enemy.GetComponent<KaineMaskedVisual>();
            if (kaine)
            {
                if (!visual)
                {
                    if (bindFailed) return;
                    visual = enemy.gameObject.AddComponent<KaineMaskedVisual>();
                    Debug.LogWarning("KAINE_MASKED_SELECTED: suit=" + active + " mimic=" + player);
                }
                visual.Initialize(enemy);
            }
            else if (visual)
            {
                // Disabled first so its LateUpdate stops before the deferred Destroy takes effect.
                visual.enabled = false;
                UnityEngine.Object.Destroy(visual);
            }
        }
    }

    /// <summary>
    /// Decides which suit a masked enemy shows: the suit the game set explicitly, until the
    /// mimicked player changes suit or another player is mimicked, because the copy then follows
    /// that player.
    /// </summary>
    internal sealed class MaskedSuitSelection
    {
        private bool explicitSet;
        private int explicitSuit, recordedPlayer, observedSuit;

        /// <summary>
        /// Records an explicit suit with the mimicked player (0 = not known yet) and that player's
        /// suit at this moment, so a later change by the player can be told apart. Replaces any
        /// earlier one.
        /// </summary>
        internal void SetSuit(int suit, int player, int observed)
        {
            explicitSet = true;
            explicitSuit = suit;
            recordedPlayer = player;
            observedSuit = observed;
        }

        /// <summary>
        /// Answers the suit in force for the current mimicked player and its current suit, or a
        /// negative number when none is known, so the caller leaves the visual as it is.
        /// </summary>
        internal int Resolve(int player, int suit)
        {
            // Without an explicit suit the enemy shows whatever the mimicked player wears.
            if (!explicitSet) return player != 0 ? suit : -1;
            // A player learned after the explicit suit becomes its owner, with its suit now as
            // the baseline.
            if (recordedPlayer == 0 && player != 0)
            {
                recordedPlayer = player;
                observedSuit = suit;
                return explicitSuit;
            }
            // A suit other than the baseline means the player changed suit after the game set it.
            if (player == 0 || player == recordedPlayer)
                return player != 0 && suit != observedSuit ? suit : explicitSuit;
            // Another player is mimicked now, so its suit wins.
            return suit;
        }
    }
}
