// Plays the game's part on the stand-in: loads the mod from the repo root, with Config/ under the
// current directory as the settings folder, puts one colonist in the world and carries out each action.
using System;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

// Walks up from the build output to the repo root, loads the mod with the current directory as its
// settings folder and registers a player colonist named Mira. Each argument is split on colons and
// dispatched. train and tame make a fresh dog, call the game methods the mod patches, then print
// the dog's name. settings draws the mod's settings window, optionally with inputs. The first
// malformed action prints usage and ends the run with exit code 1, after the actions before it
// have already run.
var modFolder = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(modFolder, "About", "About.xml"))) modFolder = Path.GetDirectoryName(modFolder);
GameHost.Load(modFolder, Directory.GetCurrentDirectory());
// Single throws unless the load constructed exactly one Mod subclass.
var mod = GameHost.Mods.Single();
var colonist = new Pawn { Name = new NameSingle("Mira"), Faction = Faction.OfPlayer };
PawnsFinder.AllMapsWorldAndTemporary_AliveOrDead.Add(colonist);

foreach (var action in args)
{
    var parts = action.Split(':');
    Console.WriteLine($"> {action}");
    // A missing or unknown gender word gives null, which sends train and tame to the usage branch.
    Gender? gender = parts.Length > 1 ? parts[1] switch { "male" => Gender.Male, "female" => Gender.Female, "none" => Gender.None, _ => null } : null;
    if (parts[0] == "train" && gender != null && parts.Length <= 3)
    {
        var name = parts.Length == 3 ? parts[2] : null;
        // An all-digit name is marked numerical, so "train:male:42" gives a dog whose numerical
        // name is 42.
        var animal = Animal(gender.Value, Faction.OfPlayer, name == null ? null : new NameSingle(name, name.All(char.IsDigit)));
        // The stub's bond roll only returns false, so any name the dog gets comes from the mod's
        // patch on this method.
        RelationsUtility.TryDevelopBondRelation(colonist, animal, 0.1f);
        PrintName(animal);
    }
    else if (parts[0] == "tame" && gender != null && parts.Length == 2)
    {
        var animal = Animal(gender.Value, null, null);
        // The colonist holds the tame job during the recruit, as it would while taming. The job is
        // cleared afterwards so later train actions do not see it.
        colonist.jobs.curJob = new WorkGiver_Tame().JobOnThing(colonist, animal);
        InteractionWorker_RecruitAttempt.DoRecruit(colonist, animal, 1f, true);
        colonist.jobs.curJob = null;
        PrintName(animal);
    }
    else if (parts[0] == "settings" && parts.Length <= 2)
    {
        Console.WriteLine("Settings: " + mod.SettingsCategory());
        foreach (var input in parts.Length == 2 ? parts[1].Split(',') : new string[0])
        {
            var pair = input.Split('=');
            // N=VALUE sets slider N; a bare N stores 0, and any stored entry counts as a click.
            Listing_Standard.Input[int.Parse(pair[0])] = pair.Length == 2 ? float.Parse(pair[1]) : 0;
        }
        // With inputs, this first draw applies them and End clears them; the second draw then
        // shows the result.
        if (parts.Length == 2) mod.DoSettingsWindowContents(new Rect(0, 0, 600, 800));
        mod.DoSettingsWindowContents(new Rect(0, 0, 600, 800));
    }
    else
    {
        Console.Error.WriteLine("usage: dotnet run --project example -- ACTION...\n" +
            "  train:GENDER[:NAME]   a colonist trains a new animal of the colony (GENDER: male, female or none; NAME all digits: a numerical name)\n" +
            "  tame:GENDER           the colonist tames a new wild animal\n" +
            "  settings[:INPUT,...]  draws the settings window; N=VALUE sets slider N, N clicks checkbox or button N");
        return 1;
    }
}
return 0;

static Pawn Animal(Gender gender, Faction faction, Name name)
{
    var animal = new Pawn { gender = gender, Faction = faction, Name = name, label = "dog", RaceProps = { Animal = true } };
    PawnsFinder.AllMapsWorldAndTemporary_AliveOrDead.Add(animal);
    return animal;
}

static void PrintName(Pawn animal) =>
    Console.WriteLine($"The dog ({animal.gender.ToString().ToLower()}) " + (animal.Name == null ? "has no name." : $"is called {animal.Name.ToStringFull}."));
