// Stand-in for the partner mod MagicPlugin (blacks7ar.MagicPlugin): its plugin class with the config
// entries InteropFixes reads, its Harmony patches and its Update over the game's characters.
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagicPlugin
{
    [BepInPlugin("blacks7ar.MagicPlugin", "MagicPlugin", "2.1.9")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>Summons farther than this from the local player are brought back to it.</summary>
        private const float SummonRange = 50f;
        internal static readonly Harmony _harmony = new Harmony("blacks7ar.MagicPlugin");
        public static ConfigEntry<float> _magicVelocity;
        public static ConfigEntry<float> _magciAccuracy;

        /// <summary>Binds the settings, then applies every [HarmonyPatch] class of this assembly.</summary>
        private void Awake()
        {
            _magicVelocity = Config.Bind("General", "Magic Velocity", 1f);
            _magciAccuracy = Config.Bind("General", "Magic Accuracy", 1f);
            Functions.ConfigSetup.Init(Config);
            _harmony.PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>Reads each character's position; the local player's tamed summons left behind follow it.</summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            foreach (Character character in Character.GetAllCharacters())
            {
                Vector3 position = character.transform.position;
                if (player && character.IsTamed() && character.name.StartsWith("BMP_", StringComparison.Ordinal)
                    && Vector3.Distance(position, player.transform.position) > SummonRange)
                    character.transform.position = player.transform.position + player.transform.forward;
            }
        }

        private void OnDestroy() => _harmony.UnpatchSelf();
    }
}

namespace MagicPlugin.Functions
{
    /// <summary>The staff settings: area of effect per staff and the two heritage staves' damages.</summary>
    public static class ConfigSetup
    {
        public static ConfigEntry<float> _surtlingStaffAOE, _eikthyrStaffAOE, _lightningStaffAOE, _poisonStaffAOE, _arcticStaffAOE;
        public static ConfigEntry<float> _modersAoeRange, _modersChopDamage, _modersFrostDamage, _modersPickaxeDamage, _modersPierceDamage;
        public static ConfigEntry<float> _yagluthAoeRange, _yagluthBluntDamage, _yagluthChopDamage, _yagluthFireDamage, _yagluthPickaxeDamage;

        internal static void Init(ConfigFile config)
        {
            _surtlingStaffAOE = config.Bind("Staves", "Surtling Staff AoE", 3f);
            _eikthyrStaffAOE = config.Bind("Staves", "Eikthyr Staff AoE", 3f);
            _lightningStaffAOE = config.Bind("Staves", "Lightning Staff AoE", 3f);
            _poisonStaffAOE = config.Bind("Staves", "Poison Staff AoE", 3f);
            _arcticStaffAOE = config.Bind("Staves", "Arctic Staff AoE", 3f);
            _modersAoeRange = config.Bind("Moder's Heritage", "AoE Range", 4f);
            _modersChopDamage = config.Bind("Moder's Heritage", "Chop Damage", 10f);
            _modersFrostDamage = config.Bind("Moder's Heritage", "Frost Damage", 40f);
            _modersPickaxeDamage = config.Bind("Moder's Heritage", "Pickaxe Damage", 10f);
            _modersPierceDamage = config.Bind("Moder's Heritage", "Pierce Damage", 20f);
            _yagluthAoeRange = config.Bind("Yagluth's Heritage", "AoE Range", 4f);
            _yagluthBluntDamage = config.Bind("Yagluth's Heritage", "Blunt Damage", 20f);
            _yagluthChopDamage = config.Bind("Yagluth's Heritage", "Chop Damage", 10f);
            _yagluthFireDamage = config.Bind("Yagluth's Heritage", "Fire Damage", 40f);
            _yagluthPickaxeDamage = config.Bind("Yagluth's Heritage", "Pickaxe Damage", 10f);
        }
    }
}
