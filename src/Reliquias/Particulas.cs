using System.Linq;
using UnityEngine;

namespace DorsaRo.Reliquias
{
    // O visual das reliquias: partículas sobre a peça equipada, com uma cor por
    // elemento (0..7) ou por bioma (9 + bioma). A chama vem do fogo da espada
    // SwordGold_FrostFire; sem ela, do brilho do arco BowDraugrFang.
    internal static class Particulas
    {
        public const int Dourado = 8; // fora do eixo dos biomas

        private const string Fonte = "BowDraugrFang";
        private const string FilhoFonte = "attach/DraugrFangBow";
        private const string FonteChamas = "SwordGold_FrostFire";
        private const string FilhoChamas = "attach/default/Burny vfx";

        /// <summary>
        /// Ids from 9 upward are regions, so region 0 is 9 and region 3 is 12; 8 stays free for the
        /// gold fallback.
        /// </summary>
        public static int DoBioma(Core.Bioma b) { return 9 + (int)b; }

        // Cor do brilho por id; o que não tem cor própria fica dourado.
        private static Color Cor(int id)
        {
            switch (id)
            {
                case 0: return new Color(1f, .40f, .10f);
                case 1: return new Color(.50f, .85f, 1f);
                case 2: return new Color(.6f, .7f, 1f);
                case 3: return new Color(.75f, .6f, 1f);
                case 4: return new Color(.4f, 1f, 0.3f);
                case 5: return new Color(.8f, 0f, 0.1f);
                case 6: return new Color(.5f, .35f, .2f);
                case 7: return new Color(.7f, 0f, 0f);
                case 9: return new Color(.55f, .85f, 1f);
                case 10: return new Color(.74f, .7f, .9f);
                case 11: return new Color(1f, .45f, .1f);
                case 12: return new Color(.82f, .95f, 1f);
                // Any id without a case, including 8 and regions past 12, lands here and shows
                // gold.
                default: return new Color(1f, .78f, 0.3f);
            }
        }

        // Brilho de reserva: o filho do arco, sem malha, colisor nem luz; fica só a partícula.
        private static GameObject Base(Transform pai)
        {
            Transform fonte = ObjectDB.instance?.GetItemPrefab(Fonte)?.transform.Find(FilhoFonte);
            if (fonte == null || pai == null) { return null; }
            GameObject go = Object.Instantiate(fonte.gameObject, pai);
            go.name = "MYTH_BrilhoReliquia";
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                Object.Destroy(mf);
            }
            foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                Object.Destroy(mr);
            }
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                Object.Destroy(col);
            }
            foreach (Light luz in go.GetComponentsInChildren<Light>(true))
            {
                // Destroys the light's whole GameObject, not just the component, unlike the mesh
                // and collider passes above.
                Object.Destroy(luz.gameObject);
            }
            return go;
        }

        // O fogo da espada, pregado em pai: sem luzes nem scripts, e só as partículas
        // de shader Gradient ficam ligadas, pintadas com a cor.
        private static GameObject Chamas(Transform pai, Color cor)
        {
            Transform fonte = ObjectDB.instance?.GetItemPrefab(FonteChamas)?.transform.Find(FilhoChamas);
            if (fonte == null || pai == null) { return null; }
            GameObject go = Object.Instantiate(fonte.gameObject, pai);
            go.name = "MYTH_BrilhoReliquia";
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            // Luzes e scripts da espada ficam de fora.
            foreach (Light luz in go.GetComponentsInChildren<Light>(true))
            {
                // DestroyImmediate here, unlike Base, so the removed components are already gone
                // when the particle systems are walked below in the same frame.
                Object.DestroyImmediate(luz);
            }
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                Object.DestroyImmediate(mb);
            }
            // As cores do custom data: a 1ª fica mais clara, a 2ª é a própria cor.
            Color quente = Color.Lerp(cor, Color.white, .45f);
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                // A particle system with no renderer or material, or one whose shader name lacks
                // "Gradient", is switched off rather than recoloured.
                if (psr == null || psr.sharedMaterial == null || !psr.sharedMaterial.shader.name.Contains("Gradient"))
                {
                    ps.gameObject.SetActive(false); // fora do fogo
                    continue;
                }
                ps.transform.localPosition = Vector3.zero;
                ps.transform.localRotation = Quaternion.identity;
                ParticleSystem.CustomDataModule data = ps.customData;
                if (data.enabled)
                {
                    int branco = 0;
                    foreach (ParticleSystemCustomData cd in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                    {
                        if (data.GetMode(cd) != ParticleSystemCustomDataMode.Color) { continue; }
                        // The first Color-mode custom channel found gets the lighter tone and any
                        // later one gets the plain colour, whichever of Custom1 or Custom2 comes
                        // first.
                        data.SetColor(cd, new ParticleSystem.MinMaxGradient(branco++ == 0 ? quente : cor));
                    }
                }
                ParticleSystem.MainModule main = ps.main;
                // Start colour is forced to white so the tint comes only from the custom data and
                // is not multiplied by the sword's original colour.
                main.startColor = new ParticleSystem.MinMaxGradient(Color.white); // o custom manda
            }
            return go;
        }

        public static GameObject Cria(int id, Renderer malha, float intensidade)
        {
            Color cor = Cor(id);
            // A null mesh gives a null parent, and both builders return null for it.
            GameObject chama = Chamas(malha != null ? malha.transform : null, cor);
            if (chama != null)
            {
                foreach (ParticleSystem ps in chama.GetComponentsInChildren<ParticleSystem>(true))
                {
                    NasceDaMalha(ps, malha);
                    Dosa(ps, intensidade);
                }
                return chama;
            }
            // Sem a espada, cai no brilho do arco.
            GameObject go = Base(malha != null ? malha.transform : null);
            if (go == null) { return null; }
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                NasceDaMalha(ps, malha);
                Recolore(ps, cor);
                Dosa(ps, intensidade);
            }
            return go;
        }

        // O mesmo efeito, pregado num osso: o filho leva 1/escala do osso de volta e
        // as partículas nascem numa esfera de raio fixo ao redor dele.
        public static GameObject CriaNoOsso(int id, Transform osso, float raio, float intensidade)
        {
            Color cor = Cor(id);
            GameObject chama = Chamas(osso, cor);
            bool vieDoFogo = chama != null;
            GameObject go = vieDoFogo ? chama : Base(osso);
            if (go == null) { return null; }
            Vector3 s = osso.lossyScale;
            // Divides by at least 0.0001 so a zero-scale bone cannot produce infinity; a bone at
            // lossyScale 2 gives the child 0.5, so the sphere radius stays in world units.
            go.transform.localScale = new Vector3(1f / Mathf.Max(0.0001f, s.x), 1f / Mathf.Max(0.0001f, s.y), 1f / Mathf.Max(0.0001f, s.z));
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.simulationSpace = ParticleSystemSimulationSpace.Local; // viaja com o osso
                // Hierarchy scaling picks up the bone scale, which the inverse scale on the child
                // cancels out.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;     // pega o lossyScale do osso..
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = raio;
                shape.radiusThickness = 0.15f;
                shape.position = Vector3.zero;
                shape.rotation = Vector3.zero;
                shape.scale = Vector3.one;
                // Fire from the sword was already coloured in Chamas, so only the bow fallback is
                // recoloured here.
                if (!vieDoFogo) { Recolore(ps, cor); }
                Dosa(ps, intensidade);
            }
            return go;
        }

        // As partículas nascem na superfície da malha da peça.
        private static void NasceDaMalha(ParticleSystem ps, Renderer malha)
        {
            ParticleSystem.MainModule main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local; // viaja com a peça
            main.scalingMode = ParticleSystemScalingMode.Shape;         // a escala só toca a forma
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            SkinnedMeshRenderer smr = malha as SkinnedMeshRenderer;
            // Anything that is neither skinned nor a MeshRenderer ends up with a null
            // meshRenderer.
            if (smr != null) { shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer; shape.skinnedMeshRenderer = smr; }
            else { shape.shapeType = ParticleSystemShapeType.MeshRenderer; shape.meshRenderer = malha as MeshRenderer; }
            shape.meshShapeType = ParticleSystemMeshShapeType.Triangle; // nasce na superfície
            shape.normalOffset = 0.01f;            // ~1cm para fora
            shape.meshSpawnMode = ParticleSystemShapeMultiModeValue.Loop;
            shape.meshSpawnSpeed = 1.5f;
            shape.meshSpawnSpread = 0f;
            shape.scale = Vector3.one;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
        }

        // A cor no brilho de reserva: começa mais claro, vai para a cor e some no fim da vida.
        private static void Recolore(ParticleSystem ps, Color cor)
        {
            ParticleSystem.MainModule main = ps.main;
            // Keeps the source particle's original start alpha and replaces only its RGB.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(cor.r, cor.g, cor.b, main.startColor.color.a));
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.Lerp(cor, Color.white, 0.5f), 0f), new GradientColorKey(cor, 0.4f), new GradientColorKey(cor, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(g);
        }

        // Intensidade: as partículas só podem ser mais esparsas, nunca mais densas.
        private static void Dosa(ParticleSystem ps, float intensidade)
        {
            // At 0.999 or more nothing is changed, so a value of 1 or above never raises emission;
            // 0.3 cuts both rates to 30 percent.
            if (intensidade >= 0.999f) { return; }
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTimeMultiplier *= intensidade;
            em.rateOverDistanceMultiplier *= intensidade;
        }
    }

    // Liga a peça equipada às partículas. O id a mostrar vai no ZDO do jogador e cada
    // cliente recria as partículas quando ele muda. Os criadores vêm do Monta: um por
    // malha da peça, ou um por osso nas armaduras.
    internal sealed class VisualReliquia : MonoBehaviour
    {
        private ZNetView _nview;
        private Humanoid _humano;
        private System.Collections.Generic.List<System.Func<int, GameObject>> _criadores;
        private int _hash;
        private int _mostrando = -1;
        private GameObject[] _particulas;

        // Uma chave por item no ZDO, para dois itens não se atropelarem.
        private string Chave { get { return "myth_vis_" + _hash; } }

        // Chamado pelo Monta; reinicia o tique de 1s.
        public void Liga(ZNetView nview, Humanoid humano, System.Collections.Generic.List<System.Func<int, GameObject>> criadores, int hash)
        {
            _nview = nview;
            _humano = humano;
            _criadores = criadores;
            _hash = hash;
            _mostrando = -1;
            CancelInvoke("Tique");
            // Calls the tick once right away and then every second; cancelling first keeps a
            // second Liga from stacking two repeats.
            InvokeRepeating("Tique", 0f, 1f);
        }

        // O id a mostrar para o item: o elemento, se houver; senão 9 mais o bioma;
        // -1 se não for reliquia.
        internal static int OQueMostrar(ItemDrop.ItemData it)
        {
            if (!Reliquia.Eh(it)) { return -1; }
            Elemento el = Reliquia.ElementoDe(it);
            if (el != Elemento.Nenhum) { return (int)el; }
            return Particulas.DoBioma(Reliquia.BiomaDe(it));
        }

        private void Tique()
        {
            // A dead or invalid network view drops the particles, and the tick keeps running.
            if (_nview == null || !_nview.IsValid())
            {
                Limpa();
                return;
            }
            // Só o dono escreve no ZDO; todos leem.
            ZDO zdo = _nview.GetZDO();
            if (_nview.IsOwner() && _humano != null)
            {
                int achado = -1;
                ItemDrop.ItemData[] equipados = {
                    _humano.m_rightItem, _humano.m_leftItem, _humano.m_hiddenRightItem, _humano.m_hiddenLeftItem,
                    _humano.m_helmetItem, _humano.m_chestItem, _humano.m_legItem, _humano.m_shoulderItem };
                foreach (ItemDrop.ItemData it in equipados)
                {
                    if (it == null || it.m_dropPrefab == null) { continue; }
                    // Only the item whose prefab hash matches the one this component was mounted
                    // for counts; the first match wins and the rest of the slots are skipped.
                    if (it.m_dropPrefab.name.GetStableHashCode() != _hash) { continue; }
                    achado = OQueMostrar(it);
                    break;
                }
                // Writes only when the value changed, so an unchanged id never touches the ZDO on
                // each one-second tick.
                if (zdo.GetInt(Chave, -1) != achado) { zdo.Set(Chave, achado); }
            }
            int cor = zdo.GetInt(Chave, -1);
            // Runs on every client, owner or not, so each one rebuilds only when the id in the ZDO
            // changes; -1 means nothing is shown and also matches the initial state, so nothing is
            // built until a relic appears.
            if (cor == _mostrando) { return; }
            _mostrando = cor;
            Limpa();
            if (cor < 0 || _criadores == null) { return; }
            // One object per creator, each built with the same id; entries can be null when no
            // source prefab is found.
            _particulas = _criadores.Select(c => c(cor)).ToArray();
        }

        private void Limpa()
        {
            if (_particulas == null) { return; }
            foreach (GameObject go in _particulas)
            {
                if (go != null) { Destroy(go); }
            }
            _particulas = null;
        }

        // Peça que some leva as partículas junto.
        private void OnDestroy() { Limpa(); }

        // Monta o visual na peça que o jogo acabou de pendurar no jogador. Peito, pernas
        // e ombros de armadura levam o efeito nos ossos; o resto, na própria malha.
        internal static void Monta(VisEquipment vis, GameObject peca, int itemHash, bool armadura)
        {
            if (peca == null) { return; }
            Player p = vis.GetComponent<Humanoid>() as Player;
            if (p == null) { return; }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
            ItemDrop.ItemData shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            if (shared == null) { return; }
            var lista = new System.Collections.Generic.List<System.Func<int, GameObject>>();
            ItemDrop.ItemData.ItemType tipo = shared.m_shared.m_itemType;
            // Only chest, legs and shoulder go on bones, and only when armadura is set; helmets
            // and other pieces use their own mesh.
            if (armadura && (tipo == ItemDrop.ItemData.ItemType.Chest || tipo == ItemDrop.ItemData.ItemType.Legs || tipo == ItemDrop.ItemData.ItemType.Shoulder))
            {
                foreach ((string nomeOsso, float raio) in OssosDe(tipo))
                {
                    Transform osso = Osso(vis.transform, nomeOsso);
                    if (osso == null) { continue; }
                    // Local copies so each lambda keeps its own bone and radius instead of the
                    // last one from the loop.
                    Transform o = osso; float r = raio;
                    lista.Add(c => Particulas.CriaNoOsso(c, o, r, 0.3f));
                }
            }
            else
            {
                foreach (Renderer r in peca.GetComponentsInChildren<Renderer>(true))
                {
                    // A malha da peça: MeshRenderer, ou SkinnedMeshRenderer cujo osso raiz
                    // é da própria peça.
                    bool ehMalha = r is MeshRenderer ||
                        (r is SkinnedMeshRenderer smr && (smr.rootBone == null || smr.rootBone.IsChildOf(peca.transform)));
                    if (!ehMalha) { continue; }
                    Renderer malha = r;
                    lista.Add(c => Particulas.Cria(c, malha, armadura ? 0.5f : 1f));
                }
            }
            // Nothing to draw means no component is added to the piece.
            if (lista.Count == 0) { return; }
            // Reuses a component already on the piece, so mounting the same piece twice rebinds it
            // rather than adding another.
            VisualReliquia v = peca.GetComponent<VisualReliquia>() ?? peca.AddComponent<VisualReliquia>();
            v.Liga(vis.GetComponent<ZNetView>(), p, lista, itemHash);
        }

        // Ossos e raios por tipo de armadura.
        private static (string osso, float raio)[] OssosDe(ItemDrop.ItemData.ItemType tipo)
        {
            switch (tipo)
            {
                case ItemDrop.ItemData.ItemType.Chest:
                    return new[] { ("Spine1", 0.20f), ("Spine2", 0.22f) };
                case ItemDrop.ItemData.ItemType.Legs:
                    return new[] { ("LeftUpLeg", 0.10f), ("RightUpLeg", 0.10f), ("LeftLeg", 0.08f), ("RightLeg", 0.08f) };
                default:
                    // Any type other than chest or legs, which here can only be shoulders, uses
                    // these bones.
                    return new[] { ("Spine2", 0.24f), ("Spine", 0.24f) };
            }
        }

        // Procura o osso pelo nome em toda a hierarquia.
        private static Transform Osso(Transform raiz, string nome)
        {
            foreach (Transform t in raiz.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == nome) { return t; }
            }
            return null;
        }
    }
}
