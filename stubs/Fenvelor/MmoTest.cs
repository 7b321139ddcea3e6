// Stand-in for the Fenvelor mod: its in-game test harness (cases other mods register, run as coroutines, each check logged with [MMOTEST]).
using System;
using System.Collections;
using System.Collections.Generic;
using Fenvelor;
using UnityEngine;

namespace ValheimMMO.Testing
{
    public static class MmoTest
    {
        public delegate IEnumerator Caso();

        private static readonly List<(string grupo, string nome, Caso caso)> s_casos = new List<(string, string, Caso)>();
        private static int s_ok, s_falhas;
        private static bool s_rodando;

        public static void Registrar(string grupo, string nome, Caso caso)
        {
            if (caso != null) s_casos.Add((grupo ?? "", nome ?? "", caso));
        }

        /// <summary>Runs the cases whose group or name holds the filter, one after another; pararNaFalha stops after the first failing case.</summary>
        public static void Iniciar(string filtro, bool pararNaFalha)
        {
            if (s_rodando) { Linha("uma suite ja esta rodando."); return; }
            FenvelorPlugin.Instance.StartCoroutine(Rodar(filtro ?? "", pararNaFalha));
        }

        private static bool Tem(string s, string f) => s.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0;

        private static IEnumerator Rodar(string filtro, bool parar)
        {
            s_rodando = true;
            s_ok = s_falhas = 0;
            var lista = s_casos.FindAll(c => Tem(c.grupo, filtro) || Tem(c.nome, filtro));
            Linha($"suite '{filtro}': {lista.Count} caso(s)");
            foreach (var c in lista)
            {
                int antes = s_falhas;
                Linha("caso: " + c.grupo + " / " + c.nome);
                yield return Seguro(c.caso, c.nome);
                if (parar && s_falhas > antes) break;
            }
            Linha($"fim: {s_ok} ok, {s_falhas} falha(s)");
            s_rodando = false;
        }

        // Steps the case and the enumerators it yields in place; an exception fails the case and the run goes on.
        private static IEnumerator Seguro(Caso caso, string nome)
        {
            var pilha = new Stack<IEnumerator>();
            Exception erro = null;
            try { pilha.Push(caso()); } catch (Exception e) { erro = e; }
            while (erro == null && pilha.Count > 0)
            {
                object y = null;
                bool mais = false;
                try
                {
                    mais = pilha.Peek() != null && pilha.Peek().MoveNext();
                    if (mais) y = pilha.Peek().Current;
                }
                catch (Exception e) { erro = e; break; }
                if (!mais) pilha.Pop();
                else if (y is IEnumerator n) pilha.Push(n);
                else yield return y;
            }
            if (erro != null) Ok(false, nome + ": excecao " + erro.GetBaseException().GetType().Name + ": " + erro.GetBaseException().Message);
        }

        public static void Ok(bool condicao, string oq)
        {
            if (condicao) s_ok++; else s_falhas++;
            Linha((condicao ? "ok    " : "FALHA ") + oq);
        }

        public static void Nota(string texto) => Linha("nota: " + texto);

        public static void Igual(object esperado, object obtido, string oq) =>
            Ok(Equals(esperado, obtido), $"{oq} (esperado {esperado}, obtido {obtido})");

        public static void Perto(float esperado, float obtido, float tol, string oq) =>
            Ok(Math.Abs(esperado - obtido) <= tol, $"{oq} (esperado {esperado:0.###} +- {tol}, obtido {obtido:0.###})");

        /// <summary>Waits that much game time.</summary>
        public static IEnumerator Espera(float s)
        {
            float fim = Time.time + s;
            while (Time.time < fim - 1e-4f) yield return null;
        }

        /// <summary>Waits until the condition holds or the limit passes; at the limit it records a failure named oq.</summary>
        public static IEnumerator EsperaAte(Func<bool> cond, float lim, string oq)
        {
            float fim = Time.time + lim;
            while (!cond())
            {
                if (Time.time >= fim - 1e-4f) { Ok(false, oq + " (esgotou " + lim + " s)"); yield break; }
                yield return null;
            }
        }

        private static void Linha(string texto) => FenvelorPlugin.Log.LogInfo("[MMOTEST] " + texto);
    }
}
