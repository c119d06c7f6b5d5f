/*
 * Picks a random name for an animal from three newline-separated resource lists (masculine,
 * feminine, surnames) that no single-named animal in the game already holds. GetName flips a coin
 * between the gendered list and the surname list. GetUnusedAnimalName fills a shared scratch set
 * with names in use and redraws through GetNameFromArray until it finds a free one, then empties
 * the set. Exceptions are logged and GetName then returns an empty string.
 */
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace AnimalNamer
{
    internal static class AdditionalAnimalNames
    {
        /// <summary>
        /// Compared against Rand.Value, a float in [0,1), so 0.5 sends about half of calls to the
        /// pawn's gendered list and the rest to surnames.
        /// </summary>
        private static readonly float ChanceGenderedName = 0.5f;

        /// <summary>
        /// Each resource string is split once, at type initialization; the Last fields below are
        /// declared after these arrays so they read them already filled.
        /// </summary>
        internal static readonly string[] MasculineNames = InitializeNameArray(Properties.Resources.MasculineFirst);
        internal static readonly string[] FeminineNames = InitializeNameArray(Properties.Resources.FeminineFirst);
        internal static readonly string[] Surnames = InitializeNameArray(Properties.Resources.Surnames);
        private static readonly int MasculineNamesLast = MasculineNames.Length - 1;
        private static readonly int FeminineNamesLast = FeminineNames.Length - 1;
        private static readonly int SurnamesLast = Surnames.Length - 1;
        /// <summary>
        /// Scratch set shared by all calls; GetUnusedAnimalName fills it from scratch and empties
        /// it in its finally block, so no names carry over between calls.
        /// </summary>
        private static HashSet<string> usedNamesTmp = new HashSet<string>();
        /// <summary>
        /// An animal with Gender.None gets a surname on both branches, since only Male and Female
        /// have their own lists.
        /// </summary>
        internal static string GetName(Gender pawnGender)
        {
            string name = "";
            try
            {
                if (Rand.Value < ChanceGenderedName)
                {
                    name = GetUnusedAnimalName(pawnGender);
                }
                else
                {
                    name = GetUnusedAnimalName(Gender.None);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error: AnimalNamer.GetName - Exception thrown: " + e.Message);
                Log.Error("  Stack Trace: " + e.StackTrace);
            }
            return name;
        }

        /// <summary>
        /// Male and Female select their lists and every other gender falls to surnames; TrimEnd
        /// strips leftover carriage returns or spaces so a drawn name compares equal to the trimmed
        /// names in the in-use set.
        /// </summary>
        private static string GetNameFromArray(Gender pawnGender)
        {
            try
            {
                switch (pawnGender)
                {
                    case Gender.Male:
                        return MasculineNames[Rand.RangeInclusive(0, MasculineNamesLast)].TrimEnd();
                    case Gender.Female:
                        return FeminineNames[Rand.RangeInclusive(0, FeminineNamesLast)].TrimEnd();
                    default:
                        return Surnames[Rand.RangeInclusive(0, SurnamesLast)].TrimEnd();
                }
            }
            catch (Exception e)
            {
                Log.Error("Error: AnimalNamer.GetNameFromArray - Exception thrown: " + e.Message);
                Log.Error("  Stack Trace: " + e.StackTrace);
                return "";
            }
        }
        /// <summary>
        /// Splits on each newline character separately, so with a two-character newline the empty
        /// piece between the characters, and any blank line, is dropped by RemoveEmptyEntries.
        /// </summary>
        private static string[] InitializeNameArray(string names)
        {
            try
            {
                return names.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception e)
            {
                Log.Error("Error: AnimalNamer.InitializeNameArray - Exception thrown: " + e.Message);
                Log.Error("  Stack Trace: " + e.StackTrace);
                return null;
            }
        }
        /// <summary>
        /// Only NameSingle names are collected, so animals with other name types block nothing; the
        /// TooManyNamesInUse marker is returned without drawing when the set exceeds 6000 entries
        /// or the chosen list is used up.
        /// </summary>
        private static string GetUnusedAnimalName(Gender pawnGender)
        {
            string name = "";
            try
            {
                // Gather all animals and their names
                foreach (Pawn animal in PawnsFinder.AllMapsWorldAndTemporary_AliveOrDead.Where(p => p.RaceProps.Animal))
                {
                    NameSingle nameSingle = animal.Name as NameSingle;
                    if (nameSingle == null) continue;

                    // Names saved with a trailing newline are rewritten trimmed, and the set below
                    // receives the trimmed name.
                    if (nameSingle.Name.EndsWith(Environment.NewLine))
                    {
                        string trimmedName = nameSingle.Name.TrimEnd();
                        nameSingle = new NameSingle(trimmedName);
                        animal.Name = nameSingle;
                    }

                    // Add name to usedNamesTmp
                    usedNamesTmp.Add(nameSingle.Name);
                }

                // Error out if there are too many names, or every name of the selected list is in
                // use, as the loop below would then never end
                string[] names = pawnGender == Gender.Male ? MasculineNames : pawnGender == Gender.Female ? FeminineNames : Surnames;
                // List entries are trimmed here exactly as GetNameFromArray trims them, so this
                // check matches what the loop would draw.
                if (usedNamesTmp.Count > 6000 || names.All(n => usedNamesTmp.Contains(n.TrimEnd())))
                {
                    Log.Error("Error: AnimalNamer - Too many names in use");
                    return "TooManyNamesInUse";
                }

                // Keep trying to generate a new name until it generates an unused name
                do
                {
                    name = GetNameFromArray(pawnGender);
                } while (usedNamesTmp.Contains(name));
            }
            finally
            {
                // Runs on the early return and on exceptions too, leaving the shared set empty for
                // the next call.
                usedNamesTmp.Clear();
            }
            return name;
        }
    }
}
