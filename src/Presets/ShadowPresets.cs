/*
 * Holds shadow style presets as immutable percentage triples with validated names. A three-slot
 * library returns a new instance from Select and EditActive, so a held library never changes
 * underneath its user.
 */
using System;

namespace TSDynamicFoV.Presets
{
    internal sealed class ShadowPreset
    {
        /// <summary>
        /// Counted in UTF-16 code units, so one character outside the basic plane uses two.
        /// </summary>
        public const int MaxNameLength = 28;
        public readonly string Name; public readonly int Darkness, Desaturation, CoolTint;
        public ShadowPreset(string name,int darkness,int desaturation,int coolTint)
        {
            if (!IsValidName(name)) throw new ArgumentException("Invalid preset name.", "name");
            // Casting to uint turns negatives into huge values, so one comparison enforces 0..100;
            // -1 becomes 4294967295 and fails.
            if ((uint)darkness > 100u || (uint)desaturation > 100u || (uint)coolTint > 100u)
                throw new ArgumentOutOfRangeException("darkness", "Preset values must be percentages.");
            Name=name; Darkness=darkness;Desaturation=desaturation;CoolTint=coolTint;
        }

        public static bool IsValidName(string name)
        {
            // Leading or trailing whitespace is rejected, not trimmed.
            if (string.IsNullOrWhiteSpace(name) || name.Length > MaxNameLength || name != name.Trim()) return false;
            for (int i = 0; i < name.Length; i++)
            {
                if (char.IsControl(name[i])) return false;
                if (char.IsSurrogate(name[i]))
                {
                    // A lone surrogate half fails; for a valid pair, the low half is skipped.
                    if (!char.IsSurrogatePair(name, i)) return false;
                    i++;
                }
            }
            return true;
        }
    }

    internal sealed class PresetLibrary
    {
        public const int Count = 3;
        private readonly ShadowPreset[] _slots;
        public int Selected { get; }
        public ShadowPreset Active { get { return _slots[Selected]; } }
        public ShadowPreset this[int index] { get { return _slots[index]; } }

        public PresetLibrary(int selected, ShadowPreset dungeon, ShadowPreset city, ShadowPreset exploration)
        {
            // The same uint check lets only 0, 1 or 2 pass.
            if ((uint)selected >= Count) throw new ArgumentOutOfRangeException("selected");
            _slots=new ShadowPreset[]{dungeon,city,exploration};
            if (Array.IndexOf(_slots,null)>=0) throw new ArgumentNullException("dungeon");
            Selected=selected;
        }

        /// <summary>
        /// Exploration, slot 2, is selected by default.
        /// </summary>
        public static PresetLibrary Defaults()
        { return new PresetLibrary(2,new ShadowPreset("Dungeon",85,45,20),new ShadowPreset("City",45,15,5),new ShadowPreset("Exploration",60,25,12)); }

        public PresetLibrary Select(int index)
        { return new PresetLibrary(index,_slots[0],_slots[1],_slots[2]); }

        /// <summary>
        /// Replaces only the selected slot and keeps the selection.
        /// </summary>
        public PresetLibrary EditActive(ShadowPreset preset)
        { return new PresetLibrary(Selected,Selected==0?preset:_slots[0],Selected==1?preset:_slots[1],Selected==2?preset:_slots[2]); }
    }
}
