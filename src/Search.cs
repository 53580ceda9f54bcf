using System.Collections.Generic;

namespace Isohelz3Data
{
    /// <summary>
    /// One thread's search: iterative deepening of a negamax alpha-beta principal variation search
    /// on its own clone of the position, from the side to move's point of view. All threads share
    /// the transposition table and the statics that hold the deepest finished result.
    /// </summary>
    public class Search
    {
        //beyond any value of Isohelz3.Evaluate; a nearer win scores higher
        private const int WinScore = 1000000000;
        private const int Infinity = WinScore + 1;
        //scores beyond this are wins, stored in the table as their distance from the node
        private const int WinBound = WinScore - 1000;

        //81 cells, so no line is longer than 81 moves
        private const int MaxPly = 82;

        private const int TableSize = 1 << 20;
        private const int SearchingSize = 1 << 15;
        //moves another thread is searching are put off only from this depth up
        private const int DeferDepth = 2;

        private const int Exact = 0;
        private const int LowerBound = 1;
        private const int UpperBound = 2;

        //the deepest finished result of the current search, shared by all threads
        public static Move bestMove;
        public static int bestEval;
        public static int maxPly;
        public static string engineLine;

        private static readonly object resultLock = new object();
        private static int resultDepth;
        //the pieces array of the position the statics describe, shared by all threads of its search
        private static GameState[,] resultPosition;

        private static readonly TableEntry[] table = new TableEntry[TableSize];
        //keys of the (node, move) pairs that some thread is searching right now
        private static readonly ulong[] searching = new ulong[SearchingSize];

        public Engine.DebugData debug;

        private Board board;
        private GameState[,] position;
        private List<Move> rootMoves;
        private int selDepth;

        private Move[,] pvTable = new Move[MaxPly, MaxPly];
        private int[] pvLength = new int[MaxPly];

        //an entry is replaced whole, so a thread never reads half of one
        private class TableEntry
        {
            public ulong key;
            public int depth;
            public int score;
            public int bound;
            public Move bestMove;
        }

        public Search(Board board)
        {
            this.board = board.Clone();
            position = board.pieces;
        }

        /// <summary>
        /// Searches depth 1 to depth, publishing each finished iteration; returns the last
        /// evaluation, for the side to move.
        /// </summary>
        public int StartSearch(int depth)
        {
            lock (resultLock)
            {
                // The threads of one search share its position and depth, so a search of another
                // position, or a shallower one, clears what an earlier search reported.
                if (position != resultPosition || depth < resultDepth)
                {
                    resultPosition = position;
                    bestMove = new Move { value = Move.InvalidMoveValue };
                    bestEval = 0;
                    maxPly = 0;
                    engineLine = "";
                    resultDepth = 0;
                }
            }

            rootMoves = new List<Move>();

            // UnmakeMove clears the game result, so no move is tried on a decided game; a move
            // leading to the position of a kept move under a rotation or a reflection is skipped.
            if (board.wonGame == GameState.None)
                foreach (Move move in GenerateMoves())
                    if (!rootMoves.Exists(kept => board.CompareMove(kept, move)))
                        rootMoves.Add(move);

            int eval = 0;

            for (int iteration = 1; iteration <= depth; iteration++)
            {
                eval = Negamax(iteration, 0, -Infinity, Infinity);
                Publish(iteration, eval);
            }

            return eval;
        }

        private int Negamax(int depth, int ply, int alpha, int beta)
        {
            pvLength[ply] = ply;
            if (ply > selDepth)
                selDepth = ply;

            if (depth == 0)
                debug.qNodes++;
            else
                debug.nodes++;

            if (board.wonGame != GameState.None)
                return GameScore(ply);

            if (depth == 0)
                return Quiescence(ply, alpha, beta);

            ulong key = board.zobristKey;
            TableEntry entry = table[key & (TableSize - 1)];
            Move tableMove = new Move { value = Move.InvalidMoveValue };

            if (entry != null && entry.key == key)
            {
                tableMove = entry.bestMove;

                // Only zero-width windows take a stored score, so the principal line stays whole.
                int score = FromTable(entry.score, ply);
                if (ply > 0 && beta - alpha == 1 && entry.depth >= depth &&
                    (entry.bound == Exact || (entry.bound == LowerBound && score >= beta) || (entry.bound == UpperBound && score <= alpha)))
                {
                    debug.transpositions++;
                    return score;
                }
            }

            List<Move> moves = ply == 0 ? rootMoves : GenerateMoves();
            if (moves.Count == 0)
                return 0;

            //the table's best move is tried first
            int tableIndex = moves.FindIndex(move => move.value == tableMove.value);
            if (tableIndex > 0)
            {
                moves.RemoveAt(tableIndex);
                moves.Insert(0, tableMove);
            }

            int alphaStart = alpha;
            int best = -Infinity;
            Move bestHere = moves[0];
            List<Move> deferred = new List<Move>();

            // Deferred moves are appended to the pass and searched after the rest.
            for (int i = 0; i < moves.Count + deferred.Count; i++)
            {
                Move move = i < moves.Count ? moves[i] : deferred[i - moves.Count];
                ulong moveKey = key ^ ((ulong)(move.value + 1) * 0x9E3779B97F4A7C15UL);
                int slot = (int)(moveKey & (SearchingSize - 1));

                if (i > 0 && i < moves.Count && depth >= DeferDepth && searching[slot] == moveKey)
                {
                    deferred.Add(move);
                    debug.deffered++;
                    continue;
                }

                if (depth >= DeferDepth)
                    searching[slot] = moveKey;

                board.MakeMove(move);

                int score;
                if (i == 0)
                {
                    score = -Negamax(depth - 1, ply + 1, -beta, -alpha);
                }
                else
                {
                    debug.nullNodes++;
                    score = -Negamax(depth - 1, ply + 1, -alpha - 1, -alpha);
                    if (score > alpha && score < beta)
                        score = -Negamax(depth - 1, ply + 1, -beta, -alpha);
                }

                board.UnmakeMove(move);

                if (searching[slot] == moveKey)
                    searching[slot] = 0;

                if (score > best)
                {
                    best = score;
                    bestHere = move;
                }

                if (score > alpha)
                {
                    alpha = score;

                    pvTable[ply, ply] = move;
                    for (int next = ply + 1; next < pvLength[ply + 1]; next++)
                        pvTable[ply, next] = pvTable[ply + 1, next];
                    pvLength[ply] = pvLength[ply + 1];
                }

                if (alpha >= beta)
                {
                    debug.cutOffs++;
                    break;
                }
            }

            int bound = best >= beta ? LowerBound : best > alphaStart ? Exact : UpperBound;
            table[key & (TableSize - 1)] = new TableEntry { key = key, depth = depth, score = ToTable(best, ply), bound = bound, bestMove = bestHere };

            return best;
        }

        /// <summary>
        /// Stands pat on Evaluate at the horizon, then searches only the moves that win their tile.
        /// </summary>
        private int Quiescence(int ply, int alpha, int beta)
        {
            List<Move> moves = GenerateMoves();
            if (moves.Count == 0)
                return 0;

            //Evaluate is White's point of view
            int standPat = Isohelz3.Evaluate(board) * (board.isPlayerWhite ? 1 : -1);
            if (standPat >= beta)
                return standPat;
            if (standPat > alpha)
                alpha = standPat;

            GameState mover = board.isPlayerWhite ? GameState.White : GameState.Black;

            foreach (Move move in moves)
            {
                board.MakeMove(move);
                int score = board.wonTile[move.GetTile()] == mover ? -Negamax(0, ply + 1, -beta, -alpha) : alpha;
                board.UnmakeMove(move);

                if (score >= beta)
                    return score;
                if (score > alpha)
                    alpha = score;
            }

            return alpha;
        }

        //the empty cells of the current tile, or of every undecided tile on a free move
        private List<Move> GenerateMoves()
        {
            List<Move> moves = new List<Move>();
            bool freeMove = board.currentTile == 9;

            for (int tile = 0; tile < 9; tile++)
            {
                if (freeMove ? board.wonTile[tile] != GameState.None : tile != board.currentTile)
                    continue;

                for (int cell = 0; cell < 9; cell++)
                {
                    if (board.pieces[tile, cell] == GameState.None)
                        moves.Add(new Move(tile, cell, freeMove));
                }
            }

            return moves;
        }

        //score of a decided game for the side to move
        private int GameScore(int ply)
        {
            if (board.wonGame == GameState.Drawn)
                return 0;

            return board.wonGame == (board.isPlayerWhite ? GameState.White : GameState.Black) ? WinScore - ply : ply - WinScore;
        }

        private static int ToTable(int score, int ply)
        {
            return score > WinBound ? score + ply : score < -WinBound ? score - ply : score;
        }

        private static int FromTable(int score, int ply)
        {
            return score > WinBound ? score - ply : score < -WinBound ? score + ply : score;
        }

        //the deepest finished iteration of any thread goes into the statics
        private void Publish(int depth, int eval)
        {
            lock (resultLock)
            {
                if (depth <= resultDepth)
                    return;

                resultDepth = depth;
                bestEval = eval;
                bestMove = pvLength[0] > 0 ? pvTable[0, 0] : new Move { value = Move.InvalidMoveValue };
                maxPly = selDepth;

                List<string> line = new List<string>();
                for (int ply = 0; ply < pvLength[0]; ply++)
                    line.Add(pvTable[0, ply].GetTile() + " " + pvTable[0, ply].GetCell());
                engineLine = string.Join(", ", line);
            }
        }
    }
}
