using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DorsaRo.Core
{
    /// <summary>Os biomas com dungeon que valem como corrida mítica: tema, preço, nomes,
    /// prefab da chave e o sorteio da chave de altar.</summary>
    internal static class Biomas
    {
        /// <summary>Os biomas disponíveis, na ordem de dificuldade.</summary>
        public static readonly Bioma[] Todos = { Bioma.Montanha, Bioma.Mistlands, Bioma.Cinzas, Bioma.Norte };

        /// <summary>Qual bioma é, mirando o tema flagrado no gerador da dungeon.</summary>
        public static bool DoTema(Room.Theme t, out Bioma b)
        {
            // The out value is Montanha even when false is returned, so callers must check the
            // result before using it.
            b = Bioma.Montanha;
            // The first matching flag wins. A theme with several bits set maps to the earliest
            // biome in this order.
            if ((t & Room.Theme.Cave)                != 0) { b = Bioma.Montanha;  return true; }
            if ((t & Room.Theme.DvergerTown)         != 0) { b = Bioma.Mistlands; return true; }
            if ((t & (Room.Theme)0x3000)             != 0) { b = Bioma.Cinzas;    return true; }
            if ((t & (Room.Theme)0x24000)            != 0) { b = Bioma.Norte;     return true; }
            return false;
        }

        /// <summary>Faixa de preço da chave de cada bioma -- a loja e a mesa oferecem e
        /// vendem a mesma chave pelo mesmo preço.</summary>
        public static int PriceTier(Bioma b)
        {
            // The default branch covers Norte and any other value. A new biome needs its own case
            // in each switch here, or it silently takes Norte's values.
            switch (b)
            {
                case Bioma.Montanha:  return 4;
                case Bioma.Mistlands: return 6;
                case Bioma.Cinzas:    return 7;
                default:              return 8;
            }
        }

        /// <summary>O nome do bioma como aparece nas mensagens.</summary>
        public static string Nome(Bioma b)
        {
            switch (b)
            {
                case Bioma.Montanha:  return "Montanha";
                case Bioma.Mistlands: return "Terras Nebulosas";
                case Bioma.Cinzas:    return "Terras das Cinzas";
                default:              return "Norte Profundo";
            }
        }

        // ---- para os NPCs ---------------------------------------------------------
        /// <summary>Epíteto do chefe mítico de cada bioma.</summary>
        public static string Epiteto(Bioma b)
        {
            switch (b)
            {
                case Bioma.Montanha:  return "da Presa Gélida";
                case Bioma.Mistlands: return "da Névoa Rúnica";
                case Bioma.Cinzas:    return "das Brasas Eternas";
                default:              return "do Inverno sem Fim";
            }
        }

        public static string Prefab(Bioma b)
        {
            switch (b)
            {
                case Bioma.Montanha:  return "MYTH_ChaveMontanha";
                case Bioma.Mistlands: return "MYTH_ChaveMistlands";
                case Bioma.Cinzas:    return "MYTH_ChaveCinzas";
                default:              return "MYTH_ChaveNorte";
            }
        }

        public static bool DoPrefab(string prefab, out Bioma b)
        {
            foreach (Bioma x in Todos)
                if (Prefab(x) == prefab) { b = x; return true; }
            b = Bioma.Montanha; return false;
        }

        public static bool Parse(string s, out Bioma b)
        {
            // Null is treated like any other text. Input is trimmed and lowercased, and then only
            // the prefix matters, so "Montanha" and "mont" both match.
            s = (s ?? "").Trim().ToLowerInvariant();
            if (s.StartsWith("mont"))                                    { b = Bioma.Montanha;  return true; }
            if (s.StartsWith("mist") || s.StartsWith("neb") || s.StartsWith("névoa") || s.StartsWith("nevoa"))
                                                                         { b = Bioma.Mistlands; return true; }
            if (s.StartsWith("cinz") || s.StartsWith("ash"))             { b = Bioma.Cinzas;    return true; }
            if (s.StartsWith("nort") || s.StartsWith("deep"))            { b = Bioma.Norte;     return true; }
            b = Bioma.Montanha; return false;
        }

        // ---- Chave de altar: o bioma sorteado pelos pesos ---------
        public static Bioma Sorteia()
        {
            // Pesos da config no formato "bioma=peso", separados por vírgula.
            var pesos = new List<(Bioma b, float w)>();
            float total = 0f;
            // Pairs without exactly one '=', with an unknown biome, or with a weight that is
            // unparsable or not above zero are skipped. A repeated biome adds both weights. The
            // invariant culture means "1.5" parses the same under any locale.
            foreach (string par in (Cfg.KeyBiomeWeights.Value ?? "").Split(','))
            {
                string[] kv = par.Split('=');
                float w;
                if (kv.Length != 2 || !Parse(kv[0], out Bioma b)
                    || !float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                    || w <= 0f) continue;
                pesos.Add((b, w));
                total += w;
            }
            if (pesos.Count == 0)
                return Todos[Random.Range(0, Todos.Length)];     // nunca um altar sem chave
            // With "montanha=1,norte=3" the total is 4. An r below 1 picks Montanha, otherwise
            // Norte, so Norte comes up about 75% of the time.
            float r = Random.value * total;
            foreach (var (b, w) in pesos)
            {
                if (r < w) return b;
                r -= w;
            }
            // Random.value can return exactly 1, which puts r at total. Rounding can also leave r
            // past the last weight, so this falls back to the last entry.
            return pesos[pesos.Count - 1].b;
        }
    }
}
