/*
 * Wraps a multi-threaded search and a static evaluator as an Engine for the nine-tile board in
 * Board, where each tile is a three-by-three grid won by three in a line. ReceiveBoard parses a
 * text position into the board field and computes its Zobrist key. Search then builds one Search
 * object per thread on that board, waits for all of them, and reads the results from static fields
 * of the Search type before raising the engine's events. Evaluate scores a position with positive
 * values favouring White, combining threats inside each tile over the eight lines of tiles.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Isohelz3Data
{
    public class Isohelz3 : Engine
    {
        /// <summary>
        /// Holds the tasks started by Search, which waits on every task in this list.
        /// </summary>
        private List<Task> tasks;
        /// <summary>
        /// One Search per thread; Search replaces each entry with one built on the received board,
        /// and PrintDebugInformation reads the last entry's counters.
        /// </summary>
        private List<Search> search;

        /// <summary>
        /// Position set by ReceiveBoard and handed to every Search instance when a search starts.
        /// </summary>
        private Board board;

        private int numThreads;

        public Isohelz3(int numThreads) : base("Isohel z2")
        {
            this.numThreads = numThreads;

            // Runs before the loop below, which reads ZobristHashing.whiteToMove as each starting
            // key.
            ZobristHashing.Initialize();

            tasks = new List<Task>();
            search = new List<Search>();

            for (int i = 0; i < this.numThreads; ++i)
            {
                // Each starting board matches what Board.ResetBoard builds: no pieces, no won
                // tiles, a free first move (tile 9) and White to move.
                search.Add(new Search(new Board()
                {
                    pieces = new GameState[9, 9],
                    wonTile = new GameState[9],
                    wonGame = GameState.None,
                    currentTile = 9,
                    isPlayerWhite = true,
                    zobristKey = ZobristHashing.whiteToMove
                }));
            }
        }

        /// <summary>
        /// Won tiles count plus or minus 1000 and open tiles get a score from the threats inside
        /// them. Each line of three tiles adds a third of its tiles' summed score, and a tempo term
        /// for the side to move comes last.
        /// </summary>
        public static int Evaluate(Board board)
        {
            int boardScore = 0;

            // tileWon marks decided tiles (won or drawn), filledTile marks open tiles with no
            // usable line left, and tileIsWorthKeeping marks open tiles where both sides have a
            // counted double.
            int[] tileScore = new int[9];
            bool[] tileWon = new bool[9];
            bool[] filledTile = new bool[9];
            bool[] tileIsWorthKeeping = new bool[9];

            for (int tile = 0; tile < 9; tile++)
            {
                switch (board.wonTile[tile])
                {
                    case GameState.White:
                        tileScore[tile] = 1000;
                        tileWon[tile] = true;
                        break;
                    case GameState.Black:
                        tileScore[tile] = -1000;
                        tileWon[tile] = true;
                        break;
                    case GameState.Drawn:
                        tileWon[tile] = true;
                        break;
                }
            }

            for (int tile = 0; tile < 9; tile++)
            {
                if (!tileWon[tile])
                {
                    // Per cell of this tile, the sides that already have a counted double
                    // completed by that cell; flags are combined with |=, so a cell can carry
                    // both.
                    GameState[] wonTileInvolve = new GameState[9];

                    int forks = 0;
                    int whiteDoubles = 0;
                    int blackDoubles = 0;
                    int whiteTripPoints = 0;
                    int blackTripPoints = 0;

                    // Lines holding exactly one piece of one side, rechecked once every double in
                    // the tile is known.
                    List<int[]> doubleConfigs = new List<int[]>();

                    for (int config = 0; config < Board.WinningConfigurations.GetLength(0); config++)
                    {
                        GameState confGameState = GameState.None;

                        int white = 0;
                        int black = 0;

                        // Ends as the last empty cell of the line; when the line holds two pieces,
                        // it is the cell that completes it.
                        int weakPoint = -1;

                        for (int pos = 0; pos < Board.WinningConfigurations.GetLength(1); pos++)
                        {
                            if (wonTileInvolve[Board.WinningConfigurations[config, pos]] != GameState.None)
                            {
                                confGameState = wonTileInvolve[Board.WinningConfigurations[config, pos]];
                            }

                            switch (board.pieces[tile, Board.WinningConfigurations[config, pos]])
                            {
                                case GameState.None:
                                    weakPoint = Board.WinningConfigurations[config, pos];
                                    continue;
                                case GameState.White:
                                    white++;
                                    continue;
                                case GameState.Black:
                                    black++;
                                    continue;
                            }
                        }

                        // A line with no pieces is still open to both sides and counts as a fork.
                        if (white == 0 && black == 0)
                        {
                            forks++;
                            continue;
                        }

                        if (white > 0 && black > 0)
                            continue; //contested line

                        // Mixed lines were skipped above, so a line reaching here holds one side's
                        // pieces only, and at most one of the White and Black branches acts.
                        if (white == 1)
                        {
                            doubleConfigs.Add(new int[] { Board.WinningConfigurations[config, 0], Board.WinningConfigurations[config, 1], Board.WinningConfigurations[config, 2] });
                        }
                        else if (white == 2 && !confGameState.HasFlag(GameState.White))
                        {
                            whiteDoubles += 100;

                            wonTileInvolve[weakPoint] |= GameState.White;

                            continue;
                        }

                        if (black == 1)
                        {
                            doubleConfigs.Add(new int[] { Board.WinningConfigurations[config, 0], Board.WinningConfigurations[config, 1], Board.WinningConfigurations[config, 2] });
                        }
                        else if (black == 2 && !confGameState.HasFlag(GameState.Black))
                        {
                            blackDoubles += 100;

                            wonTileInvolve[weakPoint] |= GameState.Black;

                            continue;
                        }
                    }

                    //account for points for in triplets
                    //different to forks, even builds towards triplets, triplets give you ability to eat away the available cells in your opponent's direction whilst retaining option to win in specific cells
                    for (int config = 0; config < doubleConfigs.Count; config++)
                    {
                        GameState wonConfig = GameState.None;

                        int white = 0;
                        int black = 0;

                        for (int pos = 0; pos < 3; pos++)
                        {
                            // A line touching a cell flagged by a counted double is dropped; the
                            // break leaves wonConfig set, so the counts are not used.
                            if (wonTileInvolve[doubleConfigs[config][pos]] != GameState.None)
                            {
                                wonConfig = wonTileInvolve[doubleConfigs[config][pos]];
                                break; //game has been won within this area, the configurations are no longer valid
                            }

                            switch (board.pieces[tile, doubleConfigs[config][pos]])
                            {
                                case GameState.White:
                                    white++;
                                    continue;
                                case GameState.Black:
                                    black++;
                                    continue;
                            }
                        }

                        if (wonConfig == GameState.None)
                        {
                            //if one piece is placed, this means that the other two configurations are potential triplet points
                            if (white == 1)
                            {
                                whiteTripPoints += 10;
                            }
                            else if (black == 1)
                            {
                                blackTripPoints += 10;
                            }
                        }
                    }

                    //evaluate decisive tile
                    if (whiteDoubles > 0 && blackDoubles > 0)
                    {
                        // Both sides can finish this tile. Its score stays 0 and it feeds the line
                        // bonus below, and the continue also skips the decay step.
                        tileIsWorthKeeping[tile] = true;

                        continue;
                    }
                    else if (whiteTripPoints == 0 &&
                        whiteDoubles == 0 &&
                        blackTripPoints == 0 &&
                        blackDoubles == 0 &&
                        forks == 0)
                    {
                        // No empty, single-piece or two-piece line is left for either side, so
                        // every line of tiles through this one scores 0 below.
                        filledTile[tile] = true;
                        continue;
                    }
                    else
                    {
                        if (whiteDoubles > 0)
                        {
                            // With whiteDoubles 100, whiteTripPoints 20 and blackTripPoints 10:
                            // 100 + 400 / 100 * 20 - 100 / 50 * 10 = 100 + 80 - 20 = 160.
                            tileScore[tile] = whiteDoubles + ((500 - whiteDoubles) / 100 * whiteTripPoints) - (whiteDoubles / 50 * blackTripPoints);
                        }
                        else if (blackDoubles > 0)
                        {
                            // The same formula with colours swapped and the result negated, so
                            // Black's threats give a negative score.
                            tileScore[tile] = -(blackDoubles + (500 - blackDoubles) / 100 * blackTripPoints - blackDoubles / 50 * whiteTripPoints);
                        }
                        else
                        {
                            // With no doubles, each single-piece line weighs 50 for its side.
                            tileScore[tile] = 5 * whiteTripPoints - 5 * blackTripPoints;
                        }
                        // Logs the counters and prints the board when the score before the fork
                        // bonus is exactly 600.
                        if (tileScore[tile] == 600)
                        {
                            Debug.Log(whiteTripPoints + " " + whiteDoubles + " " + blackTripPoints + " " + blackDoubles + " " + forks + " " + tile);
                            board.Print();
                        }

                        // The bonus takes the side of the score and grows as its size nears 600,
                        // where the divisor would be zero.
                        tileScore[tile] += System.Math.Sign(tileScore[tile]) * forks * 10000 / (600 - System.Math.Abs(tileScore[tile])); //creates a 10k bonus to fork the game once, reaching the next max value of a single tile winning, this value decays;
                    }

                    // The cell whose index equals the tile's index sends the next player back into
                    // this tile, since Board.MakeMove sets currentTile to the move's cell. While
                    // that cell is empty, the score loses its square over 1200. Continuing the
                    // example with one fork: 160 + 10000 / 440 = 182, then 182 - 33124 / 1200 =
                    // 155.
                    if (board.pieces[tile, tile] == GameState.None)
                    {
                        tileScore[tile] = tileScore[tile] - (System.Math.Sign(tileScore[tile]) * tileScore[tile] * tileScore[tile] / 1200); //decays from 600 to 300, harsh punishment but enough to negate useless sending
                    }
                }
            }

            for (int config = 0; config < Board.WinningConfigurations.GetLength(0); config++)
            {
                // A drawn or filled tile anywhere in the line breaks out with the sum at 0, so the
                // line adds nothing.
                int configTileScore = 0;

                int tilesWorthKeeping = 0;

                bool configDecisiveWhite = false;
                bool configDecisiveBlack = false;

                for (int tile = 0; tile < 3; tile++)
                {
                    if (board.wonTile[Board.WinningConfigurations[config, tile]] == GameState.Drawn ||
                        filledTile[Board.WinningConfigurations[config, tile]])
                    {
                        configTileScore = 0;
                        break;
                    }

                    //only one decisive per config
                    if (tileScore[Board.WinningConfigurations[config, tile]] >= 600)
                    {
                        // Every won tile, at plus or minus 1000, and any open tile scoring 600 or
                        // more count as decisive.
                        configDecisiveWhite = true;
                    }
                    else if (tileScore[Board.WinningConfigurations[config, tile]] <= -600)
                    {
                        configDecisiveBlack = true;
                    }

                    if (tileIsWorthKeeping[Board.WinningConfigurations[config, tile]])
                    {
                        tilesWorthKeeping++;
                    }

                    configTileScore += tileScore[Board.WinningConfigurations[config, tile]];
                }

                // A line with decisive tiles for both sides is skipped; the later lines still count.
                if (configDecisiveWhite & configDecisiveBlack)
                    continue;

                if (tilesWorthKeeping > 0)
                {
                    // Each tile worth keeping adds a quarter of the line's sum. With a sum of 1200
                    // and one such tile, 1200 / 2000 * 500 = 300, giving 1500, which adds 500
                    // after the division by three.
                    configTileScore += ((int)((float)configTileScore / 2000 * 500) * tilesWorthKeeping);
                }

                configTileScore /= 3;

                boardScore += configTileScore;
            }

            //tempo of moves
            if (board.currentTile == 9) //tempo of free moves
            {
                // A free move moves the score by half its size, up when White is to move, down
                // when Black is.
                boardScore += System.Math.Abs(boardScore) * ((board.isPlayerWhite) ? 1 : -1) / 2;
            }
            else if (tileWon[board.currentTile] && System.Math.Sign(tileScore[board.currentTile]) == ((board.isPlayerWhite) ? 1 : -1)) //tempo of free tile advantage, target exists so can be sent to / from
            {
                // Reached when the target tile is decided and its score's sign matches the side to
                // move. A drawn tile scores 0, never matches, and falls through to the empty-cell
                // term.
                boardScore += tileScore[board.currentTile] / 10;
            }
            else //tempo of sent moves, assume 50cp per cell in a tile, average of 1 tile in 6 triplets
            {
                int emptyCells = 0;

                for (int i = 0; i < 9; i++)
                {
                    if (board.pieces[board.currentTile, i] == GameState.None)
                        emptyCells++;
                }

                // For example, four empty cells with Black to move subtract 200.
                boardScore += ((board.isPlayerWhite) ? 1 : -1) * 50 * emptyCells;
            }

            return boardScore;
        }

        /// <summary>
        /// Keeps this engine's own elapsed time while taking the other counters from the last
        /// Search instance; the result is empty unless debugLog is set.
        /// </summary>
        public override string PrintDebugInformation()
        {
            string text = "";

            float time = debug.time;
            debug = search[search.Count - 1].debug;
            debug.time = time;

            // Search is qualified by namespace because inside this class the bare name means the
            // Search method. bestMove is static, shared by all Search instances.
            if (debugLog)
                text += "Best Move: " + Isohelz3Data.Search.bestMove.GetTile().ToString() + " " + Isohelz3Data.Search.bestMove.GetCell().ToString() +
                    "\nNodes: " + debug.nodes.ToString() + "; Q Nodes: " + debug.qNodes.ToString() + "; Null Nodes: " + debug.nullNodes.ToString() +
                    "\nDeferred Moves: " + debug.deffered.ToString() +
                    "\nBranches Cut: " + debug.cutOffs.ToString() +
                    "\nTranspositions: " + debug.transpositions.ToString() +
                    "\nTime Elapsed: " + debug.time.ToString() + "s";

            return text;
        }

        /// <summary>
        /// Expects three space-separated fields: 81 digits giving each cell's GameState in reading
        /// order across the whole grid, the side to move where 'w' means White and anything else
        /// Black, and one digit for currentTile, with 9 meaning any tile.
        /// </summary>
        public override void ReceiveBoard(string fen)
        {
            board = new Board
            {
                pieces = new GameState[9, 9],
                wonTile = new GameState[9],
                wonGame = GameState.None,
                isPlayerWhite = true,
                zobristKey = 0,
            };

            string[] splitFen = fen.Split(' ');

            int pos = 0;

            for (int i = 0; i < 9; i++)
            {
                for (int j = 0; j < 9; j++)
                {
                    // Row i and column j of the full grid map to a tile and a cell; i = 1, j = 4
                    // is the character at pos 13 and lands in tile 1, cell 4.
                    board.pieces[(i / 3) * 3 + j / 3, (i % 3) * 3 + j % 3] = (GameState)(splitFen[0][pos] - '0');
                    pos++;
                }
            }

            for(int i = 0; i < 9; i++)
            {
                // Marks won and drawn tiles from the placed pieces; the key changes made here
                // start from 0 and are overwritten below.
                board.IsTileFull(i);
            }

            board.UpdateWonGame();

            board.isPlayerWhite = (splitFen[1][0] == 'w');

            board.currentTile = (splitFen[2][0] - '0');

            // Computed last, once pieces, won tiles, side to move and current tile are all set.
            board.zobristKey = ZobristHashing.CalculateZobristKey(board);
        }

        public override int Search(int depth)
        {
            for (int i = 0; i < numThreads; ++i)
            {
                // Copies the loop counter so each closure reads its own index instead of the
                // single shared i.
                int index = i;
                // Each Search receives a copy of the board struct, whose arrays are the same ones
                // this engine holds.
                search[index] = new Search(board);

                tasks.Add(Task.Factory.StartNew(() =>
                {
                    return search[index].StartSearch(depth);
                }));
            }

            // Blocks until every task in the list finishes; results are then read from static
            // fields of the Search type, not from the instances.
            Task.WaitAll(tasks.ToArray());

            evaluation = Isohelz3Data.Search.bestEval;
            // Flips the sign when Black is to move in the searched position.
            evaluation *= board.isPlayerWhite ? 1 : -1;

            maxPly = Isohelz3Data.Search.maxPly;

            //set best move and best evaluation to the arrows here

            onEvaluationChanged?.Invoke(evaluation);
            // Converts to the Engine's own Move type, which carries only tile and cell.
            onBestMoveChanged?.Invoke(new Engine.Move(Isohelz3Data.Search.bestMove.GetTile(), Isohelz3Data.Search.bestMove.GetCell()));
            onEngineLinesChanged?.Invoke(Isohelz3Data.Search.engineLine);

            onFinishedSearch?.Invoke();

            return evaluation;
        }
    }
}
