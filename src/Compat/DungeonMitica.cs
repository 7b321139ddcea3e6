using System.Reflection;
using HarmonyLib;
using DorsaRo.Corridas;

namespace DorsaRo.Compat
{
    // Dungeon em corrida mitica nao spawna chefe extra: o pedido de chefe do
    // Fenvelor e ignorado.
    [HarmonyPatch]
    internal static class DungeonKeeper_OnSpawnRequest_MythPatch
    {
        /// <summary>
        /// Without the mod, Tipo returns null, so Alvo is null and Prepare skips the patch.
        /// </summary>
        static MethodBase Alvo() =>
            AccessTools.Method(Fenvelor.Tipo("ValheimMMO.Dungeons.DungeonKeeper"), "OnSpawnRequest");

        static bool Prepare() => Alvo() != null;
        static MethodBase TargetMethod() => Alvo();

        /// <summary>
        /// Returning false skips the original, so no extra boss spawns for a generator that has a
        /// mythic run known to this client.
        /// </summary>
        static bool Prefix(ZDOID dungeonId)
        {
            foreach (CorridaInfo c in Cliente.Corridas)
            {
                if (c.Gerador == dungeonId)
                {
                    Plugin.Log.LogInfo("[Miticas] pedido de chefe do Fenvelor ignorado: a dungeon esta em corrida mitica.");
                    return false;
                }
            }

            return true;
        }
    }

    // O DungeonKeeper do MMO nao trata um gerador que esta numa corrida
    // mitica ativa: os mobs dessa dungeon sao da corrida.
    [HarmonyPatch]
    internal static class DungeonKeeper_Handle_MythPatch
    {
        static MethodBase Alvo() =>
            AccessTools.Method(Fenvelor.Tipo("ValheimMMO.Dungeons.DungeonKeeper"), "Handle");

        static bool Prepare() => Alvo() != null;
        static MethodBase TargetMethod() => Alvo();

        // false = pula o original
        static bool Prefix(ZDO gen) =>
            gen == null || !Servidor_.Ativas.Exists(r => r.Gerador == gen.m_uid);
    }
}
