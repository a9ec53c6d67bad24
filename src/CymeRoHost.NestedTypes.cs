/*
 * Holds the nested data types the host uses: the winner of a connect race, the current connect
 * stage, per-symbol trade data, the result of sizing a pair's second leg, and price bar series.
 * SymbolTradeInfo.Create derives the dollar-per-lot fields, and PairVolumeCalc carries the
 * SymbolTradeInfo for both legs.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

internal sealed partial class CymeRoHost
{

    private sealed record Mt5RaceWinner(object Api, string Host, int Port);
    /// <summary>
    /// The API object is typed as object, so callers must cast it to use it.
    /// </summary>
    private sealed record Mt4RaceWinner(object Api, string Host, int Port);
    /// <summary>A queued command line; Type is the routing type, which may differ from the line's own.</summary>
    private sealed record AsyncJob(string Line, string? RequestId, string Type);
    /// <summary>Address is "host:port"; PingMs is -1 when the endpoint did not answer.</summary>
    private sealed record ProbedEndpoint(string Address, string Host, int Port, int PingMs);
    private sealed class AccountLane
    {
        public readonly ConcurrentQueue<AsyncJob> Rt = new();
        public readonly ConcurrentQueue<AsyncJob> Data = new();
        public readonly AutoResetEvent Signal = new(false);
        public volatile bool Stopped;
        public int ThreadStarted;
    }
    private sealed class PushState
    {
        public long LastReadMs;
        public long LastPushMs;
        public double LastBid;
        public double LastAsk;
    }
    private sealed class ConnectStageBox
    {
        public string Stage = "start";

        /// <summary>
        /// Null, empty or whitespace stages are ignored, so Stage always keeps the last real stage.
        /// It stays "start" if no real stage has been set.
        /// </summary>
        public void SetStage(string stage)
        {
            if (!string.IsNullOrWhiteSpace(stage))
                Stage = stage;
        }
    }
    private sealed record PairVolumeCalc(
        double VolumeB,
        bool DollarNeutral,
        double RawVolumeB,
        bool ClampedToMin,
        bool ClampedToMax,
        double? RecommendedVolumeA,
        double HedgeBalancePct,
        double? SpreadSensitivityPct,
        SymbolTradeInfo? InfoA,
        SymbolTradeInfo? InfoB);

    private sealed record SymbolTradeInfo(
        string Symbol,
        double TickValue,
        double TickSize,
        double VolumeStep,
        double VolumeMin,
        double? ContractSize,
        string TickSource,
        double DollarPerLot,
        string DplSource,
        double? DplTick,
        double? DplContract,
        bool TickContractMismatch)
    {
        public static SymbolTradeInfo Create(string symbol,
            double tickValue,
            double tickSize,
            double volumeStep,
            double volumeMin,
            double? contractSize,
            string tickSource,
            int? digits = null)
        {
            // ResolveDollarPerLot works from the tick value, tick size, contract size and optional
            // digits. Its five results fill the derived fields, so building the record through
            // Create keeps them consistent with the inputs.
            var (dpl, src, dplTick, dplContract, mismatch) =
                ResolveDollarPerLot(symbol, tickValue, tickSize, contractSize, digits);
            return new SymbolTradeInfo(
                symbol, tickValue, tickSize, volumeStep, volumeMin, contractSize,
                tickSource, dpl, src, dplTick, dplContract, mismatch);
        }
    }
    private sealed class BarSeries
    {
        /// <summary>
        /// With init, each list can only be replaced during construction, but its items can still
        /// be changed later.
        /// </summary>
        public List<double> Opens { get; init; } = new();
        public List<double> Highs { get; init; } = new();
        public List<double> Lows { get; init; } = new();
        public List<double> Closes { get; init; } = new();
        public List<long> Times { get; init; } = new();
    }
}
