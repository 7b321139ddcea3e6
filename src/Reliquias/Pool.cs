using System.Collections.Generic;
using DorsaRo.Core;
using UnityEngine;

namespace DorsaRo.Reliquias
{
    /// <summary>
    /// Os prefabs que podem virar relíquia em cada bioma, lidos da config e filtrados.
    /// </summary>
    internal static class Pool
    {
        public static List<string> Do(Bioma b)
        {
            // The key includes the config text, so editing the item list in config rebuilds the
            // cache on the next call.
            var vista = (int)b + "|" + (Cfg.RelicItems[(int)b]?.Value ?? "");
            if (vista != _vista[(int)b]) { Cache.Remove(b); _vista[(int)b] = vista; }   // trocou na config, recalcula
            // An empty list is never served from the cache, so a list built before ObjectDB
            // existed is built again later.
            if (Cache.TryGetValue(b, out var lista) && lista.Count > 0) return lista;

            lista = new List<string>();
            // Before the item database loads, every prefab would look invalid, so nothing is
            // validated or logged yet.
            if (ObjectDB.instance == null) return lista;

            var invalidos = new List<string>();
            // Só entra o que existe no jogo e é equipamento; o resto vai para o log.
            foreach (var raw in (Cfg.RelicItems[(int)b]?.Value ?? "").Split(','))
            {
                string prefab = raw.Trim();
                // Duplicate names in the config are skipped, so they do not give one item extra
                // chances.
                if (prefab.Length == 0 || lista.Contains(prefab)) continue;
                var drop = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
                if (drop == null || !EhEquipamento(drop.m_itemData, prefab)) { invalidos.Add(prefab); continue; }
                lista.Add(prefab);
            }
            if (invalidos.Count > 0)
                Plugin.Log.LogInfo($"[Reliquias] {Biomas.Nome(b)}: fora da lista (nao existe no jogo"
                                   + " ou nao e arma/armadura/escudo): " + string.Join(", ", invalidos));
            Cache[b] = lista;
            return lista;
        }

        /// <summary>
        /// Equipamento de verdade: armadura, escudo, capa ou arma com dano. Ferramenta (pelo nome
        /// do prefab), arma de picareta, consumível e material ficam de fora.
        /// </summary>
        public static bool EhEquipamento(ItemDrop.ItemData it, string prefab)
        {
            var s = it?.m_shared;
            if (s == null) return false;
            var p = prefab ?? "";
            // The prefab name is matched as a case-insensitive substring, so any name containing
            // one of these words is rejected.
            foreach (var f in Ferramentas)   // ferramenta é sempre do jogador: nunca relíquia
                if (p.IndexOf(f, System.StringComparison.OrdinalIgnoreCase) >= 0) return false;

            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return true;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // Pickaxes can have weapon item types, so they are excluded here by skill.
                    if (s.m_skillType == Skills.SkillType.Pickaxes) return false;
                    // Weapons that do no damage at quality 1 are rejected.
                    return it.GetDamage(1, 0f).GetTotalDamage() > 0f;   // ataque de verdade
                default:
                    return false;   // Tool, Consumable, Material
            }
        }

        /// <summary>
        /// Cajado: arma de magia elemental ou de sangue.
        /// </summary>
        public static bool EhCajado(ItemDrop.ItemData it)
        {
            var sk = it?.m_shared?.m_skillType ?? Skills.SkillType.None;
            return it != null && it.IsWeapon()
                && (sk == Skills.SkillType.ElementalMagic || sk == Skills.SkillType.BloodMagic);
        }

        static readonly Dictionary<Bioma, List<string>> Cache = new Dictionary<Bioma, List<string>>();
        static readonly string[] _vista = new string[4];

        static readonly string[] Ferramentas = {
            "Pickaxe", "Scythe", "Shovel", "Torch", "FishingRod",
            "Cultivator", "Hoe", "Hammer", "GrapplingHook", "Demister", "Wishbone",
        };

        /// <summary>
        /// O que o item É, nas seis categorias que importam para relíquia.
        /// Corpo cobre as armas corpo a corpo.
        /// </summary>
        public static Categoria Categoria(string prefab)
        {
            // Unknown prefabs fall into Nenhuma, and EscolheItens leaves them out of the category
            // draw.
            var it = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData;
            var s = it?.m_shared;
            if (s == null) return Reliquias.Categoria.Nenhuma;
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Helmet: return Reliquias.Categoria.Armadura;
                case ItemDrop.ItemData.ItemType.Shield: return Reliquias.Categoria.Escudo;
                case ItemDrop.ItemData.ItemType.Shoulder: return Reliquias.Categoria.Capa;
            }
            // Weapons are sorted by skill, so a bow-type item with a melee skill counts as melee.
            return DoSkill(s.m_skillType);
        }

        public static Categoria DoSkill(Skills.SkillType sk)
        {
            switch (sk)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows: return Reliquias.Categoria.Distancia;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic: return Reliquias.Categoria.Cajado;
                case Skills.SkillType.Axes:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Swords:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Polearms: return Reliquias.Categoria.Corpo;
            }
            return Reliquias.Categoria.Nenhuma;
        }

        /// <summary>A peça é de mago (regen de eitr positiva)? Decide o viés de escola.</summary>
        public static bool EhDeMago(string prefab)
        {
            var s = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            // Only a positive eitr regeneration counts; zero or a penalty marks the piece as
            // non-mage.
            return s != null && s.m_eitrRegenModifier > 0f;
        }
    }

}
