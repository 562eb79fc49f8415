using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ImmersiveWoodworking;

public sealed class ChopperPartRule
{
    public readonly string Id;
    public readonly ChopperPartKind Kind;
    public readonly bool IsHead;
    public readonly Regex[] Patterns;

    public ChopperPartRule(string id, ChopperPartKind kind, bool isHead, Regex[] patterns)
    {
        Id = id;
        Kind = kind;
        IsHead = isHead;
        Patterns = patterns;
    }
}

// ordered rule list: first matching rule wins, the "*" catch-all is last.
public static class ChopperParts
{
    /// <summary>
    /// Order matters: specific names come before "frame" with its "*" catch-all.
    /// </summary>
    public static readonly ChopperPartRule[] Rules =
    {
        Rule("rotorDefault",     ChopperPartKind.Mover, false, "Rotor_default_1*"),          // primary rotor
        Rule("rotorStatic",      ChopperPartKind.Mover, false, "Rotor_main_static*"),        // secondary rotor collar
        Rule("gearActive",       ChopperPartKind.Mover, false, "dropmaul-gear-active*"),     // idler gear
        Rule("gearPassive",      ChopperPartKind.Mover, false, "dropmaul-gear-passive*"),    // follower gear, counter-rotates
        Rule("levelerL",         ChopperPartKind.Mover, false, "dropmaul-leveler-l*"),       // left grip
        Rule("rotorDefault2",    ChopperPartKind.Mover, false, "Rotor_default_2*"),          // shared rotor variant 2
        Rule("levelerR",         ChopperPartKind.Mover, false, "dropmaul-leveler-r*"),       // right grip, in step with left
        Rule("head",             ChopperPartKind.Mover, true,  "dropmaul-head*"),            // chopping head: rides arm
        Rule("arm",              ChopperPartKind.Mover, false, "dropmaul-arm*"),             // handle thrust
        Rule("mainRotorTwoway",  ChopperPartKind.Mover, false, "MainRotor_twoway*"),         // 2-way rotor, driven by moving direction
        Rule("log",              ChopperPartKind.Hidden, false, "dropmaul-log*"),            // placed log: drawn as its own mesh
        Rule("rotorDefault3",    ChopperPartKind.Mover, false, "Rotor_default_3*"),          // rotor variant 3
        Rule("clutch1",          ChopperPartKind.Mover, false, "Rotor_clutch1*"),            // clutch pair 1
        Rule("clutch2",          ChopperPartKind.Mover, false, "Rotor_clutch2*"),            // clutch pair 2
        Rule("frame",            ChopperPartKind.Static, false, "dropmaul-frame*", "*"),     // frame and catch-all
    };

    /// <summary>
    /// Tries each rule's patterns against every name in the chain, so an earlier rule matching any
    /// chain entry beats a later one matching a closer name. An empty chain gives the catch-all.
    /// </summary>
    public static int IndexFor(IReadOnlyList<string> chain)
    {
        for (int r = 0; r < Rules.Length; r++)
        {
            Regex[] pats = Rules[r].Patterns;
            for (int p = 0; p < pats.Length; p++)
            {
                for (int c = 0; c < chain.Count; c++)
                {
                    if (pats[p].IsMatch(chain[c])) return r;
                }
            }
        }
        return Rules.Length - 1; // fallback: the "*" catch-all rule
    }

    /// <summary>
    /// Glob to an anchored, case-sensitive regex; only '*' is a wildcard, other characters match
    /// literally.
    /// </summary>
    static Regex Glob(string pattern) => new Regex(
        "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$",
        RegexOptions.CultureInvariant);

    static ChopperPartRule Rule(string id, ChopperPartKind kind, bool isHead, params string[] patterns) =>
        new ChopperPartRule(id, kind, isHead, Array.ConvertAll(patterns, Glob));
}
