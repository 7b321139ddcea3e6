using HarmonyLib;
using DorsaRo.Corridas;
using DorsaRo.Testing;
using UnityEngine;

namespace DorsaRo.Reliquias
{
    // Estilo de combate do jogador: a habilidade de combate de maior nivel define a
    // arma/armadura que pode aparecer num conteiner.
    internal static class Estilo
    {
        private static Categoria _enviado = Categoria.Nenhuma;
        private static bool _jaEnviou;
        private static readonly System.Collections.Generic.Dictionary<long, Categoria> _servidor =
            new System.Collections.Generic.Dictionary<long, Categoria>();

        // O estilo do jogador, como o servidor o recebeu.
        public static Categoria De(long uid)
            => _servidor.TryGetValue(uid, out Categoria c) ? c : Categoria.Nenhuma;

        internal static void AoReceber(long sender, int cat)
        {
            if (!Rede.SouServidor) return;   // fora do servidor, nada a guardar
            // Values outside the enum range sent by a client fall back to Nenhuma instead of an
            // undefined category.
            var c = cat >= 0 && cat <= (int)Categoria.Capa ? (Categoria)cat : Categoria.Nenhuma;
            _servidor[sender] = c;
            Plugin.Log.LogInfo($"[Reliquias] estilo de {sender}: {c}.");
        }

        public static Categoria Calcula(Player p)
        {
            Skills skills = p != null ? p.GetSkills() : null;
            if (skills == null) return Categoria.Nenhuma;
            Categoria melhor = Categoria.Nenhuma;
            float nivel = 0f;
            foreach (Skills.Skill s in skills.GetSkillList())
            {
                if (s == null || s.m_info == null) continue;
                Categoria c = Pool.DoSkill(s.m_info.m_skill);
                // Strictly greater wins, so on a tie the skill listed first keeps the style, and
                // level 0 never sets one.
                if (c == Categoria.Nenhuma || s.m_level <= nivel) continue;
                nivel = s.m_level;
                melhor = c;
            }
            return melhor;
        }

        // No servidor dedicado o calculo tem que partir do proprio jogador, que envia o
        // estilo ao servidor.
        internal static void Informa(Player p, bool forca)
        {
            // Only the local player reports, and only once routed RPC exists.
            if (p == null || p != Player.m_localPlayer || ZRoutedRpc.instance == null) return;
            Categoria c = Calcula(p);
            // Repeated level-ups that keep the same style send nothing unless forced.
            if (!forca && _jaEnviou && c == _enviado) return;
            _enviado = c;
            _jaEnviou = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(Rede.Servidor, Rede.EstiloRpc, (int)c);
        }

        /// <summary>
        /// Clears both the server table and the client send state so the next Informa always sends.
        /// </summary>
        internal static void Reset() { _servidor.Clear(); _jaEnviou = false; _enviado = Categoria.Nenhuma; }
    }

    // Subir de nivel pode trocar o estilo: ele e reenviado ali.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSkillLevelup))]
    internal static class Player_OnSkillLevelup_EstiloPatch
    {
        static void Postfix(Player __instance) => Estilo.Informa(__instance, false);
    }
}
