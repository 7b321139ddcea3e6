/*
 * Relic categories and elements with explicit integer values; -1 means none.
 */
using HarmonyLib;
using DorsaRo.Compat;
using UnityEngine;

namespace DorsaRo.Reliquias
{
    internal enum Categoria { Nenhuma = -1, Corpo = 0, Distancia = 1, Cajado = 2, Armadura = 3, Escudo = 4, Capa = 5 }
    internal enum Elemento { Nenhum = -1, Fogo = 0, Gelo = 1, Raio = 2, Espirito = 3, Veneno = 4, Vampirismo = 5, Lentidao = 6, Sangramento = 7 }
}
