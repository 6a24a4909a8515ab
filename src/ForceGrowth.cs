/*
 * Turns the damage a Rey body deals into a stacking level and shows it on the HUD. On the server,
 * each qualifying hit adds to a running total stored on the attacker's master in a
 * ForceDamageRecord. LevelFor converts that total into a level, and Publish writes it as the
 * LevelBuff stack count on the body. Rank reads that count back for the stat hook, the ability
 * multiplier and the HUD label. Init must run before any of this takes effect.
 */
using System;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using R2API;
namespace Shadow.RayRisk
{
    internal sealed class ForceGrowth : MonoBehaviour
    {
        internal const float ArmorPerLevel = 25f;
        internal const float RegenPerLevel = 15f;
        const int DamagePercentPerLevel = 50;
        const int HiddenAbilityPercentPerLevel = 100;
        internal static BuffDef LevelBuff;

        /// <summary>
        /// Every level adds a full 100%, so rank 3 gives 1 + 3 * 100 / 100 = 4.
        /// </summary>
        internal static float AbilityMultiplier(CharacterBody body)
        {
            return 1f + Rank(body) * HiddenAbilityPercentPerLevel / 100f;
        }
        /// <summary>
        /// A missing body, or a LevelBuff not yet created by Init, reads as level 0.
        /// </summary>
        internal static int Rank(CharacterBody body)
        {
            if (!body || !LevelBuff)
                return 0;
            return body.GetBuffCount(LevelBuff);
        }

        /// <summary>
        /// The configured damage per level; below 1 counts as 1, for both Cost and LevelFor.
        /// </summary>
        static float PerLevel => Math.Max(1, Plugin.DamagePerForceLevel.Value);
        /// <summary>
        /// The total damage needed to reach a level is a triangular sum in which level n alone
        /// costs n times PerLevel. At 100 per level, levels 1, 2 and 3 need 100, 300 and 600.
        /// </summary>
        static double Cost(int level)
        {
            return PerLevel * level * (level + 1) / 2d;
        }
        /// <summary>
        /// Inverts Cost. The closed-form root gives a guess, and the loops correct rounding so the
        /// result is the highest level whose Cost fits. At 100 per level with 450 damage, sqrt(37)
        /// is about 6.08, so the guess is 2; Cost(3) = 600 exceeds 450, so the level stays 2.
        /// </summary>
        static int LevelFor(double damage)
        {
            double perLevel = PerLevel;
            int estimate = (int)Math.Floor((Math.Sqrt(1 + 8 * damage / perLevel) - 1) / 2);
            while (estimate > 0 && Cost(estimate) > damage)
                estimate--;
            while (Cost(estimate + 1) <= damage)
                estimate++;
            return Math.Max(0, Math.Min(estimate, 1000000));
        }
        internal static void Init()
        {
            LevelBuff = Template.Modules.Content.CreateAndAddBuff("RayRiskForceLevel", ReyHenryAssets.LoadIcon("RayRiskForceGrowth") ?? ReyHenryAssets.LoadIcon("portrait"), new Color(1f, 0.8f, 0.27f), true, false);
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            // Rank 2 adds 50 armor, 30 base regen and 1.0 to the damage multiplier.
            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                int rank = Rank(body);
                if (rank <= 0) return;
                args.armorAdd += rank * ArmorPerLevel;
                args.baseRegenAdd += rank * RegenPerLevel;
                args.damageMultAdd += rank * DamagePercentPerLevel / 100f;
            };
        }
        static bool IsRey(CharacterBody body) { return body && body.baseNameToken == Plugin.ReyNameToken; }
        static void OnServerDamageDealt(DamageReport report)
        {
            // Only server-side hits by a Rey body with a master count, because the total lives on
            // the master. Self-hits, non-positive damage and same-team hits are dropped below.
            if (!NetworkServer.active || report == null || !IsRey(report.attackerBody) || !report.attackerMaster)
                return;
            if (report.victimBody == report.attackerBody || report.damageDealt <= 0f)
                return;
            if (report.victimTeamIndex == report.attackerTeamIndex)
                return;
            // The record stays on the master, so the total survives the body being replaced.
            ForceDamageRecord record = ForceDamageRecord.For(report.attackerMaster);
            record.Total += report.damageDealt;
            Publish(report.attackerBody, record.Total);
        }
        static void OnBodyStart(CharacterBody body)
        {
            // A freshly started Rey body carries no stacks, so the level earned so far is
            // republished from its master's record.
            if (NetworkServer.active && IsRey(body) && body.master)
                Publish(body, ForceDamageRecord.For(body.master).Total);
        }
        static void Publish(CharacterBody body, double total)
        {
            int level = LevelFor(total);
            if (body.GetBuffCount(LevelBuff) != level)
                body.SetBuffCount(LevelBuff.buffIndex, level);
        }
        static bool Progress(CharacterBody body, out long percent)
        {
            percent = 0;
            if (!NetworkServer.active || !body || !body.master)
                return false; // Level/progress are server-published and replicated on this body.
            // GetComponent is used rather than For, so reading progress never adds a record. At
            // 100 per level with a total of 450, level 2 spans 300 to 600, which gives floor(100 *
            // 150 / 300) = 50%.
            ForceDamageRecord record = body.master.GetComponent<ForceDamageRecord>();
            double total = record ? record.Total : 0d;
            int level = LevelFor(total);
            double floor = Cost(level), next = Cost(level + 1);
            percent = (long)Math.Floor(100 * (total - floor) / Math.Max(1, next - floor));
            return true;
        }
        int displayedRank = -1;
        long displayedPercent = -1;
        TextMeshProUGUI label;
        CharacterBody target;

        /// <summary>
        /// One ForceGrowth per HUD is created lazily and builds a left-anchored label. A non-Rey
        /// target hides the label but keeps the component. Resetting displayedRank and calling
        /// Update draws the new target immediately.
        /// </summary>
        internal static void OnHudTargetChanged(HUD hud)
        {
            CharacterBody body = hud.targetBodyObject ? hud.targetBodyObject.GetComponent<CharacterBody>() : null;
            ForceGrowth display = hud.GetComponent<ForceGrowth>();
            if (!IsRey(body))
            {
                if (display) { display.target = null; display.label.gameObject.SetActive(false); }
                return;
            }
            if (!display)
            {
                display = hud.gameObject.AddComponent<ForceGrowth>();
                GameObject go = new GameObject("Force Growth", typeof(RectTransform));
                RectTransform rect = (RectTransform)go.transform;
                rect.SetParent(hud.mainContainer.transform, false);
                Vector2 left = new Vector2(0f, .3f);
                rect.anchorMax = left;
                rect.anchorMin = left;
                rect.pivot = new Vector2(0f, .5f);
                rect.anchoredPosition = new Vector2(24f, 0f);
                rect.sizeDelta = new Vector2(420f, 64f);
                display.label = go.AddComponent<TextMeshProUGUI>();
                if (hud.levelText && hud.levelText.targetText)
                    display.label.font = hud.levelText.targetText.font;
                display.label.fontSize = 17f;
                display.label.raycastTarget = false;
            }
            display.target = body;
            display.displayedRank = -1;
            display.label.gameObject.SetActive(true);
            display.Update();
        }
        /// <summary>
        /// Redraws only on a change. At level 2 the second line reads Damage +100%   Armor +50
        /// Regen +30 HP/s. The percentage is shown only when Progress succeeded.
        /// </summary>
        void Update()
        {
            if (!target)
                return;
            int level = Rank(target);
            long percent;
            bool hasProgress = Progress(target, out percent);
            if (level == displayedRank && percent == displayedPercent)
                return;
            displayedRank = level;
            displayedPercent = percent;
            label.text = $"<b><color=#FFCB46>Force Growth</color></b>  Force Lv. {level}{(hasProgress ? $"  <color=#BBBBBB>({percent}% to next)</color>" : "")}\nDamage +{level * DamagePercentPerLevel}%   Armor +{level * ArmorPerLevel}   Regen +{level * RegenPerLevel:0.#} HP/s";
        }
    }
    /// <summary>
    /// Holds one master's damage total. For returns the existing component or adds a new one.
    /// </summary>
    internal sealed class ForceDamageRecord : MonoBehaviour
    {
        internal double Total;
        internal static ForceDamageRecord For(CharacterMaster master)
        {
            ForceDamageRecord record = master.GetComponent<ForceDamageRecord>();
            return record ? record : master.gameObject.AddComponent<ForceDamageRecord>();
        }
    }
}
