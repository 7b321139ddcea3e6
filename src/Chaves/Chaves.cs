/*
 * Builds one mythic key item per biome by cloning the CryptKey item prefab, keeping the clones
 * under a hidden root and caching them by biome. Harmony postfixes on ObjectDB.Awake,
 * ObjectDB.CopyOtherDB and ZNetScene.Awake register the clones in both databases. The dungeon
 * level lives in the item's customData under KeyNivel. Entrega and Larga hand keys to players,
 * into the inventory or onto the ground, writing the level on the item. The hover-name and tooltip
 * patches append that level wherever a key is shown.
 */
using System.Collections.Generic;
using HarmonyLib;
using DorsaRo.Core;
using UnityEngine;

namespace DorsaRo.Chaves
{
    // Chave Mitica: prefab proprio (clone do Crypt Key), uma por bioma, com um
    // custom data que leva o nivel atual da dungeon.
    internal static class Chaves
    {
        // Nivel da dungeon por baixo da chave. Chave sem customData vale o
        // nivel base.
        public const string KeyNivel = "myth_nivel";

        /// <summary>
        /// Name looked up in the ObjectDB passed to Garante; if it is not found there, no clone is
        /// made for that call.
        /// </summary>
        private const string Fonte = "CryptKey"; // prefab vanilla base da clonagem

        /// <summary>
        /// Cache of clones by biome, so repeated registrations reuse the same GameObject instead of
        /// cloning again.
        /// </summary>
        private static readonly Dictionary<Bioma, GameObject> Prefabs =
            new Dictionary<Bioma, GameObject>();

        private static Transform _raiz;

        private static Transform Raiz
        {
            get
            {
                // Lazily creates the root once and recreates it if Unity destroyed it, since
                // Unity's == treats destroyed objects as null.
                if (_raiz == null)
                {
                    GameObject go = new GameObject("DorsaRo_Prefabs");
                    // Clones instantiated under an inactive parent stay inactive, so the template
                    // keys never run as live objects in the scene.
                    go.SetActive(false);
                    Object.DontDestroyOnLoad(go);
                    _raiz = go.transform;
                }

                return _raiz;
            }
        }

        // --- leitura/escrita do nivel na chave -------------------------------
        public static bool EhChave(ItemDrop.ItemData item, out Bioma b)
        {
            // Out value must be assigned even when the item is not a key; callers must check the
            // return value, not b.
            b = Bioma.Montanha;
            return item?.m_dropPrefab != null && Biomas.DoPrefab(item.m_dropPrefab.name, out b);
        }

        public static int Nivel(ItemDrop.ItemData item)
        {
            if (item?.m_customData != null
                && item.m_customData.TryGetValue(KeyNivel, out string v))
            {
                // Unparseable text falls back to 1 via Txt.I, and Max lifts 0 or negatives to 1:
                // "7" gives 7, "0" or "x" gives 1.
                return Mathf.Max(1, Core.Txt.I(v, 1));
            }

            return 1; // chave antiga / da loja: nivel base
        }

        public static void DefineNivel(ItemDrop.ItemData item, int nivel)
        {
            if (item == null)
            {
                return;
            }

            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            // Written with the invariant culture so Txt.I, which also parses invariantly, reads it
            // back; levels below 1 are stored as 1.
            item.m_customData[KeyNivel] = Mathf.Max(1, nivel)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // --- prefabs: clone do original, um por bioma ------------------------
        // Clones do MESMO prefab original: o nome distingue as chaves, e o
        // bioma mora no nome.
        private static GameObject Garante(ObjectDB db, Bioma b)
        {
            // A cached clone that was destroyed fails the != null check and is rebuilt below.
            if (Prefabs.TryGetValue(b, out GameObject criada) && criada != null)
            {
                return criada;
            }

            GameObject original = db != null ? db.GetItemPrefab(Fonte) : null;
            if (original == null)
            {
                return null;
            }

            // Parented under Raiz so the clone inherits its inactive state and its survival across
            // scene loads.
            GameObject go = Object.Instantiate(original, Raiz);
            // The biome is recovered from this name later, through Biomas.DoPrefab in EhChave.
            go.name = Biomas.Prefab(b);

            ItemDrop drop = go.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = "Chave Mítica: " + Biomas.Nome(b);
            s.m_description = "Abre a versão mítica de uma dungeon " + DoBioma(b)
                + ". Use-a dentro da dungeon, com o chefe vivo: monstros e chefe ficam mais"
                + " fortes a cada nível, e quem estiver lá dentro quando o chefe cair recebe"
                + " as recompensas. Ao concluir, a chave volta um nível acima.";
            s.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            // Stack size 1 keeps every key a separate item, so each carries its own level in
            // customData.
            s.m_maxStackSize = 1;
            s.m_weight = 0.5f;
            s.m_value = 0;
            s.m_questItem = false;
            s.m_teleportable = true;
            s.m_food = 0f;
            s.m_foodStamina = 0f;
            s.m_foodEitr = 0f;
            s.m_foodRegen = 0f;
            s.m_foodBurnTime = 0f;
            s.m_consumeStatusEffect = null;
            s.m_maxQuality = 1;
            drop.m_itemData.m_quality = 1;
            drop.m_itemData.m_stack = 1;
            // Pointing the drop prefab at the clone itself makes EhChave see this clone's name on
            // items created from it.
            drop.m_itemData.m_dropPrefab = go;

            Prefabs[b] = go;
            return go;
        }

        // texto do bioma para a descricao da chave
        private static string DoBioma(Bioma b)
        {
            switch (b)
            {
                case Bioma.Montanha: return "da Montanha (caverna de gelo)";
                case Bioma.Mistlands: return "das Terras Nebulosas (mina infestada)";
                case Bioma.Cinzas: return "das Terras das Cinzas (fortaleza ou ruína)";
                default: return "do Norte Profundo";
            }
        }

        // --- registro no ObjectDB ---------------------------------------------
        // As chaves entram tanto no Awake quanto no CopyOtherDB.
        internal static void RegistraNoDb(ObjectDB db)
        {
            if (db == null)
            {
                return;
            }

            int n = 0;
            // Biomes whose clone cannot be made are skipped, and only successful ones count toward
            // n.
            foreach (Bioma b in Biomas.Todos)
            {
                GameObject go = Garante(db, b);
                if (go == null)
                {
                    continue;
                }

                // Contains check avoids duplicate entries, since this runs from both Awake and
                // CopyOtherDB.
                if (!db.m_items.Contains(go))
                {
                    db.m_items.Add(go);
                }

                // Indexed by the stable hash of the name so lookups by prefab name, such as
                // GetItemPrefab in Larga, find the clone.
                db.m_itemByHash[go.name.GetStableHashCode()] = go;
                n++;
            }

            // registra tambem no ZNetScene em execucao
            if (ZNetScene.instance != null)
            {
                // Covers a ZNetScene that already ran Awake before the keys existed; otherwise its
                // own postfix would not see them.
                RegistraNaCena(ZNetScene.instance);
            }

            if (n > 0)
            {
                Plugin.Log.LogInfo($"[Chaves] {n} chaves miticas registradas.");
            }
        }

        internal static void RegistraNaCena(ZNetScene cena)
        {
            if (cena == null)
            {
                return;
            }

            foreach (Bioma b in Biomas.Todos)
            {
                // Uses ObjectDB.instance; if no clone is cached and there is no instance yet, that
                // biome is skipped here.
                GameObject go = Garante(ObjectDB.instance, b);
                if (go == null)
                {
                    continue;
                }

                if (!cena.m_prefabs.Contains(go))
                {
                    cena.m_prefabs.Add(go);
                }

                // Indexed by name hash so the network scene can spawn the clone by name.
                cena.m_namedPrefabs[go.name.GetStableHashCode()] = go;
            }
        }

        // --- entrega (loot do chefe + recompensa de loja) ---------------------
        /// <summary>Chave do bioma com o nivel dentro; com o inventario cheio, ela
        /// cai no chao. False: nem no chao deu.</summary>
        public static bool Entrega(Player p, Bioma b, int nivel)
        {
            if (p == null)
            {
                return false;
            }

            // A null result means the item was not added (for example a full inventory), which
            // leads to the ground fallback.
            ItemDrop.ItemData chave = p.GetInventory()
                .AddItem(Biomas.Prefab(b), 1, 1, 0, 0L, "", false, false);
            if (chave != null)
            {
                DefineNivel(chave, nivel);
                p.Message(MessageHud.MessageType.Center,
                    $"Chave Mítica: {Biomas.Nome(b)} +{nivel}");
                return true;
            }

            // Drops about 1 m above and 0.6 m in front of the player; returns false only if Larga
            // could not create the drop.
            return Larga(b, nivel, p.transform.position + Vector3.up
                + p.transform.forward * 0.6f) != null;
        }

        /// <summary>Cai a chave mitica no chao, com o nivel escrito no item.</summary>
        public static ItemDrop Larga(Bioma b, int nivel, Vector3 pos)
        {
            // Requires the key to be registered in ObjectDB under its name, which RegistraNoDb
            // does.
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(Biomas.Prefab(b)) : null;
            if (prefab == null)
            {
                return null;
            }

            GameObject drop = Object.Instantiate(prefab, pos, Quaternion.identity);
            ItemDrop itemDrop = drop.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                return null;
            }

            DefineNivel(itemDrop.m_itemData, nivel);
            // Keeps the drop prefab on the registered prefab, so the item still passes EhChave
            // after pickup.
            itemDrop.m_itemData.m_dropPrefab = prefab;

            // sem ZDO valido nao ha o que salvar
            if (itemDrop.m_nview != null && itemDrop.m_nview.IsValid())
            {
                // Saving writes the item data, including the level in customData, into the network
                // object.
                itemDrop.Save();
            }

            return itemDrop;
        }
    }

    // --- registros no datablock ------------------------------------------
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_ChavesPatch
    {
        /// <summary>
        /// Runs after the vanilla Awake so the key clones are added to the filled item list.
        /// </summary>
        static void Postfix(ObjectDB __instance) => Chaves.RegistraNoDb(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_ChavesPatch
    {
        /// <summary>
        /// CopyOtherDB replaces the database contents, so the keys are registered again afterwards.
        /// </summary>
        static void Postfix(ObjectDB __instance) => Chaves.RegistraNoDb(__instance);
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_ChavesPatch
    {
        /// <summary>
        /// Postfix, so RegistraNaCena runs once the scene's own prefab lists are set up.
        /// </summary>
        static void Postfix(ZNetScene __instance) => Chaves.RegistraNaCena(__instance);
    }

    // --- leitura da chave: hover + nivel no tooltip ------------------------
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverName))]
    internal static class ItemDrop_GetHoverName_ChavePatch
    {
        static void Postfix(ItemDrop __instance, ref string __result)
        {
            if (Chaves.EhChave(__instance?.m_itemData, out _))
            {
                // A level-3 key hovers as its name plus " +3"; a key without customData shows "
                // +1".
                __result += $" +{Chaves.Nivel(__instance.m_itemData)}";
            }
        }
    }

    /// <summary>
    /// The type array selects the GetTooltip overload with these six parameters.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool),
                            typeof(float), typeof(int), typeof(bool) })]
    internal static class ItemData_GetTooltip_ChavePatch
    {
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (Chaves.EhChave(item, out _))
            {
                // Adds a coloured level line below the normal tooltip text.
                __result += $"\n<color=#C9A2FF>Nível +{Chaves.Nivel(item)}</color>";
            }
        }
    }
}
