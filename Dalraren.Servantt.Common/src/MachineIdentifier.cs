/*
 * Takes a snapshot of machine identifiers, one list per source, and compares two snapshots with a
 * fuzzy score. GetIdentifier fills each list from a new reader object, so every call queries the
 * machine again. The list overload of Match scores the overlap between 0 and 1. Equals treats two
 * snapshots as the same machine when the names match fully and every other source scores above
 * 0.6.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalraren.Servantt.Common.MachineIdentifiers;

namespace Dalraren.Servantt.Common
{
    [Serializable]
    public class MachineIdentifier
    {
        public List<string> CPUIdentifiers { get; set; }

        public List<string> MotherBoardIdentifiers { get; set; }

        public List<string> NetworkAdapterIdentifiers { get; set; }

        public List<string> VolumeInfoIdentifiers { get; set; }

        public List<string> WindowsIdentifiers { get; set; }

        public List<string> MachineNameIdentifiers { get; set; }

        public static MachineIdentifier GetIdentifier()
        {
            return new MachineIdentifier()
            {
                CPUIdentifiers = new CPUIdentifier().IdentifierHashs,
                MotherBoardIdentifiers = new MotherBoardIdentifier().IdentifierHashs,
                NetworkAdapterIdentifiers = new NetworkAdapterIdentifier().IdentifierHashs,
                VolumeInfoIdentifiers = new VolumeInfoIdentifier().IdentifierHashs,
                WindowsIdentifiers = new WindowsIdentifier().IdentifierHashs,
                MachineNameIdentifiers = new MachineNameIdentifier().IdentifierHashs
            };
        }
        /// <summary>
        /// Each equal pair adds 1/max, where max is the longer list's count: lists of 3 and 2
        /// entries with 2 equal pairs give 2/3, rounded to 0.67. Duplicates count once per pair, so
        /// the total can pass 1 and is then capped. Exactly one null list scores 0, and so does one
        /// empty list against a non-empty one.
        /// </summary>
        public static decimal Match(List<string> identifiers1, List<string> identifiers2)
        {
            if (object.ReferenceEquals(identifiers1, identifiers2))
                return 1.0M;
            if (identifiers1 == null || identifiers2 == null)
                return 0.0M;

            // Two empty lists are alike, as two nulls are.
            if (identifiers1.Count == 0 && identifiers2.Count == 0)
                return 1.0M;

            decimal ans = 0.0M;
            // max is at least 1 here because the both-empty case has already returned, so the
            // division never has a zero divisor.
            decimal max = Math.Max(identifiers1.Count, identifiers2.Count);
            decimal mod = 1.0M / max;
            foreach (string h1 in identifiers1)
            {
                foreach (string h2 in identifiers2)
                {
                    if (Match(h1, h2))
                        ans += mod;
                }
            }
            return Math.Min(1.0M, Math.Round(ans, 2));
        }
        /// <summary>
        /// Ordinal, case-sensitive comparison, character by character.
        /// </summary>
        public static bool Match(string hash1, string hash2)
        {

            if (object.ReferenceEquals(hash1, hash2))
            {
                return true;
            }

            if (hash1 == null || hash2 == null)
            {
                return false;
            }

            if (hash1.Length != hash2.Length)
                return false;
            for (int i = 0; i < hash1.Length; i++)
                if (hash1[i] != hash2[i])
                    return false;
            return true;
        }
        public override bool Equals(object obj)
        {
            MachineIdentifier identifier = obj as MachineIdentifier;
            if (identifier == null)
                return false;

            decimal machineName = Match(MachineNameIdentifiers, identifier.MachineNameIdentifiers);
            decimal cpu = Match(CPUIdentifiers, identifier.CPUIdentifiers);
            decimal motherBoard = Match(MotherBoardIdentifiers, identifier.MotherBoardIdentifiers);
            decimal adapter = Match(NetworkAdapterIdentifiers, identifier.NetworkAdapterIdentifiers);
            decimal volume = Match(VolumeInfoIdentifiers, identifier.VolumeInfoIdentifiers);
            decimal windows = Match(WindowsIdentifiers, identifier.WindowsIdentifiers);
            // With one-entry lists each score is 0 or 1; with two entries on each side and one
            // shared, the score is 0.5 and fails the 0.6 bar.
            return machineName == 1.0M && cpu > 0.6M && motherBoard > 0.6M && adapter > 0.6M && volume > 0.6M && windows > 0.6M;
        }
        /// <summary>
        /// Equals accepts instances whose lists all differ (even the machine names may differ in
        /// repeated entries), so no list gives a hash that every equal pair shares: all instances
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }
    }
}
