/*
 * Registers the mod's console commands once, when the Harmony postfix on Terminal.InitTerminal
 * calls Registrar. "myth" and "myth_aqui" work only from local client state read through Cliente.
 * Every admin command instead turns its arguments into one space-separated string and sends it to
 * Rede.Servidor as the Rede.Admin routed RPC. The reply is not returned here; it appears on screen
 * later. "myth_teste" starts the test suite, and only when Fenvelor is available.
 */
using DorsaRo.Chaves;
using DorsaRo.Core;
using DorsaRo.Corridas;
using UnityEngine;

namespace DorsaRo
{
    /// <summary>Comandos de console (console do jogo). Os de admin so agem onde tem ZNet de
    /// dedicado/listen; no cliente puro o servidor recusa.</summary>
    internal static class Comandos
    {
        /// <summary>
        /// Guard so the commands are registered only once, even if InitTerminal runs again.
        /// </summary>
        private static bool _feito;

        internal static void Registrar()
        {
            if (_feito) return;
            _feito = true;
            new Terminal.ConsoleCommand("myth", "Dungeons miticas: corrida ativa onde voce esta e as suas chaves.",
                (Terminal.ConsoleEventArgs args) =>
                {
                    Player local = Player.m_localPlayer;
                    if (local == null) { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    // Returns the run that contains the player's position, or null when there is
                    // none; the null case chooses the second message.
                    CorridaInfo aqui = Cliente.Em(local.transform.position);
                    args.Context.AddString(aqui != null
                        ? $"Corrida mítica aqui: {Biomas.Nome(aqui.Bioma)} +{aqui.Nivel} (chave de {aqui.Dono})."
                        : "Nenhuma corrida mítica onde você está.");
                    args.Context.AddString($"Corridas ativas no mundo: {Cliente.Corridas.Count}.");
                    // Scans the whole inventory and lists every item that EhChave recognises, with
                    // its biome and level.
                    foreach (ItemDrop.ItemData it in local.GetInventory().GetAllItems())
                        if (Chaves.Chaves.EhChave(it, out Bioma b))
                            args.Context.AddString($"  chave: {Biomas.Nome(b)} +{Chaves.Chaves.Nivel(it)}");
                });

            // Diagnostico nao-admin: claro mesmo para o cliente puro (nao depende do servidor ver nada).
            new Terminal.ConsoleCommand("myth_aqui", "Diagnostico: as dungeons que a chave enxerga daqui (dentro, tipo, tier, chefe).",
                (Terminal.ConsoleEventArgs args) =>
                {
                    Player local = Player.m_localPlayer;
                    if (local == null) { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    // Each diagnostic line is shown in the console and also written to the log, so
                    // the output survives after the console closes.
                    foreach (string linha in Cliente.Diagnostico(local.transform.position))
                    {
                        args.Context.AddString(linha);
                        Plugin.Log.LogInfo("[Miticas] aqui: " + linha);
                    }
                });

            new Terminal.ConsoleCommand("myth_chave", "Admin: cria uma chave. Uso: myth_chave <montanha|mistlands|cinzas|norte> <nivel>",
                (Terminal.ConsoleEventArgs args) =>
                {
                    // args[0] is the command name, so the biome and level need at least three
                    // entries. Both are sent as raw text, with no parsing on this side.
                    if (args.Length < 3) { args.Context.AddString("Uso: myth_chave <montanha|mistlands|cinzas|norte> <nivel>"); return; }
                    Pede("chave " + args[1] + " " + args[2], args.Context);
                });
            // Os mesmos comandos registrados com os prefixos "myth_" e "mith_".
            foreach (string prefixo in new[] { "myth_", "mith_" })
            {
                new Terminal.ConsoleCommand(prefixo + "kit", "Admin: armaduras e capas reliquia do bioma. Uso: myth_kit <montanha|mistlands|cinzas|norte> [nivel=5]",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        if (args.Length < 2) { args.Context.AddString("Uso: myth_kit <montanha|mistlands|cinzas|norte> [nivel]"); return; }
                        // When the level is omitted it defaults to 5, so "myth_kit norte" sends
                        // "kit norte 5".
                        Pede("kit " + args[1] + " " + (args.Length >= 3 ? args[2] : "5"), args.Context);
                    });
                new Terminal.ConsoleCommand(prefixo + "armas", "Admin: armas, cajados, arcos, bestas e escudos reliquia do bioma, cada arma com um elemento. Uso: myth_armas <bioma> [nivel=5]",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        if (args.Length < 2) { args.Context.AddString("Uso: myth_armas <montanha|mistlands|cinzas|norte> [nivel]"); return; }
                        Pede("armas " + args[1] + " " + (args.Length >= 3 ? args[2] : "5"), args.Context);
                    });
            }
            // Sends only the bare word "chefe", with no position or arguments.
            new Terminal.ConsoleCommand("myth_chefe", "Admin: traz o chefe mitico da corrida onde voce esta ate voce (chefe preso ou perdido).",
                (Terminal.ConsoleEventArgs args) => Pede("chefe", args.Context));
            new Terminal.ConsoleCommand("myth_encerrar", "Admin: encerra a corrida onde voce esta (a chave volta ao dono no mesmo nivel).",
                (Terminal.ConsoleEventArgs args) => Pede("encerrar", args.Context));
            new Terminal.ConsoleCommand("myth_estado", "Admin: corridas ativas e chaves pendentes no servidor.",
                (Terminal.ConsoleEventArgs args) => Pede("estado", args.Context));
            new Terminal.ConsoleCommand("myth_teste", "Roda a suite de teste do DorsaRo. Uso: myth_teste [filtro]",
                (Terminal.ConsoleEventArgs args) =>
                {
                    // An empty filter is replaced by "miticas" below, so the suite without
                    // arguments runs only that group.
                    string f = args.Length >= 2 ? args[1] : "";
                    // The suite depends on Fenvelor, so the command stops here when that mod is
                    // absent.
                    if (!Testing.T.Disponivel) { args.Context.AddString("A suite de teste precisa do Fenvelor instalado."); return; }
                    Testing.T.Iniciar(string.IsNullOrEmpty(f) ? "miticas" : f);
                    args.Context.AddString("Suite iniciada; resultado no log com o prefixo [MMOTEST].");
                });
        }

        private static void Pede(string cmd, Terminal ctx)
        {
            // ZRoutedRpc.instance is null outside a loaded world, so the RPC cannot be sent.
            if (ZRoutedRpc.instance == null) { ctx.AddString("Entre em um mundo primeiro."); return; }
            // Sends one string argument and does not wait for a reply; the confirmation below only
            // means the request left this machine.
            ZRoutedRpc.instance.InvokeRoutedRPC(Rede.Servidor, Rede.Admin, cmd);
            ctx.AddString("Pedido enviado ao servidor; a resposta aparece na tela.");
        }
    }

    /// <summary>Registra os comandos quando o console carrega.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Terminal_InitTerminal_MythPatch
    {
        /// <summary>
        /// Runs after InitTerminal, so the console exists when the commands are added.
        /// </summary>
        private static void Postfix() { Comandos.Registrar(); }
    }
}
