/*
 * Holds the mod's balance and network settings as static BepInEx ConfigEntry fields, all null
 * until Bind runs, so nothing may read them before Plugin.Awake calls Cfg.Bind. Bind creates each
 * entry under a numbered section, with a default and a description. The per-biome settings are
 * strings of Name=value pairs keyed by the same four biome names: Montanha, Mistlands, Cinzas and
 * Norte. RelicItems holds one comma list per biome in that same order, so renaming or reordering a
 * biome has to be matched across all of these entries.
 */
using BepInEx.Configuration;

namespace DorsaRo
{
    /// <summary>Variaveis de balanceamento. Config Manager edita ao vivo; o valor do servidor vence no MP.</summary>
    internal static class Cfg
    {
        /// <summary>
        /// Master switch for keys, runs and relics, going by its description; it sits in the "1 -
        /// Geral" section.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> KeyDropChance;
        public static ConfigEntry<int> KeyDropLevel;
        /// <summary>
        /// A Name=weight string rather than a number, so a typo in a biome name or weight only
        /// shows up when the string is read. With the default all-1 weights, each of the four
        /// biomes has an equal share.
        /// </summary>
        public static ConfigEntry<string> KeyBiomeWeights;

        public static ConfigEntry<float> HpPerLevel;
        public static ConfigEntry<float> DamagePerLevel;
        /// <summary>
        /// Radius in metres measured only on the horizontal plane around the dungeon generator, so
        /// height differences inside the dungeon do not take a player out of the run.
        /// </summary>
        public static ConfigEntry<float> AreaRadius;
        /// <summary>
        /// Counted in world days, not real time; once they pass, a stalled run is closed and the
        /// key goes back to its owner at the same level.
        /// </summary>
        public static ConfigEntry<int> RunMaxDays;

        public static ConfigEntry<string> BossByBiome;
        /// <summary>
        /// Base boss health per biome as Name=number pairs, before the HpPerLevel scaling is
        /// applied.
        /// </summary>
        public static ConfigEntry<string> BossBaseHp;
        /// <summary>
        /// Fraction of extra boss health per additional player inside at activation. The
        /// description says it only applies when Fenvelor is absent.
        /// </summary>
        public static ConfigEntry<float> BossPerPlayer;

        /// <summary>
        /// Base and per-level relic chance add together. With the defaults, a level 2 key gives
        /// 0.35 + 2 × 0.05 = 0.45 per participant.
        /// </summary>
        public static ConfigEntry<float> RelicChanceBase;
        public static ConfigEntry<float> RelicChancePerLevel;
        /// <summary>
        /// Gold is additive as well. With the defaults, a level 2 key pays 500 + 2 × 250 = 1000
        /// coins to each participant.
        /// </summary>
        public static ConfigEntry<int> GoldBase;
        public static ConfigEntry<int> GoldPerLevel;
        /// <summary>
        /// Per-level relic multiplier, bounded by RelicMultMax.
        /// </summary>
        public static ConfigEntry<float> RelicMultPerLevel;
        public static ConfigEntry<float> RelicMultMax;
        /// <summary>
        /// RelicAttrMin and RelicAttrMax form the range of extra attribute points, 1 to 3 by
        /// default.
        /// </summary>
        public static ConfigEntry<int> RelicAttrMin;
        public static ConfigEntry<int> RelicAttrMax;
        public static ConfigEntry<float> RelicElementChance;
        /// <summary>
        /// Elemental damage per hit is ElementBase plus ElementPerLevel per key level. With the
        /// defaults, a level 2 relic gets 8 + 2 × 1 = 10.
        /// </summary>
        public static ConfigEntry<float> ElementBase;
        public static ConfigEntry<float> ElementPerLevel;

        /// <summary>Reliquia do grupo, por bioma da corrida. O pool de cada bioma e o sortimento do
        /// mundo que ele cobre, em tudo profissao e metal; raid (e Coven) entra no mundo que habita,
        /// nao no seu proprio.</summary>
        public static ConfigEntry<string>[] RelicItems = new ConfigEntry<string>[4];

        // Sorteio da reliquia ponderado em duas etapas. Primeiro a categoria pelos pesos, depois
        // o item dentro dela; categoria sem item sai da chave. Distancia junta arco e besta.
        public static ConfigEntry<string> CategoryWeights;
        /// <summary>
        /// Probability (0–1) that the relic follows the recipient's top combat skill instead of the
        /// plain category draw.
        /// </summary>
        public static ConfigEntry<float> StyleChance;
        // Cajado reliquia nao leva infusao elemental (o bonus fixo somaria a cada projetil);
        // no lugar, cada nivel acima de 0 economiza eitr. Fracao por nivel e teto.
        public static ConfigEntry<float> StaffEitrPerLevel;
        /// <summary>
        /// Ceiling on the staff eitr saving. With the defaults, 0.3 / 0.02 means the cap is reached
        /// at key level 15.
        /// </summary>
        public static ConfigEntry<float> StaffEitrMax;

        /// <summary>
        /// Both network entries live in the SecRede section.
        /// </summary>
        public static ConfigEntry<bool> VersionCheck;
        public static ConfigEntry<bool> ConfigSync;

        /// <summary>
        /// BepInEx Bind returns the value already saved in the config file when the key exists, so
        /// changing a default here does not alter existing installs. Only the section and key
        /// strings identify an entry, and renaming one orphans the saved value.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("1 - Geral", "Enabled", true, "Liga as dungeons miticas (chaves, corridas e reliquias).");

            // Probability 0–1 per boss death; 0.25 means on average one boss in four drops a key.
            KeyDropChance = cfg.Bind("2 - Chaves", "DropChance", 0.25f,
                "Chance (0-1) de um chefe deixar uma Chave Mitica ao morrer: chefe mundial, chefe principal do jogo (inclusive o das raids) e chefe de dungeon.");
            // Every key dropped by a boss has this fixed level, regardless of which boss died.
            KeyDropLevel = cfg.Bind("2 - Chaves", "DropLevel", 2, "Nivel da chave que cai de chefe.");
            KeyBiomeWeights = cfg.Bind("2 - Chaves", "BiomeWeights", "Montanha=1,Mistlands=1,Cinzas=1,Norte=1",
                "Peso do sorteio do bioma da chave. O bioma NAO depende do chefe: qualquer chefe pode deixar qualquer chave.");

            HpPerLevel = cfg.Bind("3 - Escala", "HpPerLevel", 0.12f, "Vida extra dos monstros e do chefe por nivel da chave (0,12 = +12% por nivel).");
            DamagePerLevel = cfg.Bind("3 - Escala", "DamagePerLevel", 0.08f, "Dano extra dos monstros por nivel da chave.");
            AreaRadius = cfg.Bind("3 - Escala", "AreaRadius", 80f, "Raio (m, na horizontal) em volta do gerador da dungeon que conta como 'dentro' da corrida.");
            RunMaxDays = cfg.Bind("3 - Escala", "RunMaxDays", 5, "Dias do mundo ate uma corrida parada ser encerrada (a chave volta ao dono no mesmo nivel).");

            // Values must be exact creature prefab names. The chosen boss spawns in the room
            // farthest away, and killing it completes the run.
            BossByBiome = cfg.Bind("3 - Escala", "BossByBiome", "Montanha=Fenring_Cultist,Mistlands=SeekerBrute,Cinzas=Morgen,Norte=GoblinDeepNorth",
                "Criatura do chefe mitico de cada bioma (prefab). A chave cria o chefe na sala mais distante da dungeon; matar ele conclui a corrida.");
            BossBaseHp = cfg.Bind("3 - Escala", "BossBaseHp", "Montanha=4000,Mistlands=6000,Cinzas=8000,Norte=10000",
                "Vida base do chefe mitico por bioma, antes da escala do nivel (HpPerLevel).");
            BossPerPlayer = cfg.Bind("3 - Escala", "BossPerPlayer", 0.5f,
                "Vida extra do chefe por jogador a mais dentro da dungeon na ativacao. So vale SEM o Fenvelor: com ele, a escala de chefe do Fenvelor faz isso.");

            // Index 0 is Montanha; indexes 1 to 3 follow the Mistlands, Cinzas and Norte order
            // used by the other per-biome settings.
            RelicItems[0] = cfg.Bind("4 - Recompensas", "ItensMontanha",
                "SwordSilver,MaceSilver,SpearWolfFang,KnifeSilver,FistFenrirClaw,BowDraugrFang,ShieldSilver,ShieldSerpentscale,HelmetDrake,ArmorWolfChest,ArmorWolfLegs,HelmetFenring,ArmorFenringChest,ArmorFenringLegs,CapeWolf",
                "Reliquias da Chave da Montanha (prefabs separados por virgula).");
            RelicItems[1] = cfg.Bind("4 - Recompensas", "ItensMistlands",
                "SwordMistwalker,AxeJotunBane,SledgeDemolisher,SpearCarapace,KnifeSkollAndHati,AtgeirHimminAfl,BowSpineSnap,CrossbowArbalest,StaffFireball,StaffIceShards,ShieldCarapace,ShieldCarapaceBuckler,HelmetCarapace,ArmorCarapaceChest,ArmorCarapaceLegs,HelmetMage,ArmorMageChest,ArmorMageLegs,CapeFeather",
                "Reliquias da Chave das Terras Nebulosas.");
            RelicItems[2] = cfg.Bind("4 - Recompensas", "ItensCinzas",
                "SwordNiedhogg,SwordNiedhoggBlood,SwordNiedhoggLightning,SwordNiedhoggNature,THSwordSlayer,THSwordSlayerBlood,THSwordSlayerLightning,THSwordSlayerNature,THSwordKrom,AxeBerzerkr,AxeBerzerkrBlood,AxeBerzerkrLightning,AxeBerzerkrNature,SpearSplitner,SpearSplitner_Blood,SpearSplitner_Lightning,SpearSplitner_Nature,BowAshlands,BowAshlandsBlood,BowAshlandsStorm,BowAshlandsRoot,CrossbowRipper,CrossbowRipperBlood,CrossbowRipperLightning,CrossbowRipperNature,StaffLightning,StaffClusterbomb,StaffGreenRoots,ShieldFlametal,ShieldFlametalTower,HelmetFlametal,ArmorFlametalChest,ArmorFlametalLegs,HelmetAshlandsMediumHood,ArmorAshlandsMediumChest,ArmorAshlandsMediumlegs,HelmetMage_Ashlands,ArmorMageChest_Ashlands,ArmorMageLegs_Ashlands,CapeAsh",
                "Reliquias da Chave das Terras das Cinzas.");
            RelicItems[3] = cfg.Bind("4 - Recompensas", "ItensNorte",
                "SwordGold,THSwordGold,AtgeirGold,MaceGold,SledgeGold,AxeGold,BattleaxeGold,SpearGold,KnifeGold,FistGold,BowGold,CrossbowGold,SwordGold_FrostFire,THSwordGold_FrostFire,AtgeirGold_FrostFire,MaceGold_FrostFire,SledgeGold_FrostFire,AxeGold_FrostFire,BattleaxeGold_FrostFire,SpearGold_FrostFire,KnifeGold_FrostFire,FistGold_FrostFire,BowGold_FrostFire,CrossbowGold_FrostFire,SwordGold_BloodLightning,THSwordGold_BloodLightning,AtgeirGold_BloodLightning,MaceGold_BloodLightning,SledgeGold_BloodLightning,AxeGold_BloodLightning,BattleaxeGold_BloodLightning,SpearGold_BloodLightning,KnifeGold_BloodLightning,FistGold_BloodLightning,BowGold_BloodLightning,CrossbowGold_BloodLightning,StaffOrbofAhri,StaffSpiritCaller,StaffFrostOrbs,StaffThunderBlood,ShieldGold,HelmetDNHeavy,ArmorDeepNorthHeavyChest,ArmorDeepNorthHeavylegs,HelmetDNMediumHood,ArmorDeepNorthMediumChest,ArmorDeepNorthMediumlegs,HelmetDNMage,ArmorDeepNorthMageChest,ArmorDeepNorthMagelegs,CapeDeepNorth,CapeDeepNorthMage",
                "Reliquias da Chave do Norte Profundo.");
            // Chance is per participant at level 0. The description adds that each run gives the
            // group at least one relic.
            RelicChanceBase = cfg.Bind("4 - Recompensas", "RelicChanceBase", 0.35f, "Chance de reliquia de cada participante no nivel 0.");
            RelicChancePerLevel = cfg.Bind("4 - Recompensas", "RelicChancePerLevel", 0.05f, "Chance extra de reliquia por nivel. Toda corrida entrega pelo menos uma reliquia no grupo.");
            GoldBase = cfg.Bind("4 - Recompensas", "GoldBase", 500, "Moedas para cada participante ao concluir.");
            GoldPerLevel = cfg.Bind("4 - Recompensas", "GoldPerLevel", 250, "Moedas extras por nivel da chave.");
            RelicMultPerLevel = cfg.Bind("4 - Recompensas", "RelicMultPerLevel", 0.04f, "Multiplicador de dano, armadura e bloqueio da reliquia por nivel da chave.");
            // Upper limit on the relic multiplier, so high key levels stop raising damage, armour
            // and block past 1.6.
            RelicMultMax = cfg.Bind("4 - Recompensas", "RelicMultMax", 1.6f, "Teto do multiplicador da reliquia.");
            RelicAttrMin = cfg.Bind("4 - Recompensas", "RelicAttrMin", 1, "Pontos de atributo extras (minimo).");
            RelicAttrMax = cfg.Bind("4 - Recompensas", "RelicAttrMax", 3, "Pontos de atributo extras (maximo).");
            RelicElementChance = cfg.Bind("4 - Recompensas", "RelicElementChance", 0.6f, "Chance de uma ARMA reliquia vir com bonus elemental permanente.");
            ElementBase = cfg.Bind("4 - Recompensas", "ElementBase", 8f, "Dano elemental base por golpe (a resina das Adagas usa 10 por 5 minutos).");
            ElementPerLevel = cfg.Bind("4 - Recompensas", "ElementPerLevel", 1f, "Dano elemental extra por nivel da chave.");

            // The default weights sum to 100, so each one reads as a percentage. Categories with
            // no item in the key's list drop out and the rest share the total. For example,
            // without a cape, Corpo becomes 30/95 ≈ 31.6%.
            CategoryWeights = cfg.Bind("4 - Recompensas", "PesosCategoria",
                "Corpo=30,Armadura=25,Distancia=15,Cajado=15,Escudo=10,Capa=5",
                "Sorteio da reliquia em duas etapas: primeiro a CATEGORIA por estes pesos, depois o item dentro dela. Categorias: Corpo (arma corpo a corpo), Distancia (arco e besta), Cajado, Armadura, Escudo, Capa. Categoria sem item na lista da chave fica de fora do sorteio.");
            StyleChance = cfg.Bind("4 - Recompensas", "ChanceEstilo", 0.5f,
                "Chance de a reliquia seguir o estilo de quem recebe (a maior habilidade de combate: corpo a corpo, arco/besta ou magia). Vale tambem para armadura: quem usa magia puxa armadura de mago, os outros puxam armadura comum.");
            // This replaces the elemental infusion for staffs only, because a flat bonus would be
            // added to every projectile. With the defaults, a level 5 staff saves 5 × 0.02 = 10%
            // eitr.
            StaffEitrPerLevel = cfg.Bind("4 - Recompensas", "CajadoEitrPorNivel", 0.02f,
                "Cajado reliquia nao leva infusao elemental (ela somaria a cada projetil). No lugar, gasta menos eitr: 0,02 = -2% por nivel da chave.");
            StaffEitrMax = cfg.Bind("4 - Recompensas", "CajadoEitrMax", 0.3f, "Teto da economia de eitr do cajado reliquia (0,30 = -30%).");

            // SecRede is a const, so using it above its declaration is valid C#.
            VersionCheck = cfg.Bind(SecRede, "VersionCheck", true, "Servidor recusa cliente sem o mod ou com versao diferente.");
            // The description says the synced values are kept only in memory on the client.
            ConfigSync = cfg.Bind(SecRede, "ConfigSync", true, "Servidor envia esta config aos clientes (so em memoria).");
        }

        /// <summary>Secao de rede da config.</summary>
        internal const string SecRede = "9 - Rede";

    }
}
