/*
 * Tale for a humanlike naming an animal; the empty constructor lets saved tales load.
 */
using RimWorld;
using Verse;

namespace AnimalNamer
{
    public class Tale_NamedAnimal : Tale_DoublePawnAndDef
    {
        public Tale_NamedAnimal(Pawn humanlike, Pawn animal) : base(humanlike, animal, TaleDef.Named("NamedAnimal"))
        { }

        public Tale_NamedAnimal()
        { }
    }
}
