using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>What a talent node is: an ability, the tree's ultimate, or a passive rune.</summary>
    internal enum TalentKind { Ability, Ult, Rune }

    /// <summary>One rune of a class's talent tree: its id names the column and the row. A rune either
    /// stands alone or carries an ability of its own, and it may need another rune learned first.</summary>
    internal sealed class TalentNode
    {
        /// <summary>
        /// The first character is the column and the second is the row digit; Column and Row read
        /// them directly.
        /// </summary>
        internal string Id;                 // "A1" .. "D4"
        internal string Key;                // the storage key of the rank
        internal TalentKind Kind;
        internal char Rune;                 // the rune shown on the tree
        internal Ability Ability;           // the effect when active; null for a rune
        internal string After;              // the rune that has to be learned first
        internal bool ClassPassive;         // the passive listed on the class page
        internal string NameEn;
        internal string NameRu;
        internal Func<int, string> Describe; // the in-game effect line per total stage
        /// <summary>
        /// An Id shorter than two characters makes Column or Row throw.
        /// </summary>
        internal char Column { get { return Id[0]; } }
        /// <summary>
        /// Only a single digit row works: '4' minus '0' gives 4.
        /// </summary>
        internal int Row { get { return Id[1] - '0'; } }
        /// <summary>
        /// An ultimate costs ClassTalents.UltCost points; every other node costs 1.
        /// </summary>
        internal int Cost { get { return Kind == TalentKind.Ult ? ClassTalents.UltCost : 1; } }
        internal bool Active { get { return Kind != TalentKind.Rune; } }
        /// <summary>
        /// A node with an ability takes its localized ability name; otherwise the Russian or
        /// English name, chosen by the game language.
        /// </summary>
        internal string Name { get { return Ability != null ? Abilities.Localize(Ability.Name) : Shared.IsRussian() ? NameRu : NameEn; } }
        /// <summary>
        /// The highest rank; 1 unless set otherwise.
        /// </summary>
        internal int Max = 1;
    }

    /// <summary>A class's talent tree: its two branches with their names and colours, the runes on it,
    /// and what the class adds to the amulet's effect.</summary>
    internal sealed class TalentTree
    {
        internal AbilityClass Class;
        internal string LeftEn, LeftRu, RightEn, RightRu;
        internal Color LeftColor, RightColor;
        internal Action<SE_Stats> Configure;
        internal Func<float> ExtraAdrenaline;
        internal Action<Player> OnKill;

        internal string Left { get { return Shared.IsRussian() ? LeftRu : LeftEn; } }
        internal string Right { get { return Shared.IsRussian() ? RightRu : RightEn; } }
        internal string NumbersEn = "With your weapon now";
        internal string NumbersRu = "С вашим оружием сейчас";
        internal string NumbersTitle { get { return Shared.IsRussian() ? NumbersRu : NumbersEn; } }
        internal readonly List<TalentNode> Nodes = new List<TalentNode>();

        internal TalentNode Find(string id)
        {
            // A linear search that returns the first match, so a duplicate id hides the later
            // node.
            foreach (TalentNode n in Nodes) { if (n.Id == id) { return n; } }
            return null;
        }

        internal TalentNode FindKey(string key)
        {
            foreach (TalentNode n in Nodes) { if (n.Key == key) { return n; } }
            return null;
        }

        internal TalentNode NodeOf(Ability ability)
        {
            // Compared by reference, so only the same Ability object finds its node.
            foreach (TalentNode n in Nodes) { if (ReferenceEquals(n.Ability, ability)) { return n; } }
            return null;
        }
    }
}
