using Sollato.Core.Models;

namespace Sollato.Core.Search;

public readonly record struct SemanticRelevanceThresholds(float Floor, int MaxResults);

/// <summary>
/// Filters a fixed pool of semantic candidates by relevance level and trims
/// the result set at the largest natural drop (knee) in the score distribution.
/// </summary>
public static class SemanticResultRanker
{
    /// <summary>
    /// A gap must be at least this many times the average gap to count as a knee.
    /// </summary>
    private const float MinDropSignificanceRatio = 2.0f;

    public static SemanticRelevanceThresholds ResolveThresholds(SemanticRelevanceLevel level)
    {
        return level switch
        {
            SemanticRelevanceLevel.Strict => new SemanticRelevanceThresholds(Floor: 0.45f, MaxResults: 10),
            SemanticRelevanceLevel.Loose => new SemanticRelevanceThresholds(Floor: 0.25f, MaxResults: 30),
            _ => new SemanticRelevanceThresholds(Floor: 0.35f, MaxResults: 20),
        };
    }

    /// <summary>
    /// Returns how many leading entries (in a descending score list) should be
    /// returned after applying the given thresholds.
    /// </summary>
    public static int DetermineCutoffCount(IReadOnlyList<float> descendingScores, SemanticRelevanceThresholds thresholds)
    {
        if (descendingScores.Count == 0)
        {
            return 0;
        }

        var floorCount = 0;
        // Counts the leading run of scores at or above the floor; the list must already be sorted
        // descending, or a low score early hides higher ones after it.
        while (floorCount < descendingScores.Count && descendingScores[floorCount] >= thresholds.Floor)
        {
            floorCount++;
        }

        if (floorCount == 0)
        {
            return 0;
        }

        var maxCount = Math.Min(floorCount, thresholds.MaxResults);
        if (maxCount <= 1)
        {
            return maxCount;
        }

        // Finds the largest gap between neighbours within the first maxCount scores; ties keep the
        // earliest gap.
        var largestDropIndex = 0;
        var largestDrop = -1f;
        for (var i = 0; i < maxCount - 1; i++)
        {
            var drop = descendingScores[i] - descendingScores[i + 1];
            if (drop > largestDrop)
            {
                largestDrop = drop;
                largestDropIndex = i;
            }
        }

        // Worked example: scores 0.9, 0.85, 0.5, 0.45 give span 0.45 and average drop 0.15; the
        // 0.35 drop is at least twice that, so two results are kept.
        var candidateSpan = descendingScores[0] - descendingScores[maxCount - 1];
        var averageDrop = candidateSpan / (maxCount - 1);
        // Equal scores give an average drop of zero, so no knee is claimed and all maxCount
        // entries are returned.
        var isMeaningfulDrop = averageDrop > 0 && largestDrop >= averageDrop * MinDropSignificanceRatio;
        return isMeaningfulDrop ? largestDropIndex + 1 : maxCount;
    }
}
