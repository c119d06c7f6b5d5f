// A plain stand-in for the game's RimWorld assembly: only what the mod calls, plus the state a host
// needs to set up. It is not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Verse;

namespace RimWorld
{
    public class PawnRelationDef : Def { }
    public class MessageTypeDef : Def { }

    public static class PawnRelationDefOf { public static readonly PawnRelationDef Bond = new() { defName = "Bond" }; }
    public static class JobDefOf { public static readonly JobDef Tame = new() { defName = "Tame" }; }
    public static class MessageTypeDefOf { public static readonly MessageTypeDef PositiveEvent = new() { defName = "PositiveEvent" }; }

    public class Faction { public static readonly Faction OfPlayer = new(); }

    public static class QuestUtility
    {
        public static bool IsQuestLodger(Pawn pawn) => pawn.questLodger;
    }

    public static class GenderUtility
    {
        public static string GetObjective(this Gender gender) => gender == Gender.Male ? "him" : gender == Gender.Female ? "her" : "it";
    }

    public static class PawnsFinder
    {
        /// <summary>The pawns the host has put in the world.</summary>
        public static readonly List<Pawn> AllMapsWorldAndTemporary_AliveOrDead = new();
    }

    public static class PawnBioAndNameGenerator
    {
        public static readonly string[] Names = { "Biscuit", "Pebble", "Thistle", "Rumble" };
        public static Name GeneratePawnName(Pawn pawn, NameStyle style = NameStyle.Full) => new NameSingle(Names[Rand.RangeInclusive(0, Names.Length - 1)]);
    }

    public class TaleDef : Def
    {
        public Type taleClass;
        public static TaleDef Named(string defName) => GameHost.Defs.TryGetValue(defName, out var def) ? def as TaleDef : null;
    }

    public class Tale { }

    public class Tale_DoublePawnAndDef : Tale
    {
        public Pawn firstPawn, secondPawn;
        public Def def;
        public Tale_DoublePawnAndDef() { }
        public Tale_DoublePawnAndDef(Pawn firstPawn, Pawn secondPawn, Def def)
        {
            this.firstPawn = firstPawn;
            this.secondPawn = secondPawn;
            this.def = def;
        }
        public override string ToString() => $"{def?.label}: {firstPawn}, {secondPawn}";
    }

    public static class TaleRecorder
    {
        public static readonly List<Tale> Tales = new();

        /// <summary>Creates the def's taleClass with the args and keeps it.</summary>
        public static Tale RecordTale(TaleDef def, params object[] args)
        {
            var tale = (Tale)Activator.CreateInstance(def.taleClass, args);
            Tales.Add(tale);
            Console.WriteLine("Tale recorded: " + tale);
            return tale;
        }
    }

    // The three methods the mod patches never inline, so that their patches always run.
    public static class RelationsUtility
    {
        /// <summary>The bond roll after a training; in the stand-in no bond forms.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryDevelopBondRelation(Pawn humanlike, Pawn animal, float baseChance) => false;
    }

    public class WorkGiver_Tame
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => new Job(JobDefOf.Tame, t);
    }

    public static class InteractionWorker_RecruitAttempt
    {
        /// <summary>The recruitee joins the recruiter's faction; an animal's bond roll follows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoRecruit(Pawn recruiter, Pawn recruitee, float recruitChance, bool useAudiovisualEffects)
        {
            recruitee.Faction = recruiter.Faction;
            if (recruitee.RaceProps.Animal) RelationsUtility.TryDevelopBondRelation(recruiter, recruitee, 0.01f);
        }
    }
}
