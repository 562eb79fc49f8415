// SawmillParts.cs — part identification.  The first rule whose pattern
// matches ANY piece in the part's composition chain wins (the last rule,
// "frame", is the fallback).  A small glob tester is all the patterns need.

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Immutable rule. Its position in SawmillParts.Rules is also the part index used by
    /// SawmillAnim's driver and matrix arrays, and IsSaw is true only for the saw rule.
    /// </summary>
    public sealed class SawmillPartRule
    {
        public readonly string Id;
        public readonly SawmillPartKind Kind;
        public readonly bool IsSaw;
        public readonly Regex[] Patterns;
        public SawmillPartRule(string id, SawmillPartKind kind, bool isSaw, Regex[] patterns)
        { Id = id; Kind = kind; IsSaw = isSaw; Patterns = patterns; }
    }

    public static class SawmillParts
    {
        /// <summary>Index into Rules of the first rule any of chain's ids
        /// matches; the frame fallback is last.</summary>
        public static int IndexFor(IReadOnlyList<string> chain)
        {
            // Rule order outranks chain order. The chain ["frame_base", "spring_rotor_2"] returns
            // spring_rotor's index because that rule is tested before the broader "spring*" and
            // the "*" fallback. An empty chain matches nothing and falls to the last rule.
            for (int r = 0; r < Rules.Length; r++)
            {
                var pats = Rules[r].Patterns;
                for (int p = 0; p < pats.Length; p++)
                    for (int k = 0; k < chain.Count; k++)
                        if (pats[p].IsMatch(chain[k])) return r;
            }
            return Rules.Length - 1;
        }

        // Globs are case-sensitive: '*' matches any run of characters,
        // everything else is literal.
        private static Regex Glob(string pattern)
        {
            // Regex.Escape turns '*' into "\*", which the Replace swaps for ".*", while other
            // characters stay escaped. The anchors force whole-id matches, so "saw*" becomes
            // ^saw.*$. Without IgnoreCase, "Rotor_default_4*" never matches a lowercase "rotor_…"
            // id.
            return new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.CultureInvariant);
        }

        private static SawmillPartRule Rule(string id, SawmillPartKind kind, bool isSaw, params string[] patterns)
        {
            return new SawmillPartRule(id, kind, isSaw, Array.ConvertAll(patterns, (string p) => Glob(p)));
        }

        /// <summary>
        /// Narrower patterns precede the broader ones they overlap: rotor_metal_leveler_active and
        /// passive before rotor_metal*, spring_rotor* before spring*, and "*" last. Reordering
        /// entries also shifts part indices and the order of SawmillAnim's closing evaluation pass.
        /// </summary>
        public static readonly SawmillPartRule[] Rules = new[]
        {
            Rule("rotorDefault4", SawmillPartKind.Mover, false, "Rotor_default_4*"),
            Rule("rotorDefault3", SawmillPartKind.Mover, false, "Rotor_default_3*"),
            Rule("rotorDefault2", SawmillPartKind.Mover, false, "Rotor_default_2*"),
            Rule("rotorDefault1", SawmillPartKind.Mover, false, "Rotor_default_1*"),
            Rule("mainRotorTwoway", SawmillPartKind.Mover, false, "MainRotor_twoway*"),
            Rule("rotorStatic", SawmillPartKind.Static, false, "Rotor_main_static*"),
            Rule("crankpit", SawmillPartKind.Mover, false, "crankpit*"),
            Rule("sash", SawmillPartKind.Mover, false, "sash*"),
            Rule("saw", SawmillPartKind.Mover, true, "saw_*", "saw*"),
            Rule("lever_top", SawmillPartKind.Mover, false, "leveler_top*"),
            Rule("lever_connector", SawmillPartKind.Mover, false, "leveler_connector*", "connector*"),
            Rule("lever_bottom", SawmillPartKind.Mover, false, "leveler_bottom*"),
            Rule("lever_active", SawmillPartKind.Mover, false, "rotor_metal_leveler_active*", "rotor_metal_leveleractive*"),
            Rule("spring_rotor", SawmillPartKind.Mover, false, "spring_rotor*"),
            Rule("spring", SawmillPartKind.Static, false, "spring*"),
            Rule("lever_static", SawmillPartKind.Static, false, "leveler_metal_static*"),
            Rule("passive", SawmillPartKind.Static, false, "rotor_metal_leveler_passive*"),
            Rule("wheel", SawmillPartKind.Mover, false, "rotor_metal*"),
            Rule("carriage", SawmillPartKind.Mover, false, "carriage*"),
            Rule("log", SawmillPartKind.Log, false, "log*"),
            Rule("frame", SawmillPartKind.Static, false, "*"),
        };
    }
}
