/*
 * Holds the data for a skill tree: each world carries its bilingual name and theme, rune, colour
 * and position, and each node belongs to a world and carries its own text, position and rank
 * settings. A node's rank count and per-rank value come from optional config entries, falling back
 * to built-in defaults. Its cost and level requirement depend on whether it is a keystone or a
 * third skill. Effect builds the display text from the per-rank value and any extra arguments.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Configs;
using TMPro;

namespace QUAVETO;

internal sealed class TreeWorld
{
    internal readonly string Id, En, Ru, ThemeEn, ThemeRu;
    internal readonly char Rune;
    internal readonly Color Color;
    internal readonly float X, Y;
    internal readonly string Label;

    internal TreeWorld(string id, string en, string ru, string themeEn, string themeRu,
                       char rune, string color, float x, float y, string label)
    {
        Id = id; En = en; Ru = ru; ThemeEn = themeEn; ThemeRu = themeRu;
        // The colour is parsed from an HTML colour string such as "#RRGGBB".
        Rune = rune; ColorUtility.TryParseHtmlString(color, out Color);
        X = x; Y = y; Label = label;
    }

    internal string Name => Levels.L(En, Ru);
    internal string Theme => Levels.L(ThemeEn, ThemeRu);
}

internal sealed class TreeNode
{
    internal readonly string Id;
    internal readonly TreeWorld World;
    internal readonly string En, Ru;
    internal readonly char Rune;
    internal readonly string TextEn, TextRu;
    internal readonly float X, Y;
    internal readonly string Prev;
    internal readonly bool Key;
    internal readonly bool Third;
    internal readonly int DefaultMax;
    internal readonly float DefaultPer;
    internal readonly string KeyName;

    /// <summary>
    /// Both entries may stay null; Max and Per then fall back to DefaultMax and DefaultPer.
    /// </summary>
    internal ConfigEntry<int> MaxEntry;
    internal ConfigEntry<float> PerEntry;

    /// <summary>Values substituted into the text after the per-rank value, in order.</summary>
    internal Func<int, object[]> Args;

    internal TreeNode(string id, TreeWorld world, string en, string ru, char rune,
                      int max, float per, string textEn, string textRu,
                      float x, float y, bool third, string prev, bool key)
    {
        Id = id; World = world; En = en; Ru = ru; Rune = rune;
        DefaultMax = max; DefaultPer = per;
        TextEn = textEn; TextRu = textRu;
        X = x; Y = y; Third = third; Prev = prev; Key = key;
        // The English name gives the key, e.g. "Iron-clad skin" becomes "IronCladSkin".
        KeyName = Stem(en);
    }

    /// <summary>
    /// Keeps only the letters, capitalising the first letter of each word
    /// (words split by spaces or hyphens).
    /// </summary>
    private static string Stem(string en)
    {
        var sb = new StringBuilder();
        bool start = true;

        foreach (char c in en)
        {
            // Digits and other symbols are dropped without starting a new word, so "Level 2 up"
            // gives "LevelUp".
            if (char.IsLetter(c)) { sb.Append(start ? char.ToUpperInvariant(c) : c); start = false; }
            else if (c == ' ' || c == '-') start = true;
        }

        return sb.ToString();
    }

    internal string Name => Levels.L(En, Ru);

    /// <summary>
    /// Keystones always have one rank; otherwise a configured 0 is clamped up to 1.
    /// </summary>
    internal int Max => Key ? 1 : Mathf.Clamp(MaxEntry?.Value ?? DefaultMax, 1, LevelTree.MaxRanks);

    /// <summary>
    /// Keystones have no per-rank value, so Effect adds no leading argument for them.
    /// </summary>
    internal float Per => Key ? 0f : (PerEntry?.Value ?? DefaultPer);

    internal int Cost => Key ? LevelTree.KeystoneCost : 1;

    internal int Req => Key ? LevelTree.KeystoneLevel : (Third ? LevelTree.ThirdSkillLevel : 0);

    /// <summary>
    /// The text for a given rank, its per-rank value first and any specific values after,
    /// formatted with the invariant culture.
    /// </summary>
    internal string Effect(int rank)
    {
        var s = Levels.L(TextEn, TextRu);
        var args = new List<object>();
        // With Per 0.5 at rank 3, placeholder {0} gets Num(1.5), and any Args values follow as
        // {1}, {2} and so on.
        if (!Key) args.Add(Levels.Num(Per * rank));
        if (Args != null) foreach (var a in Args(rank)) args.Add(a is float f ? Levels.Num(f) : a);
        // With no arguments, string.Format is skipped, so braces in the text stay as written.
        return args.Count == 0 ? s : string.Format(System.Globalization.CultureInfo.InvariantCulture, s, args.ToArray());
    }
}
