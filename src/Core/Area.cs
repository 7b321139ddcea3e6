using UnityEngine;

namespace DorsaRo.Core
{
    internal static class Area
    {
        /// <summary>Servidor: esta dentro do raio do gerador? (altura ate 150 m, raio minimo 20 m).</summary>
        public static bool Dentro(Vector3 pos, Vector3 gerador)
        {
            Vector3 d = pos - gerador;
            // More than 150 m above or below means outside, whatever the horizontal distance.
            if (Mathf.Abs(d.y) > 150f)
            {
                return false;
            }

            d.y = 0f;
            // The radius is measured on the horizontal plane only. A configured radius below 20 m
            // is raised to 20 m.
            return d.magnitude <= Mathf.Max(20f, Cfg.AreaRadius.Value);
        }

        /// <summary>Cliente: esta dentro da caixa centro/tamanho? Caixa sem largura
        /// cai no raio do gerador.</summary>
        public static bool Dentro(Vector3 pos, Vector3 centro, Vector3 tamanho)
        {
            // A box with zero width falls back to the radius test around the box centre.
            if (tamanho.x <= 0f || tamanho.z <= 0f)
            {
                return Dentro(pos, centro);
            }

            Vector3 d = pos - centro;
            return Mathf.Abs(d.x) <= tamanho.x * 0.5f
                && Mathf.Abs(d.z) <= tamanho.z * 0.5f
                && Mathf.Abs(d.y) <= tamanho.y * 0.5f;
        }

        /// <summary>Cliente: dentro da coluna x/z da caixa, com folga, sem olhar a altura.</summary>
        public static bool NaColuna(Vector3 pos, Vector3 centro, Vector3 tamanho, float folga)
        {
            Vector3 d = pos - centro;
            return Mathf.Abs(d.x) <= tamanho.x * 0.5f + folga
                && Mathf.Abs(d.z) <= tamanho.z * 0.5f + folga;
        }

        /// <summary>
        /// A caixa da dungeon: centro da zona do gerador, na altura do gerador;
        /// tamanho pelo m_zoneSize, com minimos e folga.
        /// </summary>
        public static void CaixaDe(DungeonGenerator g,
            out Vector3 centro, out Vector3 tamanho)
        {
            Vector3 gerador = g.transform.position;
            Vector3 zona = ZoneSystem.GetZonePos(ZoneSystem.GetZone(gerador));

            Vector3 tamanhoZona = g.m_zoneSize;

            // The centre is the centre of the generator's zone, but at the generator's height.
            centro = new Vector3(zona.x, gerador.y, zona.z);

            // For example, with m_zoneSize (64,64,64) the box is 84 wide, 168 tall and 84 deep.
            // The height is doubled because the box extends half of it above and half below.
            tamanho = new Vector3(
                Mathf.Max(64f, tamanhoZona.x) + 20f,
                Mathf.Max(80f, tamanhoZona.y + 20f) * 2f,
                Mathf.Max(64f, tamanhoZona.z) + 20f);
        }
    }
}
