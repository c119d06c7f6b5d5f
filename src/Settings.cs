/*
 * Stores the mod's options and, through Harmony patches, gives an animal a chance of a new name
 * after the game tries to develop a bond between a humanlike and that animal. The static
 * constructor patches three game methods, finding each patch method here by name. The tame-job
 * postfix and the recruit prefix set a shared IsTamingAnimal flag; the bond postfix runs
 * IsInteractionValidForNaming, which reads and clears that flag, and on a successful roll renames
 * the animal, posts a message and records a tale. All patches read the static Settings loaded in
 * the mod constructor, which the settings window edits and saves.
 */
using System;
using System.Collections.Generic;
using Verse;
using UnityEngine;
using RimWorld;

namespace AnimalNamer
{
    /// <summary>
    /// Five persisted options; each public value has a readonly default twin that ExposeData
    /// supplies for missing keys and the reset button copies back.
    /// </summary>
    public class AnimalNamerSettings : ModSettings
    {
        /// <summary>
        /// Inclusive slider bounds for both percentage settings, so chances set from the window
        /// stay within 0 to 100.
        /// </summary>
        internal readonly int BaseChanceMin = 0;
        internal readonly int BaseChanceMax = 100;

        /// <summary>
        /// Percent chance per bond attempt; 20 becomes a probability of 0.2 in
        /// TryDevelopBondRelationPostfix.
        /// </summary>
        public int BaseNameOnTrainChance = 20;
        internal readonly int BaseNameOnTrainChanceDefault = 20;
        /// <summary>
        /// When true the percent is divided by 100 again: 20 then gives 0.002, shown in the window
        /// as 0.2.
        /// </summary>
        public bool EnableSmallNameOnTrainChance = false;
        internal readonly bool EnableSmallNameOnTrainChanceDefault = false;

        /// <summary>
        /// Percent chance of using the game's own name generator instead of the added lists; 30
        /// becomes 0.3.
        /// </summary>
        public int BaseUseRimworldNameChance = 30;
        internal readonly int BaseUseRimworldNameChanceDefault = 30;
        /// <summary>
        /// When false the game's generator is used whatever the roll.
        /// </summary>
        public bool UseAdditionalNames = true;
        internal readonly bool UseAdditionalNamesDefault = true;

        public bool EnableDebugLogs = false;
        internal readonly bool EnableDebugLogsDefault = false;

        /// <summary>
        /// The nameof keys are the field names, so renaming a field stops its stored value from
        /// being read and the default is loaded instead.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Values.Look(ref BaseNameOnTrainChance, nameof(BaseNameOnTrainChance), BaseNameOnTrainChanceDefault);
            Scribe_Values.Look(ref EnableSmallNameOnTrainChance, nameof(EnableSmallNameOnTrainChance), EnableSmallNameOnTrainChanceDefault);
            Scribe_Values.Look(ref BaseUseRimworldNameChance, nameof(BaseUseRimworldNameChance), BaseUseRimworldNameChanceDefault);
            Scribe_Values.Look(ref UseAdditionalNames, nameof(UseAdditionalNames), UseAdditionalNamesDefault);
            Scribe_Values.Look(ref EnableDebugLogs, nameof(EnableDebugLogs), EnableDebugLogsDefault);

            base.ExposeData();
        }
    }

    /// <summary>
    /// RimWorld runs the static constructor of a class with StaticConstructorOnStartup after
    /// startup loading, and that is where the patches are applied.
    /// </summary>
    [StaticConstructorOnStartup]
    public class NameAnimals : Mod
    {
        /// <summary>
        /// Null until the constructor loads it; every read outside the settings window guards with
        /// ?. and falls back to no naming and no debug output.
        /// </summary>
        public static AnimalNamerSettings Settings;

        public NameAnimals(ModContentPack content) : base(content)
        {
            try
            {
                Settings = GetSettings<AnimalNamerSettings>();
            }
            catch (Exception e)
            {
                Log.Warning("AnimalNamer unable to load mod settings. Default values will be used.");
                DebugLog("Error in NameAnimals constructor: " + e.ToString());
            }
        }

        static NameAnimals()
        {
            // Patch methods are found from the original's name: TryDevelopBondRelation plus
            // Postfix, Tame plus JobOnThing plus Postfix, DoRecruit plus Prefix.
            var harmony = new HarmonyLib.Harmony("Rimworld.altetro.AnimalNamer");
            CreateHarmonyMethod(harmony, typeof(RelationsUtility), nameof(RelationsUtility.TryDevelopBondRelation), isPrefix: false);
            CreateHarmonyMethod(harmony, typeof(WorkGiver_Tame), nameof(WorkGiver_Tame.JobOnThing), optionalMethodNamePrefix: "Tame", isPrefix: false);
            // Pins the DoRecruit lookup to this parameter list, which DoRecruitPrefix mirrors.
            Type[] methodParams = { typeof(Pawn), typeof(Pawn), typeof(float), typeof(bool) };
            CreateHarmonyMethod(harmony, typeof(InteractionWorker_RecruitAttempt), nameof(InteractionWorker_RecruitAttempt.DoRecruit), isPrefix: true, methodParams: methodParams);
            Log.Message("AnimalNamer initialized");
        }

        /// <summary>
        /// Set by either taming hook and cleared only when IsInteractionValidForNaming reaches its
        /// flag check; an earlier abort there, such as a drafted trainer, leaves it set for the
        /// next attempt that gets that far.
        /// </summary>
        private static bool IsTamingAnimal;
        /// <summary>
        /// Harmony passes JobOnThing's return value in __result; the other parameters match the
        /// original's by name.
        /// </summary>
        public static void TameJobOnThingPostfix(Pawn pawn, Thing t, Job __result, bool forced = false)
        {
            // A scan that gives no tame job tames nothing.
            if (__result == null) return;
            DebugLog("An animal is being tamed (source: TameJobOnThingPostfix). Setting IsTamingAnimal to true.");
            IsTamingAnimal = true;
        }

        /// <summary>
        /// recruitee?.RaceProps?.Animal is null for a null recruitee, and ?? true then makes the
        /// guard return early just as for a non-animal, so only animal recruits set the flag.
        /// </summary>
        public static void DoRecruitPrefix(Pawn recruiter, Pawn recruitee, float recruitChance, bool useAudiovisualEffects)
        {
            DebugLog("Begin animal training DoRecruitPrefix.");
            if (!recruitee?.RaceProps?.Animal ?? true)
            {
                return;
            }
            DebugLog("An animal is being tamed (source: DoRecruitPrefix). Setting IsTamingAnimal to true.");
            IsTamingAnimal = true;
        }

        public static void TryDevelopBondRelationPostfix(Pawn humanlike, Pawn animal, float baseChance) // this is called when training an animal
        {
            DebugLog("Begin animal training TryDevelopBondRelationPostfix.");
            try
            {
                // If humanlike or animal is null or is not an animal or humanlike is tamer or is drafted or IsTamingAnimal is true or does not belong to player's faction or is in player's faction and is quest lodger, do nothing.
                if (!IsInteractionValidForNaming(humanlike, animal))
                {
                    return;
                }

                // Worked: 20 gives 0.2, or 0.002 with the small-chance option; a null Settings
                // gives 0, which Rand.Value in [0,1) can never be below, so nothing is named.
                float nameOnTrainChance = (Settings?.BaseNameOnTrainChance ?? 0) / 100f;
                if (Settings?.EnableSmallNameOnTrainChance ?? false)
                {
                    nameOnTrainChance = nameOnTrainChance / 100f;
                }

                // Variance for a chance-based name
                if (Rand.Value < nameOnTrainChance)
                {
                    DebugLog("Attempting to name animal.");

                    // If animal has no name it will use null and use label for the message
                    string animalLabel = animal.Name == null
                        ? animal.LabelIndefinite() // If animal has no name, use label as what it's called in the game
                        : animal.Name.ToStringFull; // If animal has a name, use name

                    // 30 gives 0.3, so about three in ten attempts that reach naming use the
                    // game's generator even when the added lists are enabled.
                    float randomNameChance = (Settings?.BaseUseRimworldNameChance ?? 0) / 100f;
                    var useRimworldName = Rand.Value < randomNameChance;

                    // Generate name and set animal name
                    if ((Settings?.UseAdditionalNames ?? false) && !useRimworldName)
                    {
                        var name = AdditionalAnimalNames.GetName(animal.gender);
                        animal.Name = new NameSingle(name);
                    }
                    else
                    {
                        animal.Name = PawnBioAndNameGenerator.GeneratePawnName(animal, NameStyle.Full);
                    }
                    DebugLog("Animal name set to " + animal?.Name?.ToStringFull + ".");

                    // The key suffix is drawn from 1 to 4 inclusive, giving ConnectedWithTrain1 to
                    // ConnectedWithTrain4; the arguments are the trainer's short name, animalLabel
                    // taken before the rename, the new full name and the objective pronoun of the
                    // animal's gender.
                    string message = string.Format("ConnectedWithTrain{0}", Rand.RangeInclusive(1, 4)).Translate(humanlike.Name.ToStringShort, animalLabel, animal.Name.ToStringFull, animal.gender.GetObjective());

                    Messages.Message(message, humanlike, MessageTypeDefOf.PositiveEvent);
                    DebugLog("Sent message: " + message);
                    // Uses the same NamedAnimal tale def that the Tale_NamedAnimal constructor
                    // names.
                    TaleRecorder.RecordTale(TaleDef.Named("NamedAnimal"), humanlike, animal);
                    DebugLog("Recorded tale.");
                }
            }
            catch (Exception e)
            {
                Log.Error("Error: AnimalNamer.TryTrainPostfix - Exception thrown while attempting to name animal: " + e.Message);
                Log.Error("  Stack Trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Checks run in order and the first match returns false, and an exception is logged and
        /// also yields false; an existing non-numerical name aborts too, so only nameless or
        /// numerically named animals are renamed.
        /// </summary>
        private static bool IsInteractionValidForNaming(Pawn humanlike, Pawn animal)
        {
            try
            {
                if (humanlike == null)
                {
                    DebugLog("Humanlike is null. Abort naming.");
                    return false;
                }

                if (animal == null)
                {
                    DebugLog("Animal is null. Abort naming.");
                    return false;
                }

                if (!animal.RaceProps.Animal)
                {
                    DebugLog("This is not an animal. Abort naming.");
                    return false;
                }

                // Catches taming through the trainer's current job even when neither taming hook
                // set the flag.
                if (humanlike.jobs?.curJob?.def == JobDefOf.Tame)
                {
                    DebugLog("Animal being tamed (detected current job). Abort naming.");
                    return false;
                }

                if (humanlike.Drafted)
                {
                    DebugLog("Humanlike is drafted. Abort naming.");
                    return false;
                }

                if (IsTamingAnimal)
                {
                    DebugLog("Animal being tamed (IsTamingAnimal is true). Abort naming and reset IsTamingAnimal to false.");
                    IsTamingAnimal = false;
                    return false;
                }

                if (animal.Faction != Faction.OfPlayer)
                {
                    DebugLog("Animal doesn't belong to player's faction. Abort naming.");
                    return false;
                }

                if (animal.Faction == Faction.OfPlayer && QuestUtility.IsQuestLodger(humanlike))
                {
                    DebugLog("Quest lodger is training. Abort naming.");
                    return false;
                }

                // This runs in a postfix, after the original method, so a bond it just created
                // already counts here.
                if (humanlike.relations.DirectRelationExists(PawnRelationDefOf.Bond, animal))
                {
                    DebugLog("Animal is bonded to trainer. Abort naming.");
                    return false;
                }

                if (animal.relations.GetFirstDirectRelationPawn(PawnRelationDefOf.Bond, x => x.Spawned) != null)
                {
                    DebugLog("Animal is bonded to a spawned pawn. Abort naming.");
                    return false;
                }

                // Skip if animal name is defined in RimWorld
                if (animal.Name != null && !animal.Name.Numerical)
                {
                    DebugLog("Animal already has a name. Abort naming.");
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error: AnimalNamer.IsInteractionValidForNaming - Exception thrown while checking for invalid naming conditions: " + e.Message);
                Log.Error("  Stack Trace: " + e.StackTrace);
                return false;
            }
            // We made it this far! Name away!
            DebugLog("No animal train naming abort conditions existed.");
            return true;
        }

        /// <summary>
        /// The patch must be a public member of NameAnimals named optionalMethodNamePrefix +
        /// originalMethodName + Prefix or Postfix, since Type.GetMethod(string) finds only public
        /// members; a missing original or patch is logged and skipped while the other patches still
        /// apply.
        /// </summary>
        private static void CreateHarmonyMethod(HarmonyLib.Harmony harmony, Type originalClassType, string originalMethodName, string optionalMethodNamePrefix = "", bool isPrefix = false, Type[] methodParams = null)
        {
            try
            {
                // Find the method to patch
                var original = HarmonyLib.AccessTools.Method(originalClassType, originalMethodName, methodParams);
                if (original == null)
                {
                    Log.Error("Error: AnimalNamer.CreateHarmonyMethod - Unable to find original method " + originalMethodName + " in class " + originalClassType.FullName);
                    return;
                }

                // Find the patch method to add
                string typeOfHarmonyTag = isPrefix ? "Prefix" : "Postfix";
                string patchMethodName = optionalMethodNamePrefix + originalMethodName + typeOfHarmonyTag;
                var patchMethod = typeof(NameAnimals).GetMethod(patchMethodName);
                if (patchMethod == null)
                {
                    Log.Error("Error: AnimalNamer.CreateHarmonyMethod - Unable to find harmony method " + patchMethodName + " in AnimalNamer");
                    return;
                }

                // Add target method and patch method with Harmony
                if (isPrefix)
                {
                    harmony.Patch(original, prefix: new HarmonyLib.HarmonyMethod(patchMethod));
                }
                else
                {
                    harmony.Patch(original, postfix: new HarmonyLib.HarmonyMethod(patchMethod));
                }
            }
            catch (Exception e)
            {
                Log.Error("Error: AnimalNamer.CreateHarmonyMethod - Exception thrown while checking for invalid naming conditions: " + e.Message);
                Log.Error("  Stack Trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Prints only when debug logging is enabled, and stays silent while Settings is null.
        /// </summary>
        private static void DebugLog(string message)
        {
            if (Settings?.EnableDebugLogs ?? false)
            {
                Log.Message(message);
            }
        }

        /// <summary>
        /// Called on each draw of the window, and Settings.Write at the end saves on each call, so
        /// edits persist without a separate save step.
        /// </summary>
        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listingStandard = new Listing_Standard();

            listingStandard.Begin(inRect);

            // With the small-chance option the label shows the percent divided by 100, so 20
            // displays as 0.2, matching the 0.002 probability used when naming.
            listingStandard.Label("NameOnTrainSettingLabel".Translate((Settings.EnableSmallNameOnTrainChance ? (decimal)Settings.BaseNameOnTrainChance / 100 : Settings.BaseNameOnTrainChance)), -1f, "NameOnTrainChanceTooltip".Translate());
            // The float slider value is cast to int, truncating toward zero.
            Settings.BaseNameOnTrainChance = (int)listingStandard.Slider(Settings.BaseNameOnTrainChance, Settings.BaseChanceMin, Settings.BaseChanceMax);
            listingStandard.CheckboxLabeled("EnableSmallNameOnTrainChanceLabel".Translate(), ref Settings.EnableSmallNameOnTrainChance, "EnableSmallNameOnTrainChanceTooltip".Translate());

            listingStandard.Label("UseRimworldNameSettingLabel".Translate(Settings.BaseUseRimworldNameChance), -1f, "UseRimworldNameChanceTooltip".Translate());
            Settings.BaseUseRimworldNameChance = (int)listingStandard.Slider(Settings.BaseUseRimworldNameChance, Settings.BaseChanceMin, Settings.BaseChanceMax);
            listingStandard.CheckboxLabeled("UseAdditionalNamesLabel".Translate(), ref Settings.UseAdditionalNames, "UseAdditionalNamesTooltip".Translate());

            listingStandard.Gap(24);

            listingStandard.CheckboxLabeled("EnableDebugLogsLabel".Translate(), ref Settings.EnableDebugLogs, "EnableDebugLogsTooltip".Translate());

            listingStandard.Gap(60);

            if (listingStandard.ButtonTextLabeled("ResetToDefaults".Translate(), "Reset".Translate()))
            {
                // This is not very object-oriented or object-reusable, but it doesn't have to be.
                // Since ALL properties exist in Settings, just reset them directly
                Settings.BaseNameOnTrainChance = Settings.BaseNameOnTrainChanceDefault;
                Settings.EnableSmallNameOnTrainChance = Settings.EnableSmallNameOnTrainChanceDefault;
                Settings.BaseUseRimworldNameChance = Settings.BaseUseRimworldNameChanceDefault;
                Settings.UseAdditionalNames = Settings.UseAdditionalNamesDefault;
                Settings.EnableDebugLogs = Settings.EnableDebugLogsDefault;
            }

            listingStandard.End();
            Settings.Write();
        }

        /// <summary>
        /// The translated AnimalNamer key titles the mod's entry in the game's mod settings list.
        /// </summary>
        public override string SettingsCategory()
        {
            return "AnimalNamer".Translate();
        }
    }
}
