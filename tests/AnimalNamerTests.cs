/*
 * Checks the mod against the stubbed game: its patches, naming on training, taming, the settings
 * window and debug logging. The static constructor finds the mod folder as the example does. It
 * writes a config holding only BaseNameOnTrainChance 55 into a fresh temp folder and loads the mod
 * once for all tests. Each instance constructor empties the world's pawn list and the recorded
 * tales, adds the trainer Ann and installs fresh settings. Tests train by calling the patched bond
 * roll directly and read its console output through Capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AnimalNamer;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

// The tests share the mod's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AnimalNamerTests
{
    /// <summary>
    /// The settings as read at load, kept before any instance constructor replaces
    /// NameAnimals.Settings.
    /// </summary>
    private static readonly AnimalNamerSettings SettingsAtLoad;
    private static readonly ModContentPack Content;
    private readonly Pawn trainer;

    static AnimalNamerTests()
    {
        var modFolder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(modFolder, "About", "About.xml"))) modFolder = Path.GetDirectoryName(modFolder);
        // A config file that holds one value; the labels it lacks take their defaults.
        var settingsFolder = NewFolder();
        Directory.CreateDirectory(Path.Combine(settingsFolder, "Config"));
        // Named like the stub's GetSettings path, Mod_{PackageId}_{settings type}.xml, so the load
        // reads it.
        File.WriteAllText(Path.Combine(settingsFolder, "Config", "Mod_altetro.AnimalNamer_AnimalNamerSettings.xml"),
            "<ModSettings><BaseNameOnTrainChance>55</BaseNameOnTrainChance></ModSettings>");
        GameHost.Load(modFolder, settingsFolder);
        SettingsAtLoad = NameAnimals.Settings;
        Content = GameHost.Mods.OfType<NameAnimals>().Single().Content;
    }

    public AnimalNamerTests()
    {
        PawnsFinder.AllMapsWorldAndTemporary_AliveOrDead.Clear();
        TaleRecorder.Tales.Clear();
        trainer = AddPawn(new Pawn { Name = new NameSingle("Ann"), Faction = Faction.OfPlayer });
        // Fresh settings for each test, so one test's changes do not reach the next: a train
        // chance of 100 and a game-generator chance of 0.
        NameAnimals.Settings = new AnimalNamerSettings { BaseNameOnTrainChance = 100, BaseUseRimworldNameChance = 0 };
    }

    /// <summary>
    /// A new empty folder holds no config file, so a mod constructed against it starts from
    /// defaults.
    /// </summary>
    private static string NewFolder() => Path.Combine(Path.GetTempPath(), "AnimalNamerTests", Guid.NewGuid().ToString());

    private static Pawn AddPawn(Pawn pawn)
    {
        PawnsFinder.AllMapsWorldAndTemporary_AliveOrDead.Add(pawn);
        return pawn;
    }

    private static Pawn AddAnimal(string name = null, Gender gender = Gender.Male) => AddPawn(new Pawn
    {
        Name = name == null ? null : new NameSingle(name, name.All(char.IsDigit)),
        gender = gender,
        label = "dog",
        Faction = Faction.OfPlayer,
        RaceProps = { Animal = true },
    });

    /// <summary>
    /// Console.Out is restored in finally, so a throwing action does not leave the output
    /// redirected.
    /// </summary>
    private static string Capture(Action action)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>
    /// The stub's method returns false and prints nothing, so the captured output and any name come
    /// from the mod's patch.
    /// </summary>
    private string Train(Pawn animal) => Capture(() => RelationsUtility.TryDevelopBondRelation(trainer, animal, 0.1f));

    [Fact]
    public void Start_PatchesTheGameMethodsAndReadsSettingsFromTheConfigFile()
    {
        // Patches are found by their Harmony owner id: postfixes on the bond roll and on the tame
        // job, and a prefix on the recruit.
        Assert.Contains("Rimworld.altetro.AnimalNamer", Harmony.GetPatchInfo(AccessTools.Method(typeof(RelationsUtility), "TryDevelopBondRelation")).Postfixes.Select(p => p.owner));
        Assert.Contains("Rimworld.altetro.AnimalNamer", Harmony.GetPatchInfo(AccessTools.Method(typeof(WorkGiver_Tame), "JobOnThing")).Postfixes.Select(p => p.owner));
        Assert.Contains("Rimworld.altetro.AnimalNamer", Harmony.GetPatchInfo(AccessTools.Method(typeof(InteractionWorker_RecruitAttempt), "DoRecruit")).Prefixes.Select(p => p.owner));
        Assert.Equal(55, SettingsAtLoad.BaseNameOnTrainChance);
        // 30 is the default given for the label the config file lacks.
        Assert.Equal(30, SettingsAtLoad.BaseUseRimworldNameChance);

        GameHost.SettingsFolder = NewFolder();
        new NameAnimals(Content);
        // With no config file, constructing the mod replaces the static settings with defaults,
        // where the train chance is 20.
        Assert.Equal(20, NameAnimals.Settings.BaseNameOnTrainChance);
    }

    [Fact]
    public void Training_NamesFromTheBundledListsWithAnUnusedNameAMessageAndATale()
    {
        // Every masculine name and surname is in use but max and noir, each stored with a trailing newline.
        var inUse = new[] { "francisco", "léo", "pierre", "dubois", "dupont", "duut", "smith", "оle" };
        // Eight runs with fresh pawns check several random picks; each pick must land on max or
        // noir.
        for (int i = 0; i < 8; i++)
        {
            PawnsFinder.AllMapsWorldAndTemporary_AliveOrDead.RemoveAll(p => p != trainer);
            // The trailing newline must not hide a name from the in-use check, or an already used
            // name could be picked.
            var named = inUse.Select(name => AddAnimal(name + Environment.NewLine)).ToList();
            var animal = AddAnimal();
            var output = Train(animal);
            Assert.Contains(animal.Name.ToStringFull, new[] { "max", "noir" });
            Assert.Contains("Message (PositiveEvent): ", output);
            Assert.Contains("Ann", output);
            Assert.Contains("a dog", output);
            // The name must appear in the message text, after its type tag.
            Assert.Contains(animal.Name.ToStringFull, output.Split("Message")[1]);
            var tale = Assert.IsType<Tale_NamedAnimal>(TaleRecorder.Tales.Last());
            Assert.Same(trainer, tale.firstPawn);
            Assert.Same(animal, tale.secondPawn);
            // Naming must leave the other animals' names as they were.
            Assert.Equal(inUse, named.Select(p => p.Name.ToStringFull));
        }
    }

    [Fact]
    public void Training_UsesTheGameGeneratorByChanceOrWithoutListsAndNothingAtChanceZero()
    {
        NameAnimals.Settings.BaseUseRimworldNameChance = 100;
        var animal = AddAnimal();
        Train(animal);
        // At a game-generator chance of 100, the name comes from the stub generator's four names.
        Assert.Contains(animal.Name.ToStringFull, PawnBioAndNameGenerator.Names);

        NameAnimals.Settings.BaseUseRimworldNameChance = 0;
        NameAnimals.Settings.UseAdditionalNames = false;
        animal = AddAnimal();
        Train(animal);
        // With the bundled lists switched off, the generator is used even at a chance of 0.
        Assert.Contains(animal.Name.ToStringFull, PawnBioAndNameGenerator.Names);

        NameAnimals.Settings.BaseNameOnTrainChance = 0;
        animal = AddAnimal();
        // At a train chance of 0 nothing is printed and no name is set. Only the two earlier
        // trainings record a tale.
        Assert.Equal("", Train(animal));
        Assert.Null(animal.Name);
        Assert.Equal(2, TaleRecorder.Tales.Count);
    }

    [Fact]
    public void Training_WithMoreThan6000NamesOrTheWholeListInUseGivesTooManyNamesInUse()
    {
        // 6001 animals, name0 to name6000, put more than 6000 names in use.
        for (int i = 0; i <= 6000; i++) AddAnimal("name" + i);
        var animal = AddAnimal();
        Train(animal);
        Assert.Equal("TooManyNamesInUse", animal.Name.ToStringFull);

        // Every masculine name and surname in use: the search for an unused one must not spin forever.
        PawnsFinder.AllMapsWorldAndTemporary_AliveOrDead.RemoveAll(p => p != trainer);
        foreach (var name in new[] { "francisco", "léo", "max", "pierre", "dubois", "dupont", "duut", "noir", "smith", "оle" }) AddAnimal(name);
        animal = AddAnimal();
        // Runs on a pool thread and waits up to 10 seconds, so a hang fails the test instead of
        // blocking the run.
        Assert.True(Task.Run(() => Train(animal)).Wait(10000), "naming hangs");
        Assert.Equal("TooManyNamesInUse", animal.Name.ToStringFull);
    }

    [Fact]
    public void Training_NamesNothingWhenAGuardRuleHolds()
    {
        // Each case breaks one guard. The animal's name must then stay the same object, and no
        // tale may be recorded.
        var cases = new Dictionary<string, Action<Pawn>>
        {
            ["not an animal"] = animal => animal.RaceProps.Animal = false,
            ["trainer drafted"] = animal => trainer.Drafted = true,
            ["trainer on a tame job"] = animal => trainer.jobs.curJob = new Job(JobDefOf.Tame, animal),
            ["not the player's animal"] = animal => animal.Faction = new Faction(),
            ["quest lodger"] = animal => trainer.questLodger = true,
            ["bonded to the trainer"] = animal => trainer.relations.DirectRelations.Add((PawnRelationDefOf.Bond, animal)),
            ["bonded to a spawned pawn"] = animal => animal.relations.DirectRelations.Add((PawnRelationDefOf.Bond, new Pawn())),
            ["already has a real name"] = animal => animal.Name = new NameSingle("Rex"),
        };
        foreach (var rule in cases)
        {
            var animal = AddAnimal();
            rule.Value(animal);
            var nameBefore = animal.Name;
            Train(animal);
            Assert.True(nameBefore == animal.Name, rule.Key);
            // The trainer is shared by all cases, so its state is reset before the next case.
            trainer.Drafted = trainer.questLodger = false;
            trainer.jobs.curJob = null;
            trainer.relations.DirectRelations.Clear();
        }
        Assert.Empty(TaleRecorder.Tales);

        // An all-digit name counts as no real name, so training replaces it.
        var numbered = AddAnimal("12");
        Train(numbered);
        Assert.NotEqual("12", numbered.Name.ToStringFull);
    }

    [Fact]
    public void Taming_StopsTheNamingAtTheNextBondRollOnly()
    {
        // Handing out a tame job, with no recruit, is enough to stop the naming at the following
        // bond roll.
        new WorkGiver_Tame().JobOnThing(trainer, AddAnimal());
        var afterTameJob = AddAnimal();
        Train(afterTameJob);
        Assert.Null(afterTameJob.Name);

        var tamed = AddAnimal();
        tamed.Faction = null;
        // The recruit sets the player's faction and runs the bond roll, which must not name the
        // newly tamed animal.
        Capture(() => InteractionWorker_RecruitAttempt.DoRecruit(trainer, tamed, 1f, true));
        Assert.Same(Faction.OfPlayer, tamed.Faction);
        Assert.Null(tamed.Name);

        // Recruiting a non-animal makes no bond roll in the stub. The next training must still
        // name its animal, so no stop may be left pending.
        Capture(() => InteractionWorker_RecruitAttempt.DoRecruit(trainer, AddPawn(new Pawn()), 1f, true));
        var trained = AddAnimal();
        Train(trained);
        Assert.NotNull(trained.Name);
    }

    [Fact]
    public void SettingsWindow_DrawsTranslatedLabelsAndInputChangesAndWritesTheSettings()
    {
        GameHost.SettingsFolder = NewFolder();
        var mod = new NameAnimals(Content);
        Assert.Equal("Animal Namer", mod.SettingsCategory());
        var window = Capture(() => mod.DoSettingsWindowContents(new Rect()));
        Assert.Contains("Chance to name an animal when training it: 20%", window);
        // Controls are numbered in drawing order; [5] is the Reset button.
        Assert.Contains("[5] Reset all settings to their defaults <Reset>", window);

        // 150 is clamped to the slider's range and stored as 100. Entries 1 and 3 click the two
        // checkboxes whose values are checked after the reload.
        Listing_Standard.Input[0] = 150;
        Listing_Standard.Input[1] = 0;
        Listing_Standard.Input[3] = 0;
        // This draw applies the inputs and End clears them; the next draw shows the changed label.
        Capture(() => mod.DoSettingsWindowContents(new Rect()));
        Assert.Contains("when training it: 1%", Capture(() => mod.DoSettingsWindowContents(new Rect())));

        // A new instance reads the config file back, which shows the window wrote the changes.
        new NameAnimals(Content);
        Assert.Equal(100, NameAnimals.Settings.BaseNameOnTrainChance);
        Assert.True(NameAnimals.Settings.EnableSmallNameOnTrainChance);
        Assert.False(NameAnimals.Settings.UseAdditionalNames);
        Assert.Equal(30, NameAnimals.Settings.BaseUseRimworldNameChance);
    }

    [Fact]
    public void SettingsWindow_ResetRestoresEveryDefault()
    {
        GameHost.SettingsFolder = NewFolder();
        var mod = new NameAnimals(Content);
        NameAnimals.Settings.BaseNameOnTrainChance = NameAnimals.Settings.BaseUseRimworldNameChance = 7;
        NameAnimals.Settings.EnableSmallNameOnTrainChance = NameAnimals.Settings.EnableDebugLogs = true;
        NameAnimals.Settings.UseAdditionalNames = false;
        // Clicks control 5, the Reset button.
        Listing_Standard.Input[5] = 0;
        Capture(() => mod.DoSettingsWindowContents(new Rect()));
        var defaults = new AnimalNamerSettings();
        // Every public field that is not readonly must equal the value in a freshly constructed
        // instance.
        foreach (var field in typeof(AnimalNamerSettings).GetFields().Where(f => !f.IsInitOnly))
            Assert.Equal(field.GetValue(defaults), field.GetValue(NameAnimals.Settings));
    }

    [Fact]
    public void DebugLog_AppearsOnlyWithDebugLogsOn()
    {
        NameAnimals.Settings.BaseNameOnTrainChance = 0;
        // Once debug logs are on, the debug line must appear even at a train chance of 0.
        Assert.DoesNotContain("Begin animal training", Train(AddAnimal()));
        NameAnimals.Settings.EnableDebugLogs = true;
        Assert.Contains("Begin animal training TryDevelopBondRelationPostfix.", Train(AddAnimal()));
    }
}
