// The start of BrasaVia on the engine stand-in. It does the host's part and no more: it loads the Boot scene,
// makes the Boot object with BootController and hands it the GameSession prefab (as the Boot scene does),
// points the sc_* server settings at the server given on the command line (the stand-in: stubs/GameServer),
// runs the engine loop and prints the log.
//   dotnet run --project examples/Boot [-- --server http://127.0.0.1:PORT] [--seconds N]
using System;
using System.Reflection;
using BrasaVia.Boot;
using BrasaVia.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    public static int Main(string[] args)
    {
        string server = null;
        float seconds = 30f;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--server") server = args[++i];
            else if (args[i] == "--seconds") seconds = float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
        }

        if (server != null)
        {
            // The server stand-in listens with HTTP on its port, the zone server on the next and chat on the one after.
            var uri = new Uri(server);
            PlayerPrefs.SetString("sc_auth_url", server);
            PlayerPrefs.SetString("sc_master_url", server);
            PlayerPrefs.SetString("sc_zone_host", uri.Host);
            PlayerPrefs.SetInt("sc_zone_port", uri.Port + 1);
            PlayerPrefs.SetString("sc_chat_host", uri.Host);
            PlayerPrefs.SetInt("sc_chat_port", uri.Port + 2);
        }

        bool booted = false;
        Application.logMessageReceived += (text, stack, type) => booted |= text == "[BootController] MainMenu ready!";

        SceneManager.LoadScene("Boot");
        EngineLoop.Step();

        var sessionPrefab = EngineLoop.CreatePrefab("GameSession");
        sessionPrefab.AddComponent<GameSession>();
        var boot = new GameObject("Boot");
        var controller = boot.AddComponent<BootController>();
        typeof(BootController).GetField("gameSessionPrefab", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(controller, sessionPrefab);

        bool done = EngineLoop.RunUntil(() => (booted && !SceneManager.GetSceneByName("Boot").isLoaded) || Application.quitRequested, seconds);
        Console.WriteLine(done ? "[Boot] Boot abgeschlossen." : $"[Boot] Nach {seconds} s nicht fertig.");
        return done ? 0 : 1;
    }
}
