/*
 * Biomes that mythic keys and their data are keyed by.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DorsaRo.Core
{
    internal enum Bioma { Montanha, Mistlands, Cinzas, Norte }
}
