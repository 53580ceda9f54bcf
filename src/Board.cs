using UnityEngine;

namespace Isohelz3Data
{
    /// <summary>
    /// Position of the nested game: nine tiles of nine cells each, with per-tile results, the game
    /// result, the side to move and an incrementally kept Zobrist key that MakeMove and UnmakeMove
    /// must keep in step.
    /// </summary>
    public struct Board
    {
        //static data to hold configurations on winning a tile
        public static readonly byte[,] WinningConfigurations = new byte[8, 3] { { 0, 1, 2 }, { 0, 3, 6 }, { 0, 4, 8 }, { 1, 4, 7 }, { 2, 4, 6 }, { 2, 5, 8 }, { 3, 4, 5 }, { 6, 7, 8 } };

        //board contains the information of pieces with a 9*9 grid
        //the first axis is the tile and second axis the cell
        public GameState[,] pieces;

        //hold the data of all the won tiles
        public GameState[] wonTile;

        //hold the data of the won tiles of the game
        public GameState wonGame;

        /// <summary>
        /// Tile the next move must be played in, 0 to 8, or 9 when any open tile may be chosen; it
        /// also indexes ZobristHashing.currentTile, so it must stay within 0 to 9.
        /// </summary>
        public int currentTile;

        //boolean for checking which player's turn it is currently
        public bool isPlayerWhite;

        /// <summary>
        /// XOR of the hash terms for side to move, current tile, live pieces and decided tiles;
        /// pieces of a won tile are removed from the key, so two positions differing only inside a
        /// won tile hash alike.
        /// </summary>
        public ulong zobristKey;

        /// <summary>
        /// reset the board to a fresh start by making whole the pieces array None
        /// </summary>
        /// <returns></returns>
        public Board ResetBoard()
        {
            // The first move is free (currentTile 9, whose key term is zero), so the key starts with
            // only the side-to-move term.
            Board board = new Board(); //initiate board

            board.pieces = new GameState[9, 9]; //create a blank 9 by 9 array, default initialises to None
            board.wonTile = new GameState[9];
            board.wonGame = GameState.None;

            board.currentTile = 9;
            board.isPlayerWhite = true;

            //initialise zobrist key
            board.zobristKey = ZobristHashing.whiteToMove;

            return board; //return fresh start board
        }

        /// <summary>
        /// Update the won tile based on current game state
        /// </summary>
        /// <param name="tile">the tile to update</param>
        /// <returns>the tile status</returns>
        public GameState UpdateWonTile(int tile)
        {
            // Tries the eight lines of a tile and returns the first owner of a full line, or None;
            // on a win the key drops the tile's piece terms and adds the tile result term.
            for (int i = 0; i < WinningConfigurations.GetLength(0); i++)
            {
                GameState[] tiles = new GameState[3];

                for (int j = 0; j < WinningConfigurations.GetLength(1); j++)
                {
                    //get the 3 row, column or diagonal of the game
                    tiles[j] = pieces[tile, WinningConfigurations[i, j]];
                    // Stops at the first empty cell or a change of owner, so only three equal
                    // non-empty cells reach the j == 2 check.
                    if (tiles[j] == GameState.None || (j > 0 && tiles[j] != tiles[j - 1])) //check if there is nothing there or the past is different to the current
                        break; //stop checking
                    //if checked all three and they are the same then game won

                    if (j == 2 && tiles[j] == tiles[0])
                    {
                        wonTile[tile] = tiles[0];

                        //RemovePieces
                        for (int k = 0; k < 9; k++)
                        {
                            if (pieces[tile, k] == GameState.None) continue;
                            // The piece colour enum is offset by one to index pieceArray, which is
                            // why empty cells are skipped first.
                            zobristKey ^= ZobristHashing.pieceArray[(int)pieces[tile, k] - 1, tile * 9 + k];
                        }

                        //Update Tile
                        zobristKey ^= ZobristHashing.tileArray[(int)wonTile[tile], tile];

                        return tiles[0];
                    }
                }
            }
            return GameState.None;
        }

        /// <summary>
        /// Returns true once the tile is won or every cell is filled; a filled tile with no line is
        /// marked Drawn and hashed with tileArray row 0.
        /// </summary>
        public bool IsTileFull(int tile)
        {
            if (UpdateWonTile(tile) == GameState.None)
            {
                for (int i = 0; i < 9; ++i)
                {
                    if (pieces[tile, i] == GameState.None)
                        return false;
                }

                wonTile[tile] = GameState.Drawn;

                //Update zobrist key
                zobristKey ^= ZobristHashing.tileArray[0, tile];
            }

            return true;

        }

        /// <summary>
        /// Update the won Game based on current Tile State
        /// </summary>
        /// <returns>the tile status</returns>
        public GameState UpdateWonGame()
        {
            // A decided game stays decided; UnmakeMove clears it back to None.
            if (wonGame != GameState.None)
                return wonGame;

            for (int i = 0; i < WinningConfigurations.GetLength(0); i++)
            {
                GameState[] tiles = new GameState[3];

                for (int j = 0; j < WinningConfigurations.GetLength(1); j++)
                {
                    //get the 3 row, column or diagonal of the game
                    tiles[j] = wonTile[WinningConfigurations[i, j]];
                    if (tiles[j] == GameState.None || tiles[j] == GameState.Drawn || (j > 0 && tiles[j] != tiles[j - 1])) //check if there is nothing or a draw there or the past is different to the current
                        break; //stop checking
                    //if checked all three and they are the same then game won
                    if (j == 2 && tiles[j] == tiles[0])
                    {
                        wonGame = tiles[0];
                        return tiles[0];
                    }
                }
            }

            return GameState.None;
        }

        /// <summary>
        /// The current-tile term is XORed out before the tile changes and the new one XORed in
        /// afterwards; reordering these leaves a stale term in the key.
        /// </summary>
        public void MakeMove(Move move)
        {
            //change the pieces array to the turn
            pieces[move.GetTile(), move.GetCell()] = isPlayerWhite ? GameState.White : GameState.Black;

            zobristKey ^= ZobristHashing.pieceArray[isPlayerWhite ? 0 : 1, move.GetTile() * 9 + move.GetCell()];
            zobristKey ^= ZobristHashing.whiteToMove;
            zobristKey ^= ZobristHashing.currentTile[currentTile];

            //Update the boards
            IsTileFull(move.GetTile());
            // Must run after the tile update, since the game result is read from wonTile.
            UpdateWonGame();

            //update the playable tiles criteria
            if (wonTile[move.GetCell()] != GameState.None)
                currentTile = 9;
            else
                currentTile = move.GetCell();

            // A move that sends into a decided tile gives a free move, stored as currentTile 9.
            zobristKey ^= ZobristHashing.currentTile[currentTile];

            //change the turn to the next turn
            isPlayerWhite = !isPlayerWhite;
        }

        /// <summary>
        /// Undo relies on the move carrying the free-move flag and its own tile to restore the
        /// previous currentTile, and on the side to move not yet being switched back.
        /// </summary>
        public void UnmakeMove(Move move)
        {
            // A won tile first gets back the piece terms that UpdateWonTile took out, then the
            // moved piece's term leaves the key.
            if (wonTile[move.GetTile()] == GameState.White || wonTile[move.GetTile()] == GameState.Black)
                for (int k = 0; k < 9; k++)
                    if (pieces[move.GetTile(), k] != GameState.None)
                        zobristKey ^= ZobristHashing.pieceArray[(int)pieces[move.GetTile(), k] - 1, move.GetTile() * 9 + k];

            zobristKey ^= ZobristHashing.pieceArray[isPlayerWhite ? 1 : 0, move.GetTile() * 9 + move.GetCell()];
            pieces[move.GetTile(), move.GetCell()] = GameState.None;

            //Update zobristkey
            zobristKey ^= ZobristHashing.whiteToMove;
            zobristKey ^= ZobristHashing.currentTile[currentTile];

            if (wonTile[move.GetTile()] != GameState.None)
            {
                // The modulo maps the result value onto the row that was XORed in when the tile
                // was decided, so the same term cancels.
                zobristKey ^= ZobristHashing.tileArray[(int)wonTile[move.GetTile()] %3, move.GetTile()];
                wonTile[move.GetTile()] = GameState.None;
            }

            // Cleared without checking, which holds because a move can only decide the game, never
            // undo an earlier result.
            wonGame = GameState.None;

            if (move.GetFreeMove())
                currentTile = 9;
            else
                currentTile = move.GetTile();

            zobristKey ^= ZobristHashing.currentTile[currentTile];

            //change the turn to the next turn
            isPlayerWhite = !isPlayerWhite;
        }

        /// <summary>
        /// Mirrors the full 9 by 9 grid left to right: x runs 0 to 8 across all tiles, so x2 = 8 -
        /// x, e.g. tile 0 cell 0 maps to tile 2 cell 2. The returned board has no zobrist key set.
        /// </summary>
        public Board ReflectBoard()
        {
            GameState[,] newPieces = new GameState[9, 9];
            GameState[] newWonTile = new GameState[9];

            for (int tile = 0; tile < 9; tile++)
            {
                for (int cell = 0; cell < 9; cell++)
                {
                    int x = (tile % 3 * 3) + (cell % 3);
                    int y = (tile / 3 * 3) + (cell / 3);

                    // Mirroring about column 4 of the full 9 by 9 grid.
                    int x2 = -x + 8;

                    newPieces[y / 3 * 3 + x2 / 3, y % 3 * 3 + x2 % 3] = pieces[tile, cell];
                }
                newWonTile[ReflectPos(tile)] = wonTile[tile];
            }

            int newTile = ReflectPos(currentTile);

            return new Board { pieces = newPieces, wonTile = newWonTile, currentTile = newTile, wonGame = wonGame, isPlayerWhite = isPlayerWhite };
        }

        /// <summary>
        /// Rotates by quarter turns about the centre cell (4, 4) of the full grid; turns 1 maps (0,
        /// 0) to (8, 0). The zobrist key is not set on the result.
        /// </summary>
        public Board RotateBoard(int turns)
        {
            GameState[,] newPieces = new GameState[9, 9];
            GameState[] newWonTile = new GameState[9];

            int sin = Sin(turns);
            int cos = Sin(turns + 1);

            for (int tile = 0; tile < 9; tile++)
            {
                for (int cell = 0; cell < 9; cell++)
                {
                    int x = (tile % 3 * 3) + (cell % 3);
                    int y = (tile / 3 * 3) + (cell / 3);

                    int x2 = (x - 4) * cos - (y - 4) * sin + 4;
                    int y2 = (x - 4) * sin + (y - 4) * cos + 4;

                    newPieces[y2 / 3 * 3 + x2 / 3, y2 % 3 * 3 + x2 % 3] = pieces[tile, cell];
                }
                newWonTile[RotatePos(tile, turns)] = wonTile[tile];
            }

            int newTile = RotatePos(currentTile, turns);

            return new Board { pieces = newPieces, wonTile = newWonTile, currentTile = newTile, wonGame = wonGame, isPlayerWhite = isPlayerWhite };
        }

        public static int ReflectPos(int pos)
        {
            // 9 means a free move and stays 9 under any symmetry.
            if (pos == 9)
                return 9;

            int posX = pos % 3;
            int posY = pos / 3;

            posX = -posX + 2;

            return posY * 3 + posX;
        }

        /// <summary>
        /// Same quarter turn at tile level, about tile 4: tile 0 at (-1, -1) with one turn becomes
        /// (1, -1), tile 2.
        /// </summary>
        public static int RotatePos(int pos, int turns)
        {
            if (pos == 9)
                return 9;

            //rotate around the centre
            int posX = pos % 3;
            int posY = pos / 3;

            posX -= 1;
            posY -= 1;

            int sin = Sin(turns);
            int cos = Sin(turns + 1);

            int x2 = posX * cos - posY * sin;
            int y2 = posX * sin + posY * cos;

            //reset back from centre
            x2 += 1;
            y2 += 1;

            return y2 * 3 + x2;
        }

        /// <summary>
        /// True when a equals b under any of the eight symmetries: four rotations, each with and
        /// without a mirror.
        /// </summary>
        public static bool CompareBoard(Board a, Board b)
        {
            for (int i = 0; i < 4; ++i)
            {
                Board board = a.RotateBoard(i);
                board.zobristKey = ZobristHashing.CalculateZobristKey(board);
                if (board.Equals(b))
                    return true;

                board = board.ReflectBoard();
                board.zobristKey = ZobristHashing.CalculateZobristKey(board);
                if (board.Equals(b))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks whether two moves lead to equivalent positions; b is played on this board and
        /// always taken back, a on a clone.
        /// </summary>
        public bool CompareMove(Move a, Move b)
        {
            Board boardA = Clone();
            boardA.MakeMove(a);

            MakeMove(b);

            if (CompareBoard(boardA, this))
            {
                UnmakeMove(b);
                return true;
            }

            UnmakeMove(b);

            return false;
        }

        /// <summary>
        /// Equals based on pieces, wonTile, wonGame, isPlayerWhite and currentTile
        /// </summary>
        /// <param name="board">The board to compare against</param>
        /// <returns></returns>
        public bool Equals(Board board)
        {
            // Cells of decided tiles are not compared, matching the key that drops them.
            if (isPlayerWhite != board.isPlayerWhite) return false;
            if (wonGame != board.wonGame) return false;
            if (currentTile != board.currentTile) return false;

            for (int tile = 0; tile < 9; ++tile)
            {
                if (wonTile[tile] != board.wonTile[tile]) return false;

                if (wonTile[tile] == GameState.None)
                    for (int cell = 0; cell < 9; ++cell)
                        if (pieces[tile, cell] != board.pieces[tile, cell]) return false;
            }

            return true;
        }

        /// <summary>
        /// Quarter wave
        /// </summary>
        /// <param name="input">The input</param>
        /// <returns>The Wave result</returns>
        public static int Sin(int input)
        {
            // Gives 0, 1, 0, -1 for inputs 0 to 3, so Sin(turns + 1) serves as the cosine;
            // negative inputs keep a negative remainder and always give 0.
            input %= 4;

            if (input % 2 != 1)
                return 0;
            return 2 - input;
        }

        /// <summary>
        /// Clone into a new struct
        /// </summary>
        /// <returns>The cloned board</returns>
        public Board Clone()
        {
            // Arrays are copied so moves on the clone leave this board alone.
            return new Board
            {
                pieces = (GameState[,])pieces.Clone(),
                wonTile = (GameState[])wonTile.Clone(),

                wonGame = wonGame,
                currentTile = currentTile,

                isPlayerWhite = isPlayerWhite,
                zobristKey = zobristKey
            };
        }

        //Debug function to print a string of the board interface
        public void Print()
        {
            string str = "";

            for (int i = 0; i < 9; i++)
            {
                for (int j = 0; j < 9; j++)
                {
                    str += (pieces[(i / 3) * 3 + j / 3, (i % 3) * 3 + j % 3] == GameState.None ? "-" : pieces[(i / 3) * 3 + j / 3, (i % 3) * 3 + j % 3] == GameState.White ? "X" : pieces[(i / 3) * 3 + j / 3, (i % 3) * 3 + j % 3] == GameState.Black ? "O" : "");
                    if (j % 3 == 2)
                        str += "|";
                }

                str += "\n";
                if (i % 3 == 2)
                    str += "---+---+---+\n";
            }

            str += "\n";
            str += (currentTile).ToString() + " " + (isPlayerWhite).ToString();

            Debug.Log(str);

        }
    }
}
