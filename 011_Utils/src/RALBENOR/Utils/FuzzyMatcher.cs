/*
 * Scores how well a query matches a target string, case-sensitively, for ranking search results.
 * ScoreWithFallback first tries TryMatch, which walks the target once and greedily matches each
 * query character at its earliest position after the previous match. Each match earns bonuses for
 * consecutive hits, word starts and camelCase transitions, and skipped characters cost penalties.
 * If that finds no full subsequence, TryTypoScore compares the query by Levenshtein edit distance
 * against each separator-delimited word of the target. For queries of six characters or fewer, it
 * can also compare against the target's prefix. A subsequence hit scores at least 1, a typo hit
 * scores 1 to 3, and no match or an empty input scores 0.
 */
using System.Buffers;

namespace RALBENOR.Utils;

/// <summary>
/// Fuzzy string matcher using case-sensitive character subsequence matching.
/// Every character in the query must appear in the target in the same order.
/// Scores reward consecutive matches and word boundary alignment.
/// </summary>
public static class FuzzyMatcher
{
    /// <summary>Bonus for matching at a word boundary (MH, CT).</summary>
    private const int kWordBoundaryBonus = 15;

    /// <summary>Bonus for matching at the start of a word (WI from GraphWidget).</summary>
    private const int kWordStartBonus = 30;

    /// <summary>Bonus for camelCase transition (GW from GraphWidget).</summary>
    private const int kCamelCaseBonus = 30;

    /// <summary>Bonus for consecutive character matches.</summary>
    private const int kConsecutiveBonus = 15;

    /// <summary>Penalty per target character before the first match.</summary>
    private const int kGapPenalty = -5;

    /// <summary>Cap on the penalty for characters before the first match.</summary>
    private const int kLeadingGapPenalty = -15;

    /// <summary>Penalty for each unmatched target character.</summary>
    private const int kUnmatchedPenalty = -1;

    /// <summary>Largest length difference the fallback scorer still compares.</summary>
    private const int kTypoPenalty = 2;

    /// <summary>Base score for a typo-tolerant fallback match.</summary>
    private const int kSubsequenceBonus = 1;

    public static int ScoreWithFallback(ReadOnlySpan<char> query, ReadOnlySpan<char> target)
    {
        if (query.IsEmpty)
        {
            return 0;
        }
        if (target.IsEmpty)
        {
            return 0;
        }

        // A query longer than the target cannot be a subsequence of it, so only the typo scorer is
        // tried in that case.
        var result = query.Length <= target.Length
            ? TryMatch(query, target)
            : 0;

        if (result > 0)
        {
            return result;
        }

        return TryTypoScore(query, target);
    }

    private static int TryMatch(ReadOnlySpan<char> query, ReadOnlySpan<char> target)
    {
        var queryIdx = 0;
        var score = 0;
        var lastMatchIdx = -1;
        var firstMatch = true;

        // The loop stops as soon as the last query character matches, so target characters after
        // it are never penalised.
        for (var targetIdx = 0; targetIdx < target.Length && queryIdx < query.Length; targetIdx++)
        {
            if (query[queryIdx] != target[targetIdx])
            {
                // Only characters scanned before the final match cost a point, including those
                // before the first match, which are also charged the leading-gap cost.
                score += kUnmatchedPenalty;
                continue;
            }

            var matchScore = 0;

            if (firstMatch)
            {
                // Example: a first match at index 5 gives -25, which is capped at -15. A first
                // match at index 0 costs nothing and earns the 15-point boundary bonus instead.
                var gapCost = kGapPenalty * targetIdx;
                score += Math.Max(gapCost, kLeadingGapPenalty);

                if (targetIdx == 0)
                {
                    matchScore += kWordBoundaryBonus;
                }

                firstMatch = false;
            }

            if (lastMatchIdx >= 0)
            {
                if (targetIdx == lastMatchIdx + 1)
                {
                    matchScore += kConsecutiveBonus;
                }
            }

            // Worked example, "GW" against "GraphWidget". G at 0 scores 15+1=16, and r,a,p,h cost
            // 4 to give 12. W follows lowercase 'h', so it earns the camelCase 30 plus 1, for a
            // total of 43.
            if (targetIdx > 0)
            {
                var prev = target[targetIdx - 1];
                switch (prev)
                {
                    // A character right after a separator earns the word-start bonus. The
                    // camelCase check runs only when the previous character is not a separator.
                    case ' ':
                    case '-':
                    case '_':
                    case '/':
                        matchScore += kWordStartBonus;
                        break;
                    default:
                        if (char.IsLower(prev) && char.IsUpper(target[targetIdx]))
                        {
                            matchScore += kCamelCaseBonus;
                        }
                        break;
                }
            }

            // The +1 gives every matched character a base point on top of its bonuses.
            score += matchScore + 1;
            lastMatchIdx = targetIdx;
            queryIdx++;
        }

        // Some query characters were never found, so 0 is returned and ScoreWithFallback falls
        // back to typo scoring.
        if (queryIdx < query.Length)
        {
            return 0;
        }

        // Clamped to 1 so a complete match whose penalties outweigh its bonuses still counts as a
        // hit rather than falling through to the fallback.
        return Math.Max(score, 1);
    }

    private static int TryTypoScore(ReadOnlySpan<char> query, ReadOnlySpan<char> target)
    {
        var best = 0;
        var wordIdx = 0;

        // Runs to target.Length inclusive so the end of the string closes the last word. Runs of
        // consecutive separators produce empty slices, which are skipped while wordIdx still
        // advances.
        for (var i = 0; i <= target.Length; i++)
        {
            var isBoundary = i == target.Length
                || target[i] == ' '
                || target[i] == '-'
                || target[i] == '_'
                || target[i] == '/';

            if (isBoundary && i > wordIdx)
            {
                var word = target.Slice(wordIdx, i - wordIdx);
                var distance = LevenshteinDistance(query, word);
                if (distance <= 2)
                {
                    // A distance of 0, 1 or 2 maps to a score of 3, 2 or 1. Example: "Dimmre"
                    // fails TryMatch against "Dimmer", but its distance is 2, so it scores 1.
                    var score = kSubsequenceBonus + (2 - distance);
                    if (score > best)
                    {
                        best = score;
                    }
                }
                wordIdx = i + 1;
            }
            else if (isBoundary)
            {
                wordIdx = i + 1;
            }
        }

        if (query.Length <= 6 && best == 0)
        {
            // Used only when no word matched. It compares against the first query.Length+2
            // characters, or the whole target if it is shorter.
            var whole = target.Length > query.Length + 2
                ? target.Slice(0, query.Length + 2)
                : target;
            var distance = LevenshteinDistance(query, whole);
            if (distance <= 2)
            {
                best = kSubsequenceBonus + (2 - distance);
            }
        }

        return best;
    }

    private static int LevenshteinDistance(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
    {
        var lenA = a.Length;
        var lenB = b.Length;

        if (lenA == 0)
        {
            return lenB;
        }
        if (lenB == 0)
        {
            return lenA;
        }
        // The distance can never be less than the length difference, so the DP is skipped. The
        // value 3 returned here is always above the callers' limit of 2.
        if (Math.Abs(lenA - lenB) > kTypoPenalty)
        {
            return 3;
        }

        // A single DP row is used. The rented array may be longer than requested, so only the
        // first lenB+1 slots are sliced and used, and the array is returned to the pool in
        // finally.
        var dpBuffer = ArrayPool<int>.Shared.Rent(lenB + 1);
        var dp = dpBuffer.AsSpan(0, lenB + 1);

        try
        {
            for (var j = 0; j <= lenB; j++)
            {
                dp[j] = j;
            }

            for (var i = 1; i <= lenA; i++)
            {
                // prev holds the previous row's value at j-1, that is, the diagonal cell used for
                // substitution.
                var prev = dp[0];
                dp[0] = i;

                for (var j = 1; j <= lenB; j++)
                {
                    var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    var temp = dp[j];
                    dp[j] = Math.Min(
                        Math.Min(dp[j] + 1, dp[j - 1] + 1),
                        prev + cost);
                    prev = temp;
                }
            }

            return dp[lenB];
        }
        finally
        {
            ArrayPool<int>.Shared.Return(dpBuffer);
        }
    }
}
