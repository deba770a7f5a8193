/*
 * Returns a copy of serialized player data with the race key added to the key/value list starting
 * at a given offset, leaving all other bytes as they were. The list is a 32-bit count followed by
 * pairs of length-prefixed UTF-8 strings, as BinaryReader reads and BinaryWriter writes them.
 */
using System;
using System.IO;
using System.Text;

namespace BeastTribesFixesMod
{
    internal static class RaceSaveData
    {
        internal static byte[] Insert(byte[] original, int customDataOffset, string race)
        {
            // Leaves room before the offset for the version int and after it for the count.
            if (customDataOffset < 4 || customDataOffset > original.Length - 4)
                throw new InvalidDataException("Invalid custom-data position.");

            using (var input = new MemoryStream(original, false))
            using (var reader = new BinaryReader(input, Encoding.UTF8))
            {
                input.Position = customDataOffset;
                int count = reader.ReadInt32();
                // Each pair takes at least two bytes (two empty strings), so a count above half
                // the remaining bytes cannot be valid.
                if (count < 0 || count > (input.Length - input.Position) / 2)
                    throw new InvalidDataException("Invalid custom-data count.");

                for (int i = 0; i < count; i++)
                {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    if (key != RaceIdentity.Key)
                        continue;

                    // An existing entry with the same normalized race yields an unchanged copy; a
                    // different race fails instead of being replaced.
                    return RaceIdentity.Normalize(value) == RaceIdentity.Normalize(race)
                        ? (byte[])original.Clone()
                        : throw new InvalidDataException("The character already has a different race.");
                }

                // The stream now sits just past the last pair, which is where the new pair is
                // inserted.
                int bodyOffset = checked((int)input.Position);
                using (var output = new MemoryStream())
                using (var writer = new BinaryWriter(output, Encoding.UTF8))
                {
                    // Output is the prefix, count+1, the existing pairs, the new pair, then the
                    // tail. For example, offset 100 and count 2 ending at 130 give bytes 0–99,
                    // count 3, bytes 104–129, the race pair, then bytes 130 onward.
                    writer.Write(original, 0, customDataOffset);
                    writer.Write(checked(count + 1));
                    writer.Write(original, customDataOffset + 4, bodyOffset - customDataOffset - 4);
                    writer.Write(RaceIdentity.Key);
                    writer.Write(RaceIdentity.Normalize(race));
                    writer.Write(original, bodyOffset, original.Length - bodyOffset);
                    writer.Flush();
                    return output.ToArray();
                }
            }
        }
    }
}
