// The host's part: loads the plug-in as BepInEx does, loads the world, opens the console, then reads lines from
// standard input: a console command, or one of the player's actions. After each line the game runs one second.
using System;
using System.Globalization;
using ElementalEffects;
using UnityEngine;

var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<ElementalEffectsPlugin>();
World.Load();
Terminal.InitTerminal();

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    float Arg(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
    Console.WriteLine("> " + line);
    try
    {
        switch (w[0])
        {
            case "cast":
                if (PlayerActions.Cast(w[1], Arg(2), Arg(3), w.Length > 4 && w[4] == "shift") == null)
                    Console.WriteLine($"No projectile {w[1]}");
                break;
            case "hit":
                Character target = PlayerActions.MeleeHit(w[1], Arg(2), out float damage);
                Console.WriteLine(target == null ? "No creature to hit"
                    : $"You hit {target.m_name} with {Arg(2)} {w[1]}: {damage:0.0} damage, health {target.GetHealth():0.0}{(target.IsDead() ? ", dead" : "")}");
                break;
            case "wait":
                Engine.Run(Arg(1));
                break;
            default:
                if (!World.Console.TryRunCommand(line)) Console.WriteLine("Unknown: " + line + " (a console command, cast, hit or wait)");
                break;
        }
    }
    catch (Exception e) when (e is IndexOutOfRangeException or FormatException or NullReferenceException)
    {
        Console.WriteLine("Usage: cast <projectile> <x> <z> [shift] | hit <damage type> <amount> | wait <seconds> | <console command>");
    }
    Engine.Run(1f);
}
