/*
 * Checks the rule helpers against the live config values: Escala's floors and caps, Area's box and
 * radius tests, and Biomas and Reliquia reading text into biomes, attributes, multiplier and
 * element.
 */
using System.Collections.Generic;
using DorsaRo.Core;
using DorsaRo.Reliquias;
using UnityEngine;
using Xunit;

namespace DorsaRo.Tests
{
    // As regras em que as corridas e as reliquias se apoiam: escalas com limites, area da corrida, leitura de biomas e atributos.
    [Collection("Jogo")]
    public class RegrasTests
    {
        /// <summary>
        /// The fixture is accepted but not stored, and the collection still makes these tests wait
        /// for the game.
        /// </summary>
        public RegrasTests(Jogo jogo) { }

        [Fact]
        public void EscalasRespeitamPisoETeto()
        {
            // A negative level is raised to the floor of 1.
            Assert.Equal(1f, Escala.Vida(-3));
            // Health grows linearly: at level 5 it is 1 + 5 × HpPerLevel, checked to four
            // decimals.
            Assert.Equal(1f + Cfg.HpPerLevel.Value * 5, Escala.Vida(5), 4);
            // A very large level stops at the configured cap.
            Assert.Equal(Cfg.RelicMultMax.Value, Escala.MultReliquia(1000), 4);
            Assert.Equal(Cfg.StaffEitrMax.Value, Escala.EconomiaEitr(1000), 4);
            Assert.Equal(Cfg.GoldBase.Value + Cfg.GoldPerLevel.Value * 4, Escala.Ouro(4));
        }

        [Fact]
        public void AreaDaCorrida()
        {
            Vector3 centro = new Vector3(100f, 5000f, 100f), caixa = new Vector3(84f, 168f, 84f);
            // The box is full-size around the centre, so its half-sizes are 42 and 84. Offsets of
            // 40 and −80 fall inside.
            Assert.True(Area.Dentro(centro + new Vector3(40f, -80f, -40f), centro, caixa));
            // 43 m is past the 42 m half-width.
            Assert.False(Area.Dentro(centro + new Vector3(43f, 0f, 0f), centro, caixa));
            // Sem caixa vale o raio na horizontal, ate 150 m de altura.
            Assert.True(Area.Dentro(centro + new Vector3(Cfg.AreaRadius.Value - 1f, 140f, 0f), centro, Vector3.zero));
            Assert.False(Area.Dentro(centro + new Vector3(0f, 151f, 0f), centro, Vector3.zero));
            // An x offset of 50 m is past 42 m but inside 42 + 10. The 4990 m drop still counts,
            // because the test is a column.
            Assert.True(Area.NaColuna(centro + new Vector3(50f, -4990f, 0f), centro, caixa, 10f));
        }

        [Fact]
        public void BiomasEAtributosLidosDoTexto()
        {
            var esperado = new Dictionary<string, Bioma> { ["Montanha"] = Bioma.Montanha, ["nevoa"] = Bioma.Mistlands, ["ash"] = Bioma.Cinzas, ["deep north"] = Bioma.Norte };
            // The table maps several spellings and languages to a single biome.
            foreach (var kv in esperado) { Assert.True(Biomas.Parse(kv.Key, out Bioma b)); Assert.Equal(kv.Value, b); }
            Assert.False(Biomas.Parse("pantano", out _));
            Assert.True(Biomas.DoTema(Room.Theme.AshRuins, out Bioma cinzas) && cinzas == Bioma.Cinzas);
            Assert.False(Biomas.DoTema(Room.Theme.Crypt, out _));

            var item = new ItemDrop.ItemData();
            item.m_customData[Reliquia.KRelic] = "1";
            // Pairs are read as key:value. "x" is skipped, and so are the zero value on key 3 and
            // the negative key −1. Key 0 appears twice and sums to 2 + 1 = 3.
            item.m_customData[Reliquia.KAttr] = "0:2,x,3:0,0:1,-1:4,2:1";
            item.m_customData[Reliquia.KMult] = "0.5";
            Assert.Equal(new Dictionary<int, int> { [0] = 3, [2] = 1 }, Reliquia.Atributos(item));
            // A multiplier of 0.5 comes back as 1.
            Assert.Equal(1f, Reliquia.Mult(item));
            // With no element mark the reader gives Elemento.Nenhum.
            Assert.Equal(Elemento.Nenhum, Reliquia.ElementoDe(item));
        }
    }
}
