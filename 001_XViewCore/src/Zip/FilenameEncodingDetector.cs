using System.Text;
using XView.Abstractions;

namespace XView.Core.Zip;

/// <summary>
/// Chooses an archive's filename code page from the core's own signal, so a
/// legacy-CP949/Shift_JIS archive decodes by default and the localisation setting becomes a
/// low-confidence fallback rather than the gate.
/// </summary>
/// <remarks>
/// <para>
/// <b>Precedence:</b> a caller-supplied <see cref="OpenOptions.FilenameCodePage"/> override wins over everything;
/// otherwise General-Purpose-Flags bit&#xA0;11 says UTF-8 outright; otherwise a full-input UTF-8 validity
/// check; otherwise a CP949/Shift_JIS score off real bytes.
/// </para>
/// <para>
/// This is filename-only detection. It never decodes the file <i>body</i> &#x2014; an archive can have
/// CP949 names around deflated bytes, so a global codepage decode would re-encode compressed data.
/// </para>
/// </remarks>
public static class FilenameEncodingDetector
{
    /// <summary>UTF-8 / flag bit&#xA0;11 (<see cref="FilenameEncodingInfo.CodePage"/> when non-legacy).</summary>
    public const int Utf8CodePage = 65001;

    /// <summary>Windows code page 949 &#x2014; Korean (KS X 1001 / Unified Hangul).</summary>
    public const int Cp949CodePage = 949;

    /// <summary>Windows code page 932 &#x2014; Japanese (Shift_JIS).</summary>
    public const int ShiftJisCodePage = 932;

    /// <summary>
    /// Number of non-ASCII bytes at which the legacy confidence scale saturates. Below this, sparse
    /// high-bit bytes scale the confidence down: a 3-file all-CP949 archive must not
    /// look as confident as a 300-file homogeneous one.
    /// </summary>
    private const double ConfidenceSaturationBytes = 24;

    /// <summary>
    /// Detects the filename encoding of an archive given its raw entry-name byte sequences.
    /// </summary>
    /// <param name="nameBytes">
    /// The raw filename bytes for every entry, in archive order. Each element must be a discrete entry
    /// name &#x2014; never a gap-joined block of names: the join point creates double-byte pairs that exist
    /// nowhere in any real filename.
    /// </param>
    /// <param name="anyUtf8Flagged">
    /// True when <b>any</b> entry carries bit&#xA0;11. The caller computes this once and it applies to every
    /// name; it outranks the UTF-8 validity check and is reported at confidence 1.0.
    /// </param>
    /// <param name="overrideCodePage">
    /// A caller override (<see cref="OpenOptions.FilenameCodePage"/>) that wins over every detection
    /// signal above. <c>null</c> means no override: detect normally.
    /// </param>
    /// <returns>The chosen code page and the confidence in it.</returns>
    public static FilenameEncodingInfo Detect(
        IReadOnlyList<ReadOnlyMemory<byte>> nameBytes,
        bool anyUtf8Flagged,
        int? overrideCodePage)
    {
        // A null list throws. An empty list has no non-ASCII bytes and comes back as UTF-8 at 1.0.
        ArgumentNullException.ThrowIfNull(nameBytes);

        // The override is returned as given, without checking that it names a usable code page.
        // Decode falls back to Latin-1 for one that does not resolve.
        if (overrideCodePage is { } pinned)
            return new FilenameEncodingInfo(pinned, Confidence: 1.0, IsExplicitOverride: true);

        // One flagged entry settles every name. No bytes are inspected, so invalid UTF-8 under the
        // flag decodes with U+FFFD replacements.
        if (anyUtf8Flagged)
            return new FilenameEncodingInfo(Utf8CodePage, Confidence: 1.0, IsExplicitOverride: false);

        // Tally once over the whole input, then decide. UTF-8 validity is a whole-datum property, and
        // the CP949/Shift_JIS comparison needs both candidates scored over the *same* bytes.
        Tally tally = Tally.Collect(nameBytes);

        // No high-bit byte anywhere: pure ASCII, so flat UTF-8 with reported confidence 1.0.
        if (tally.NonAsciiBytes == 0)
            return new FilenameEncodingInfo(Utf8CodePage, Confidence: 1.0, IsExplicitOverride: false);

        // Valid UTF-8 stops below the flagged 1.0. For example, 0xC2 0xA1 is both a valid UTF-8
        // sequence and a well-formed CP949 pair, and this check wins over CP949.
        if (tally.IsValidUtf8)
            return new FilenameEncodingInfo(Utf8CodePage, Confidence: 0.95, IsExplicitOverride: false);

        return ChooseLegacy(in tally);
    }

    private static FilenameEncodingInfo ChooseLegacy(in Tally tally)
    {
        // Worked numbers: 6 non-ASCII bytes give 0.25 (the floor), 12 give 0.5, and 24 or more
        // give 1.0.
        double confidence = Math.Clamp(
            tally.NonAsciiBytes / ConfidenceSaturationBytes, 0.25, 1.0);

        // Exactly one candidate decodes cleanly: it is the answer by elimination (0.85, scaled down for
        // sparse signal).
        if (tally.Cp949.IsValid && !tally.ShiftJis.IsValid)
            return new FilenameEncodingInfo(Cp949CodePage, 0.85 * confidence, false);

        // Elimination answers are scaled by the same sparse-signal factor, so 12 non-ASCII bytes
        // give 0.85 * 0.5 = 0.425.
        if (tally.ShiftJis.IsValid && !tally.Cp949.IsValid)
            return new FilenameEncodingInfo(ShiftJisCodePage, 0.85 * confidence, false);

        // Neither candidate decodes everything: no legacy signal at all -> UTF-8 at 0.0, not a
        // made-up mojibake.
        if (!tally.Cp949.IsValid && !tally.ShiftJis.IsValid)
            return new FilenameEncodingInfo(Utf8CodePage, Confidence: 0.0, false);

        // Both candidates decode cleanly: the typicality ratio. A candidate whose
        // well-formed pairs are mostly in its character blocks is the right one, even though the
        // other one is structurally permissive enough to *also* decode everything.
        double cp949 = tally.Cp949.Typicality;
        double shiftJis = tally.ShiftJis.Typicality;

        // A typicality tie goes to CP949.
        int chosen = cp949 >= shiftJis ? Cp949CodePage : ShiftJisCodePage;

        // Evidence margin drives confidence: a clear block preference climbs towards 0.8; a near-tie
        // stays near 0.35.
        double margin = Math.Abs(cp949 - shiftJis);
        // The 0.3 floor never binds because the margin is never negative. For example, a margin of
        // 0.4 with 12 non-ASCII bytes gives (0.35 + 0.2) * 0.5 = 0.275, and a margin of 0.9 or
        // more caps at 0.8.
        double confidenceScore = Math.Clamp(0.35 + (margin * 0.5), 0.3, 0.8) * confidence;
        return new FilenameEncodingInfo(chosen, confidenceScore, false);
    }

    /// <summary>
    /// Bytes in <paramref name="name"/> with the high bit set &#x2014; the "is there *any* non-ASCII at all"
    /// gate. A name with none is pure ASCII.
    /// </summary>
    private static int CountNonAscii(ReadOnlySpan<byte> name)
    {
        int count = 0;
        for (int i = 0; i < name.Length; i++)
        {
            if (name[i] >= 0x80)
                count++;
        }
        return count;
    }

    /// <summary>
    /// True when <paramref name="name"/> is well-formed UTF-8 &#x2014; no lone continuation byte, no
    /// overlong form, no surrogate, nothing above U+10FFFF. Not a full decode; just the lexical-validity
    /// check, so the UTF-8 branch can claim bytes only when they really are UTF-8.
    /// </summary>
    private static bool IsValidUtf8Sequence(ReadOnlySpan<byte> name)
    {
        int i = 0;
        while (i < name.Length)
        {
            byte lead = name[i];

            if (lead < 0x80)
            {
                i++;
                continue;
            }

            // The lead byte alone fixes how long the sequence must be; nothing else decides this.
            int sequenceLength;
            // 0xC0 and 0xC1 are excluded because they only start overlong two-byte forms.
            if (lead is >= 0xC2 and <= 0xDF)
                sequenceLength = 2;
            else if (lead is >= 0xE0 and <= 0xEF)
                sequenceLength = 3;
            else if (lead is >= 0xF0 and <= 0xF4)
                sequenceLength = 4;
            else
                return false; // 0x80-0xC1 and 0xF5-0xFF are never valid leads (RFC 3629).

            // A sequence cut off by the end of the name fails. Names are checked one by one, so a
            // sequence never spans two names.
            if (i + sequenceLength > name.Length)
                return false;

            for (int j = 1; j < sequenceLength; j++)
            {
                // Every continuation byte must have the form 10xxxxxx.
                if ((name[i + j] & 0xC0) != 0x80)
                    return false;
            }

            if (!IsCanonicalUtf8(name.Slice(i, sequenceLength)))
                return false;

            i += sequenceLength;
        }

        return true;
    }

    /// <summary>
    /// Rejects the structurally-valid-but-invalid ranges RFC 3629 carves out of UTF-8: overlongs
    /// (lead 0xE0 / 0xF0 with too small a continuation), UTF-16 surrogate code points (lead 0xED with a
    /// 0xA0-0xBF continuation) and code points above U+10FFFF (lead 0xF4 with a continuation above 0x8F).
    /// </summary>
    private static bool IsCanonicalUtf8(ReadOnlySpan<byte> sequence) => sequence.Length switch
    {
        3 when sequence[0] == 0xE0 => sequence[1] >= 0xA0,
        3 when sequence[0] == 0xED => sequence[1] <= 0x9F,
        4 when sequence[0] == 0xF0 => sequence[1] >= 0x90,
        4 when sequence[0] == 0xF4 => sequence[1] <= 0x8F,
        _ => true,
    };

    /// <summary>
    /// Scores one name against CP949: leads 0x81-0xFE with a trail of 0x41-0x5A / 0x61-0x7A / 0x81-0xFE,
    /// counting the pairs that fall in the Hangul block.
    /// </summary>
    /// <returns>False (no candidate mapping) if any byte is not part of a valid pair.</returns>
    private static bool ScoreCp949(ReadOnlySpan<byte> name, ref int typical, ref int doubles)
    {
        int i = 0;
        while (i < name.Length)
        {
            byte lead = name[i];
            if (lead < 0x80)
            {
                i++;
                continue;
            }

            // CP949 leads are 0x81-0xFE; 0x80/0xFF are invalid.
            if (lead is < 0x81 or > 0xFE || i + 1 >= name.Length)
                return false;

            byte trail = name[i + 1];

            // CP949 trail is 0x41-0x5A / 0x61-0x7A / 0x81-0xFE; 0x5B-0x60 is a Windows-949 hole.
            bool trailOk = trail is (>= 0x41 and <= 0x5A) or (>= 0x61 and <= 0x7A) or (>= 0x81 and <= 0xFE);
            if (!trailOk)
                return false;

            // Every well-formed pair counts here and only some count as typical, so the ratio
            // stays within [0, 1].
            doubles++;

            // Typical: the KS X 1001 Hangul block (rows 0xB0-0xC8, trail 0xA1-0xFE).
            if (lead is >= 0xB0 and <= 0xC8 && trail is >= 0xA1 and <= 0xFE)
                typical++;

            i += 2;
        }

        return true;
    }

    /// <summary>
    /// Scores one name against Shift_JIS: a lead byte is 0x81-0x9F or 0xE0-0xFC with a trail 0x40-0x7E
    /// or 0x80-0xFC; a half-width-katakana byte (0xA1-0xDF) is the valid single-byte alternative to a
    /// pair; anything else invalidates the candidate.
    /// </summary>
    /// <returns>False (no candidate mapping) if any byte is not part of a valid pair.</returns>
    private static bool ScoreShiftJis(ReadOnlySpan<byte> name, ref int typical, ref int doubles)
    {
        int i = 0;
        while (i < name.Length)
        {
            byte lead = name[i];
            if (lead < 0x80)
            {
                i++;
                continue;
            }

            // Half-width-katakana block is valid as a single byte, no trail involved.
            if (lead is >= 0xA1 and <= 0xDF)
            {
                // Katakana bytes count as pairs but never as typical, so katakana-heavy names
                // lower the Shift_JIS ratio.
                doubles++;
                i++;
                continue;
            }

            // Shift_JIS double-byte space: leads 0x81-0x9F or 0xE0-0xFC. A byte outside that set is
            // structually not Shift_JIS, and a lead in the last position cannot form a pair.
            bool leadOk = lead is >= 0x81 and <= 0x9F or >= 0xE0 and <= 0xFC;
            if (!leadOk || i + 1 >= name.Length)
                return false;

            byte trail = name[i + 1];
            bool trailOk = trail is >= 0x40 and <= 0x7E or >= 0x80 and <= 0xFC;
            if (!trailOk)
                return false;

            doubles++;

            // Counts pairs whose lead is in the kana rows (0x82-0x83) or the kanji rows
            // (0x88-0x9F, 0xE0-0xEA).
            if (lead is >= 0x82 and <= 0x83 || lead is >= 0x88 and <= 0x9F || lead is >= 0xE0 and <= 0xEA)
                typical++;

            i += 2;
        }

        return true;
    }

    /// <summary>Per-candidate evidence: structural byte validity and its typicality ratio.</summary>
    /// <param name="IsValid">Whether every non-ASCII byte in the input is part of a valid pair for this code page.</param>
    /// <param name="Typicality">Typical-pair count over total-pair count, in <c>[0, 1]</c>; 0 when there are no pairs.</param>
    private readonly record struct CandidateScore(bool IsValid, double Typicality);

    /// <summary>The whole-input tally that drives the two-gate decision and the ratio.</summary>
    private readonly record struct Tally(int NonAsciiBytes, bool IsValidUtf8, CandidateScore Cp949, CandidateScore ShiftJis)
    {
        public static Tally Collect(IReadOnlyList<ReadOnlyMemory<byte>> nameBytes)
        {
            int nonAscii = 0;
            bool validUtf8 = true;
            bool cp949Valid = true;
            bool shiftJisValid = true;
            // Pair counts accumulate across all names, so long names weigh more in the ratio than
            // short ones.
            int cp949Typical = 0, cp949Doubles = 0, sjTypical = 0, sjDoubles = 0;

            for (int index = 0; index < nameBytes.Count; index++)
            {
                ReadOnlySpan<byte> name = nameBytes[index].Span;
                nonAscii += CountNonAscii(name);
                // &= evaluates both sides, so every name is scored even after a candidate fails. A
                // failed candidate's counts are never read, because ChooseLegacy uses the ratios
                // only when both candidates are valid.
                validUtf8 &= IsValidUtf8Sequence(name);
                cp949Valid &= ScoreCp949(name, ref cp949Typical, ref cp949Doubles);
                shiftJisValid &= ScoreShiftJis(name, ref sjTypical, ref sjDoubles);
            }

            return new Tally(
                nonAscii,
                validUtf8,
                new CandidateScore(cp949Valid, Ratio(cp949Typical, cp949Doubles)),
                new CandidateScore(shiftJisValid, Ratio(sjTypical, sjDoubles)));
        }

        /// <summary>
        /// Zero pairs give 0 instead of dividing by zero.
        /// </summary>
        private static double Ratio(int typical, int total) => total is 0 ? 0 : (double)typical / total;
    }
}
