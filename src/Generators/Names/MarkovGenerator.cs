/*
 * Generates names from a character Markov chain loaded from a binary file. The constructor reads
 * the reflected settings, then the MarkovFile path, and deserializes the chain, which is not a
 * serialized field itself. GenerateName keeps sampling whole words until ValidateWord accepts one
 * under the length and consonant-run limits.
 */
using Halfling;
using Halfling.Generation;
using Halfling.IO;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.IO;
using System.Text;

namespace Garvetix.Generators.Names;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Markov"), TrackMultipleReferences]
internal class MarkovGenerator : NameGenerator {
    public readonly MarkovChain<char> MarkovChain;
    [Serialize(Optional = true)]
    public readonly int MinLength = 1;
    [Serialize(Optional = true)]
    public readonly int MaxLength = int.MaxValue;
    [Serialize(Optional = true)]
    public readonly int MaxConsecutiveConsonants = int.MaxValue;

    /// <exception cref="SerialReadingException"/>
    [GenericConstructor]
    public MarkovGenerator(GenericSerialReader reader) {
        reader.ReflectiveRead(this);

        var markovFile = reader.ReadFromPath<AbsolutePath>("MarkovFile");
        using var br = new BinaryReader(File.OpenRead(markovFile));
        MarkovChain = App.BinarySerializer.Read<MarkovChain<char>>(br);
    }

    public override string GenerateName(Rand rand, int maxLength) {
        if (rand is null) throw new ArgumentNullException(nameof(rand));
        string name;
        do {
            var str = new StringBuilder();
            // Characters are appended until the chain yields '\0', which ends the word; the text
            // built so far is passed in so the chain can base the next character on it.
            while (MarkovChain.GetNextValue(str, rand) is var chr && chr != '\0') {
                str.Append(chr);
            }
            str[0] = char.ToUpper(str[0]);
            name = str.ToString();
        } while (!ValidateWord(name, maxLength));
        return name;
    }

    bool ValidateWord(string word, int maxLength) {
        // The effective upper bound is the smaller of MaxLength and the caller's maxLength.
        if (word.Length < MinLength || word.Length > MaxLength || word.Length > maxLength) {
            return false;
        }

        int consecutiveConsonants = 0;
        foreach (char c in word) {
            if (IsConsonant(c)) {
                ++consecutiveConsonants;
                if (consecutiveConsonants > MaxConsecutiveConsonants) {
                    return false;
                }
            } else {
                consecutiveConsonants = 0;
            }
        }

        return true;
    }

    /// <summary>
    /// Anything other than the five vowels in either case counts as a consonant, so y, digits,
    /// spaces and accented letters all extend a run. With MaxConsecutiveConsonants 2, "Strax" fails
    /// at the r.
    /// </summary>
    static bool IsConsonant(char c) => c switch {
        'A' or 'E' or 'I' or 'O' or 'U' or
            'a' or 'e' or 'i' or 'o' or 'u' => false,
        _ => true
    };
}
