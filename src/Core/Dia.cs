/*
 * Current world day, or 0 before EnvMan exists.
 */
using UnityEngine;

namespace DorsaRo.Core
{
    internal static class Dia
    {
        public static int Hoje()
        {
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }
    }
}
