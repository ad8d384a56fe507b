/*
 * Builds spoken rank summaries from the season's league config. Status reads the account's total
 * EXP from the client SDK, while StatusFor takes EXP and Elo from the caller. Both look up the
 * league and rank for that EXP, localize their names, and join them with the points into one
 * comma-separated string. A missing config or any exception yields null, so callers can fall back
 * to other text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PokemonTCGLiveAccessibility.Util
{
    // Rank, League and the EXP countdown to the next Rank from the loaded Rank Progression config
    // and the account's points.
    internal static class RankReader
    {
        public static string Status()
        {
            try
            {
                var cfg = HUBLeagueTowerController.seasonConfigContent?.leagueConfigContent;
                // No season config loaded means no rank data, so null is returned rather than a
                // partial string.
                if (cfg == null) return null;
                uint exp = RainierClientSDK.source.SeasonRank.SeasonRank.exp;
                var league = cfg.GetLeagueDataByEXP(exp);
                var rank = cfg.GetRankByEXP(exp);
                string leagueName = Loc(league?.leagueName);
                string rankName = Loc(rank?.rankName);

                var parts = new List<string>(2);
                if (!string.IsNullOrWhiteSpace(leagueName)) parts.Add(leagueName);
                // The rank name is skipped when it equals the league name, so it isn't read twice.
                // With neither name, the text starts with "Rank".
                if (!string.IsNullOrWhiteSpace(rankName) && rankName != leagueName) parts.Add(rankName);
                var sb = new StringBuilder(parts.Count > 0 ? string.Join(", ", parts) : "Rank");

                // SeasonRank.exp is the total; rank band boundaries are totals, so subtract directly.
                sb.Append($", {exp} {(exp == 1 ? "rank point" : "rank points")}");
                // Example: exp 1250 and expLimit 1500 add "250 points to next rank". At or past
                // the limit nothing is added, which also keeps the uint subtraction from wrapping.
                if (rank != null && rank.expLimit > exp)
                {
                    uint toNext = rank.expLimit - exp;
                    sb.Append($", {toNext} {(toNext == 1 ? "point" : "points")} to next rank");
                }
                return sb.ToString();
            }
            catch { return null; }
        }

        // Tower player section: EXP, or Competitive Elo once in the top league.
        public static string StatusFor(uint exp, uint competitiveElo)
        {
            try
            {
                var cfg = HUBLeagueTowerController.seasonConfigContent?.leagueConfigContent;
                if (cfg == null) return null;
                var league = cfg.GetLeagueDataByEXP(exp);
                var rank = cfg.GetRankByEXP(exp);
                string leagueName = Loc(league?.leagueName);
                string rankName = Loc(rank?.rankName);

                // The top league is the last entry in leagueData. Matching by leagueName as well
                // catches a different object that carries the same name.
                var last = cfg.leagueData != null && cfg.leagueData.Count > 0
                    ? cfg.leagueData[cfg.leagueData.Count - 1] : null;
                var top = last != null && league != null
                    && (league == last || league.leagueName == last.leagueName);

                var parts = new List<string>(2);
                if (!string.IsNullOrWhiteSpace(leagueName)) parts.Add(leagueName);
                if (!string.IsNullOrWhiteSpace(rankName) && rankName != leagueName) parts.Add(rankName);
                var sb = new StringBuilder(parts.Count > 0 ? string.Join(", ", parts) : "Rank");

                // In the top league Elo replaces EXP, and no points-to-next part is added in this
                // method.
                if (top) sb.Append($", {competitiveElo} Elo");
                else sb.Append($", {exp} {(exp == 1 ? "rank point" : "rank points")}");
                return sb.ToString();
            }
            catch { return null; }
        }

        private static string Loc(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            try
            {
                var s = TPCI.Localization.LocalizationManager.Instance?.GetString(id);
                // Text containing "(Missing)" is treated as unresolved, so null comes back instead
                // of a placeholder.
                if (!string.IsNullOrWhiteSpace(s) && !s.Contains("(Missing)")) return s;
            }
            catch { }
            return null;
        }
    }
}
