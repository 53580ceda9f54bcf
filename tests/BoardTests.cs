/*
 * Tests Board through its public state. A scripted game is played on an edited position, checking
 * the tile results, the next tile and the incremental Zobrist key after each move. The game is
 * then undone back to the clone saved before each move. Further tests cover symmetry comparisons
 * of boards and moves, and the text layout that Print writes.
 */
using System;
using System.IO;
using Isohelz3Data;
using Xunit;

public class BoardTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the hashing terms are filled before every
    /// test; the fixed seed gives the same terms each time.
    /// </summary>
    public BoardTests()
    {
        ZobristHashing.Initialize();
    }

    [Fact]
    public void GameKeepsResultsAndKeyInStepAndUnmakesBack()
    {
        // Set up as ReceiveBoard does: tile 4 won by White, tile 2 one cell from a draw, White two
        // in a line in tiles 0 and 8.
        Board board = new Board().ResetBoard();
        Assert.Equal(9, board.currentTile);
        // Tile and cell pairs; tile 2 gets eight pieces with no line for either side, leaving only
        // cell 8 empty.
        int[] white = { 0, 0, 0, 1, 4, 0, 4, 1, 4, 2, 8, 0, 8, 1, 2, 0, 2, 2, 2, 3, 2, 7 };
        int[] black = { 2, 1, 2, 4, 2, 5, 2, 6 };
        for (int i = 0; i < white.Length; i += 2)
            board.pieces[white[i], white[i + 1]] = GameState.White;
        for (int i = 0; i < black.Length; i += 2)
            board.pieces[black[i], black[i + 1]] = GameState.Black;
        for (int tile = 0; tile < 9; tile++)
            board.IsTileFull(tile);
        board.currentTile = 0;
        // The key is built from scratch once here; after that, MakeMove and UnmakeMove only update
        // it incrementally.
        board.zobristKey = ZobristHashing.CalculateZobristKey(board);

        // White wins tile 0, Black draws tile 2, White sends into won tile 4, Black moves freely
        // into won tile 0, and White wins tile 8 and the game on the diagonal.
        int[] game = { 0, 2, 2, 8, 8, 4, 5, 0, 8, 2 };
        // Each move's cell names the next tile, or 9 when that tile is decided: cell 4 points at
        // won tile 4 and cell 0 at tile 0, won two moves earlier.
        int[] nextTile = { 2, 8, 9, 9, 9 };
        Board[] before = new Board[5];
        Move[] moves = new Move[5];

        for (int i = 0; i < 5; i++)
        {
            before[i] = board.Clone();
            // The third argument marks a free move, set the same way GenerateMoves sets it when
            // currentTile is 9.
            moves[i] = new Move(game[2 * i], game[2 * i + 1], board.currentTile == 9);
            board.MakeMove(moves[i]);
            Assert.Equal(nextTile[i], board.currentTile);
            // The incremental key must match a full rebuild, across a won tile, whose pieces leave
            // the key, and a drawn tile, whose pieces stay.
            Assert.Equal(ZobristHashing.CalculateZobristKey(board), board.zobristKey);
        }

        Assert.Equal(GameState.White, board.wonTile[0]);
        Assert.Equal(GameState.Drawn, board.wonTile[2]);
        Assert.Equal(GameState.White, board.wonTile[8]);
        Assert.Equal(GameState.White, board.wonGame);

        // Moves are undone in reverse order, and each step must match its clone and its key
        // exactly.
        for (int i = 4; i >= 0; i--)
        {
            board.UnmakeMove(moves[i]);
            Assert.True(board.Equals(before[i]));
            Assert.Equal(before[i].zobristKey, board.zobristKey);
        }
        Assert.Equal(GameState.None, board.wonTile[0]);
        // White's set-up piece in tile 0 must be back once the win there is undone.
        Assert.Equal(GameState.White, board.pieces[0, 1]);
    }

    [Fact]
    public void SymmetricPositionsAndMovesCompareEqual()
    {
        Board board = new Board().ResetBoard();
        board.MakeMove(new Move(0, 1, true));
        board.MakeMove(new Move(1, 5, false));

        // CompareBoard is expected to match a board with its own rotation and with its reflection.
        Assert.True(Board.CompareBoard(board, board.RotateBoard(1)));
        Assert.True(Board.CompareBoard(board, board.ReflectBoard()));

        Board other = new Board().ResetBoard();
        other.MakeMove(new Move(0, 1, true));
        other.MakeMove(new Move(1, 3, false));
        Assert.False(Board.CompareBoard(board, other));

        Board fresh = new Board().ResetBoard();
        // A half turn maps tile 0 cell 0 onto tile 8 cell 8; the centre stays put under every
        // symmetry, so it never matches a corner.
        Assert.True(fresh.CompareMove(new Move(0, 0, true), new Move(8, 8, true)));
        Assert.False(fresh.CompareMove(new Move(0, 0, true), new Move(4, 4, true)));
    }

    [Fact]
    public void PrintShowsWhiteAsXAndBlackAsO()
    {
        Board board = new Board().ResetBoard();
        board.MakeMove(new Move(0, 0, true));
        board.MakeMove(new Move(0, 4, false));

        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        // Console.Out is swapped to capture Print and restored straight after.
        Console.SetOut(output);
        board.Print();
        Console.SetOut(console);

        string[] rows = output.ToString().Split('\n');
        // Each printed row shows one row of cells across tiles 0 to 2, with a bar after each tile:
        // X is White's cell 0 and O is Black's cell 4 of tile 0.
        Assert.Equal("X--|---|---|", rows[0]);
        Assert.Equal("-O-|---|---|", rows[1]);
        Assert.Equal("---|---|---|", rows[2]);
    }
}
