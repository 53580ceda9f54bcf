using System;
using System.Diagnostics;

/// <summary>
/// Base of a search engine as the game sees it: it takes a position, searches it and reports the
/// result through the callbacks.
/// </summary>
public abstract class Engine
{
    //counters of one search, and the seconds it took
    public struct DebugData
    {
        public float time;

        public int nodes;
        public int qNodes;
        public int nullNodes;
        public int deffered;
        public int cutOffs;
        public int transpositions;
    }

    //a move as the game places it on the board
    public struct Move
    {
        public int tile;
        public int cell;

        public Move(int tile, int cell)
        {
            this.tile = tile;
            this.cell = cell;
        }
    }

    public string name;

    public DebugData debug;
    public bool debugLog;

    //evaluation from White's side
    public int evaluation;
    public int maxPly;

    public Action<int> onEvaluationChanged;
    public Action<Move> onBestMoveChanged;
    public Action<string> onEngineLinesChanged;
    public Action onFinishedSearch;

    public Engine(string name)
    {
        this.name = name;
    }

    public abstract string PrintDebugInformation();

    public abstract void ReceiveBoard(string fen);

    public abstract int Search(int depth);

    /// <summary>
    /// Runs Search with a stopwatch, keeping the seconds in debug.time for PrintDebugInformation.
    /// </summary>
    public int TimedSearch(int depth)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();

        int result = Search(depth);

        debug.time = (float)stopwatch.Elapsed.TotalSeconds;

        return result;
    }
}
